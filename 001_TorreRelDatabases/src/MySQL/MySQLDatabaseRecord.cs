/*
 * Reads, refreshes and writes single rows of a MySQL table as lists of field objects. A record is
 * built from a reader already on a row, from a primary-key lookup, or from given fields. The first
 * two constructors and Update fill Fields with one field per table column, then set PrimaryKey to
 * the first field flagged as primary key. UpdateField and Update both locate the row through a
 * primary key.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;

namespace TorreRel.Databases.MySQL {
    public sealed class MySQLDatabaseRecord : DatabaseRecordBase {
        /// <summary>
        /// The same reader is handed to every field, so each column's field is built from the
        /// reader's current row.
        /// </summary>
        internal MySQLDatabaseRecord(DatabaseTableBase table, MySqlDataReader reader)
            : base(table) {
            foreach (var column in ParentTable.Columns) {
                Fields.Add(new MySQLDatabaseField(this, column, reader));
            }
            // The first field flagged PrimaryKey wins. If no field carries the flag, this loop
            // leaves PrimaryKey unassigned.
            foreach (var field in Fields) {
                if ((field.Flags & ColumnFlags.PrimaryKey) == ColumnFlags.PrimaryKey) {
                    PrimaryKey = field;
                    break;
                }
            }
        }

        internal MySQLDatabaseRecord(DatabaseTableBase table, string primaryKey)
            : base(table) {
            var mySqlCommand = new MySqlCommand();
            mySqlCommand.Connection = (ParentTable.ParentDatabase.ParentServer.DatabaseConnection as MySqlConnection);
            mySqlCommand.CommandType = System.Data.CommandType.Text;
            // Identifiers are built into the text with backticks removed, so a name cannot close
            // its quoting; the key value goes in as a parameter.
            mySqlCommand.CommandText = "SELECT * FROM `" + InputValidator.RemoveUnsafeCharacters(ParentTable.ParentDatabase.Name, new char[] { '`' }) + "`.`" + InputValidator.RemoveUnsafeCharacters(ParentTable.Name, new char[] { '`' }) + "` WHERE `" + InputValidator.RemoveUnsafeCharacters(ParentTable.PrimaryKey.Name, new char[] { '`' }) + "` = @primaryKey";
            // The key goes in as a string parameter.
            mySqlCommand.Parameters.AddWithValue("@primaryKey", primaryKey);
            using (var mySqlDataReader = mySqlCommand.ExecuteReader()) {
                // This if guards the whole foreach. When no row matches, Fields stays empty and
                // the loop below finds no primary key.
                if (mySqlDataReader.Read())
                foreach (var column in ParentTable.Columns) {
                    Fields.Add(new MySQLDatabaseField(this, column, mySqlDataReader));
                }
            }
            foreach (var field in Fields) {
                if ((field.Flags & ColumnFlags.PrimaryKey) == ColumnFlags.PrimaryKey) {
                    PrimaryKey = field;
                    break;
                }
            }
        }

        /// <summary>
        /// No query runs here; the record holds only the fields it is given.
        /// </summary>
        public MySQLDatabaseRecord(params DatabaseFieldBase[] fields)
            : base(fields) {
            // empty
        }

        public MySQLDatabaseRecord(List<DatabaseFieldBase> fields)
            : base(fields) {
            // empty
        }

        /// <summary>
        /// Returns true only when MySQL reports at least one affected row. The new value is first
        /// converted to the field column's type.
        /// </summary>
        public override bool UpdateField(DatabaseFieldBase field, object newValue) {
            var mySqlConnection = ParentTable.ParentDatabase.Connection as MySqlConnection;
            var mySqlCommand = new MySqlCommand();
            mySqlCommand.CommandType = System.Data.CommandType.Text;
            mySqlCommand.Connection = mySqlConnection;
            mySqlCommand.CommandText = "UPDATE `" + InputValidator.RemoveUnsafeCharacters(ParentTable.ParentDatabase.Name, new char[] { '`' }) + "`.`" + InputValidator.RemoveUnsafeCharacters(ParentTable.Name, new char[] { '`' }) + "` SET `" + InputValidator.RemoveUnsafeCharacters(field.Column.Name, new char[] { '`' }) + "`=@value WHERE `" + InputValidator.RemoveUnsafeCharacters(ParentTable.PrimaryKey.Name, new char[] { '`' }) + "`=@primaryKey";
            mySqlCommand.Parameters.AddWithValue("@value", Converters.ConvertTo(field.Column, newValue));
            // The key value comes from the field's own record, while the WHERE column name comes
            // from the table's PrimaryKey.
            mySqlCommand.Parameters.AddWithValue("@primaryKey", field.ParentRecord.PrimaryKey.ConvertTo());
            return mySqlCommand.ExecuteNonQuery() > 0;
        }
        /// <summary>
        /// Re-reads the row using the current PrimaryKey value, then rebuilds every field. It
        /// returns true whatever the query finds.
        /// </summary>
        public override bool Update() {
            var mySqlCommand = new MySqlCommand();
            mySqlCommand.Connection = (ParentTable.ParentDatabase.ParentServer.DatabaseConnection as MySqlConnection);
            mySqlCommand.CommandType = System.Data.CommandType.Text;
            mySqlCommand.CommandText = "SELECT * FROM `" + InputValidator.RemoveUnsafeCharacters(ParentTable.ParentDatabase.Name, new char[] { '`' }) + "`.`" + InputValidator.RemoveUnsafeCharacters(ParentTable.Name, new char[] { '`' }) + "` WHERE `" + InputValidator.RemoveUnsafeCharacters(PrimaryKey.Column.Name, new char[] { '`' }) + "` = @primaryKey";
            mySqlCommand.Parameters.AddWithValue("@primaryKey", PrimaryKey.ConvertTo());
            using (var mySqlDataReader = mySqlCommand.ExecuteReader()) {
                mySqlDataReader.Read();
                // Clearing first keeps one field per column; without it, each refresh would append
                // a second full set.
                Fields.Clear();
                foreach (var column in ParentTable.Columns) {
                    Fields.Add(new MySQLDatabaseField(this, column, mySqlDataReader));
                }
            }
            // PrimaryKey must be reset, because the previous primary-key field object is no longer
            // in Fields.
            foreach (var field in Fields) {
                if ((field.Flags & ColumnFlags.PrimaryKey) == ColumnFlags.PrimaryKey) {
                    PrimaryKey = field;
                    break;
                }
            }
            this.LastAccess = System.DateTime.Now;
            return true;
        }
    }
}
