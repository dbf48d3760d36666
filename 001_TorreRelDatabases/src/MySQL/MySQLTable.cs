/*
 * Reads a MySQL table's columns with SHOW COLUMNS and supplies MySQL records to the shared record
 * queries. QuotedName qualifies the table with its database, so every statement the base class
 * builds names both. Reading columns is locked on the parent database, the same object the base
 * class locks for its queries.
 */
using System.Data.Common;
using MySql.Data.MySqlClient;

namespace TorreRel.Databases.MySQL
{
    /// <summary>
    /// A table of a MySQL database; its columns are read with SHOW COLUMNS.
    /// </summary>
    public sealed class MySQLTable : DatabaseTableBase
    {
        public MySQLTable(MySQLDatabase database, string name)
            : base(database, name)
        {
        }

        protected override string QuotedName
        {
            get { return "`" + InputValidator.RemoveUnsafeCharacters(ParentDatabase.Name, '`') + "`." + base.QuotedName; }
        }

        public override void Refresh()
        {
            lock(ParentDatabase) {
                DatabaseColumnList columns = new DatabaseColumnList();
                using(MySqlCommand command = new MySqlCommand("SHOW COLUMNS FROM " + QuotedName, (MySqlConnection)ParentDatabase.Connection))
                using(MySqlDataReader reader = command.ExecuteReader())
                    while(reader.Read()) {
                        ColumnFlags flags = ColumnFlags.None;
                        // SHOW COLUMNS reports Key "PRI" for a primary key, Null "NO" for a
                        // required column, and auto_increment inside Extra.
                        if(reader.GetString("Key") == "PRI")
                            flags |= ColumnFlags.PrimaryKey;
                        if(reader.GetString("Null") == "NO")
                            flags |= ColumnFlags.NotNull;
                        if(reader.GetString("Extra").Contains("auto_increment"))
                            flags |= ColumnFlags.AutoIncrement;
                        // The index is the position in the new list, so the first column read gets
                        // 0; a NULL Default is kept as null.
                        columns.Add(new MySQLDatabaseColumn(this, columns.Count, reader.GetString("Field"), reader.GetString("Type"), flags,
                            reader.IsDBNull(reader.GetOrdinal("Default")) ? null : reader.GetString("Default")));
                    }
                // Columns is replaced whole only after reading ends, so a read that throws leaves
                // the previous columns in place.
                Columns = columns;
            }
        }

        protected override DatabaseRecordBase CreateRecord(DbDataReader reader)
        {
            return new MySQLDatabaseRecord(this, (MySqlDataReader)reader);
        }

        protected override DatabaseRecordBase CreateRecord(string primaryKey)
        {
            return new MySQLDatabaseRecord(this, primaryKey);
        }
    }
}
