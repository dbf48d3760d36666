/*
 * Describes a MySQL column with its type upper-cased, either read from an existing table together
 * with its default, or unattached for CreateTable.
 */
namespace TorreRel.Databases.MySQL
{
    public sealed class MySQLDatabaseColumn : DatabaseColumnBase
    {
        internal MySQLDatabaseColumn(DatabaseTableBase table, int index, string name, string type, ColumnFlags flags, string defaultValue)
            : base(table, index, name, type.ToUpper(), flags)
        {
            Default = defaultValue;
        }

        public MySQLDatabaseColumn(string name, string type, ColumnFlags flags, string defaultValue = "", string extraOptions = "")
            : base(name, type.ToUpper(), flags, defaultValue, extraOptions)
        {
        }
    }
}
