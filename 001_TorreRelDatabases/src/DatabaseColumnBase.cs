using System.Collections.Generic;

namespace TorreRel.Databases
{
    /// <summary>
    /// A column of a table, or an unattached column (Index -1) that describes one to create.
    /// </summary>
    public abstract class DatabaseColumnBase
    {
        protected DatabaseColumnBase(DatabaseTableBase table, int index, string name, string type, ColumnFlags flags)
        {
            ParentTable = table;
            Index = index;
            Name = name;
            Type = type;
            Flags = flags;
        }

        protected DatabaseColumnBase(string name, string type, ColumnFlags flags, string defaultValue, string extraOptions)
            : this(null, -1, name, type, flags)
        {
            Default = defaultValue;
            ExtraOptions = extraOptions;
        }

        public DatabaseTableBase ParentTable { get; protected set; }
        public string Name { get; protected set; }
        public int Index { get; protected set; }
        public string Type { get; protected set; }
        public ColumnFlags Flags { get; protected set; }
        public string Default { get; protected set; }
        public string ExtraOptions { get; protected set; }

        /// <summary>
        /// The text the value is written as in this column.
        /// </summary>
        public string ConvertTo(object value)
        {
            return Converters.ConvertTo(this, value);
        }
    }

    /// <summary>
    /// The columns of a table, also found by name (ignoring case; null when missing).
    /// </summary>
    public class DatabaseColumnList : List<DatabaseColumnBase>
    {
        public DatabaseColumnBase this[string name]
        {
            get { return Find(c => c.Name.Equals(name, System.StringComparison.InvariantCultureIgnoreCase)); }
        }
    }
}
