using System;

namespace TorreRel.Updates.Advanced
{
    public enum OS
    {
        Any,
        Win32,
        Linux,
        Mac,
        /// <summary>
        /// A download takes the OS of its update.
        /// </summary>
        Inherit
    }

    public enum Platform
    {
        Any,
        x86,
        x64,
        /// <summary>
        /// A download takes the platform of its update.
        /// </summary>
        Inherit
    }

    public delegate void UpdateDownloadedEventHandler(Update update);

    public delegate void UpdateFailedEventHandler(Update update, Exception exception);
}
