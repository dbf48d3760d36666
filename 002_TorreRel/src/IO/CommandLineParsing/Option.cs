using System.Collections.Generic;
using TorreRel.IO.CommandLineParsing.Options;

namespace TorreRel.IO.CommandLineParsing
{
    /// <summary>
    /// One declared option and what the command line gave it.
    /// </summary>
    public class Option
    {
        private List<string> values = new List<string>();

        public Option(OptionAttribute attribute)
        {
            Attribute = attribute;
        }

        public OptionAttribute Attribute { get; private set; }
        public bool IsPresent { get; internal set; }

        public List<string> Values
        {
            get { return values; }
        }

        public bool HasValue
        {
            get { return values.Count > 0; }
        }

        /// <summary>
        /// The first value given, or null.
        /// </summary>
        public string Value
        {
            get { return HasValue ? values[0] : null; }
        }
    }
}
