using System;
using TorreRel.Updates.Advanced;

namespace TorreRel.Updates.Automatic
{
    public delegate void UpdatedEventHandler(Version oldVersion, Version newVersion);

    public delegate void UpdateEventHandler(Update update);

    /// <summary>
    /// The text for a key of the update dialogs.
    /// </summary>
    public delegate string TranslationHandler(string key);
}
