using System;

namespace TorreRel.IO.CommandLineParsing.Options
{
    /// <summary>
    /// Whether an option is written with a value.
    /// </summary>
    public enum OptionAttributeValuePresence
    {
        NoValue,
        MayHaveValue,
        NeedsValue
    }

    /// <summary>
    /// Declares a command line option on a class derived from CommandLineBase.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class OptionAttribute : Attribute
    {
        public OptionAttribute(string name)
        {
            Name = name;
            IsOptional = true;
            ValuePresence = OptionAttributeValuePresence.MayHaveValue;
        }

        public string Name { get; private set; }
        public string ShortDescription { get; set; }
        public string LongDescription { get; set; }
        public bool AllowMultiple { get; set; }
        public bool IsAnonymous { get; set; }
        public bool IsOptional { get; set; }
        public OptionAttributeValuePresence ValuePresence { get; set; }
    }
}
