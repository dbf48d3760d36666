/*
 * Describes a SQLite column, either parsed from a space-separated column definition or built from
 * an explicit name, type and flags. Parsing takes the first word as the name, the upper-cased
 * second word as the type, and scans later word pairs for primary-key and not-null flags.
 */
using System;
using System.Diagnostics.Contracts;

namespace TorreRel.Databases.SQLite
{
    public sealed class SQLiteDatabaseColumn : DatabaseColumnBase
    {
        internal SQLiteDatabaseColumn(DatabaseTableBase table, int index, string columnText)
            : base(table, index, "", "", ColumnFlags.None)
        {
            Contract.Requires(table != null);
            Contract.Requires(index > -1);
            Contract.Requires(columnText != null && columnText.Length > 0);
            // Blank entries are dropped so that repeated spaces yield no empty parts.
            var parts = columnText.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Contract.Assume(parts.Length >= 2);
            Name = parts[0];
            Index = index;
            Type = parts[1].ToUpper();
            // The bound stops before the last part because each check reads parts[i + 1]; for "id
            // INTEGER PRIMARY KEY", i = 2 matches and sets PrimaryKey.
            for (int i = 2; i < parts.Length - 1; i++)
            {
                if (parts[i].Equals("primary", StringComparison.InvariantCultureIgnoreCase) && parts[i + 1].Equals("key", StringComparison.InvariantCultureIgnoreCase))
                {
                    Flags |= ColumnFlags.PrimaryKey;
                }
                else if (parts[i].Equals("not", StringComparison.InvariantCultureIgnoreCase) && parts[i + 1].Equals("null", StringComparison.InvariantCultureIgnoreCase))
                {
                    Flags |= ColumnFlags.NotNull;
                }
                else if (parts[i].Equals("autoincrement", StringComparison.InvariantCultureIgnoreCase) || parts[i + 1].Equals("autoincrement", StringComparison.InvariantCultureIgnoreCase))
                {
                    Flags |= ColumnFlags.AutoIncrement;
                }
            }
        }
        public SQLiteDatabaseColumn(string name, string type, ColumnFlags flags, string defaultValue = "", string extraOptions = "")
            : base (name, type, flags, defaultValue, extraOptions)
        {
            Name = name;
            // Upper-casing here matches the parsing constructor, so both paths store types in one
            // case.
            Type = type.ToUpper();
            Default = defaultValue;
            ExtraOptions = extraOptions;
            Flags = flags;
        }
    }
}
