using MySql.Data.MySqlClient;

namespace TorreRel.Databases.MySQL
{
    /// <summary>
    /// A field of a MySQL record.
    /// </summary>
    public sealed class MySQLDatabaseField : DatabaseFieldBase
    {
        internal MySQLDatabaseField(DatabaseRecordBase record, DatabaseColumnBase column, MySqlDataReader reader)
            : base(record, column, reader)
        {
        }

        /// <summary>
        /// Construct a new, unattached field for a temp-record
        /// </summary>
        public MySQLDatabaseField(DatabaseColumnBase column, object value)
            : base(column, value)
        {
        }
    }
}
