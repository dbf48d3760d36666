/*
 * Loads one SQLite row into a record of the parent table, with one field per table column in
 * column order. After the fields are built, each constructor takes the first field flagged as
 * primary key as PrimaryKey. The second constructor and Update query the row themselves through
 * the parent database's connection, which is cast to SqliteConnection. UpdateField writes one
 * column and finds the row by this record's current primary key value, so PrimaryKey must be set
 * first.
 */
using TorreRel.Databases.Engines.SQLite;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;

namespace TorreRel.Databases.SQLite {
    /// <summary>
    /// The SQLite database record.
    /// </summary>
    public sealed class SQLiteDatabaseRecord : DatabaseRecordBase {

        /// <summary>
        /// The constructor for <see cref="SQLiteDatabaseRecord"/>.
        /// </summary>
        internal SQLiteDatabaseRecord(DatabaseTableBase table, SqliteDataReader reader) : base(table) {
            // One field is read per parent table column from the reader's current row, so the
            // caller must already have moved the reader onto a row.
            foreach (DatabaseColumnBase column in ParentTable.Columns) {
                Fields.Add(new SQLiteDatabaseField(this, column, reader));
            }

            // The test is bitwise, so a field whose flags hold PrimaryKey together with other
            // flags still matches; if no field has it, PrimaryKey stays null.
            foreach (DatabaseFieldBase field in Fields) {
                if ((field.Flags & ColumnFlags.PrimaryKey) == ColumnFlags.PrimaryKey) {
                    PrimaryKey = field;
                    break;
                }
            }
        }

        /// <summary>
        /// The constructor for <see cref="SQLiteDatabaseRecord"/>.
        /// </summary>
        internal SQLiteDatabaseRecord(DatabaseTableBase table, string primaryKey) : base(table) {
            SqliteCommand command = new SqliteCommand();
            command.Connection = ParentTable.ParentDatabase.Connection as SqliteConnection;
            command.CommandType = System.Data.CommandType.Text;
            // Table and column names go inside backticks and the key value inside single quotes,
            // each passed through RemoveUnsafeCharacters with the matching quote character.
            command.CommandText = "SELECT * FROM `" + InputValidator.RemoveUnsafeCharacters(ParentTable.Name, '`') + "` WHERE `" + InputValidator.RemoveUnsafeCharacters(ParentTable.PrimaryKey.Name, '`') + "` IS '" + InputValidator.RemoveUnsafeCharacters(primaryKey, '\'') + "'";
            using (var dr = command.ExecuteReader()) {
                // When no row matches, Read returns false and the loop is skipped, leaving Fields
                // empty and PrimaryKey null.
                if (dr.Read())
                foreach (DatabaseColumnBase column in ParentTable.Columns) {
                    Fields.Add(new SQLiteDatabaseField(this, column, dr));
                }
            }
            // Same primary key pick as the reader constructor: the first flagged field wins and
            // the loop breaks.
            foreach (DatabaseFieldBase field in Fields) {
                if ((field.Flags & ColumnFlags.PrimaryKey) == ColumnFlags.PrimaryKey) {
                    PrimaryKey = field;
                    break;
                }
            }
        }

        /// <summary>
        /// The constructor for <see cref="SQLiteDatabaseRecord"/>.
        /// </summary>
        public SQLiteDatabaseRecord(params DatabaseFieldBase[] fields) : base(fields) {
            Fields = new List<DatabaseFieldBase>();
            Fields.AddRange(fields);
        }

        /// <summary>
        /// The constructor for <see cref="SQLiteDatabaseRecord"/>.
        /// </summary>
        public SQLiteDatabaseRecord(List<DatabaseFieldBase> fields) : base(fields) {
            Fields = fields;
        }

        /// <summary>
        /// Updates current record to the database.
        /// </summary>
        /// <returns>Returns true if the update is successful. False otherwise.</returns>
        public override bool Update() {
            SqliteCommand command = new SqliteCommand();
            command.Connection = ParentTable.ParentDatabase.Connection as SqliteConnection;
            command.CommandType = System.Data.CommandType.Text;
            // The row is found through this record's current primary key value, turned into text
            // by ConvertTo, so PrimaryKey must be set before Update is called.
            command.CommandText = "SELECT * FROM `" + InputValidator.RemoveUnsafeCharacters(ParentTable.Name, '`') + "` WHERE `" + InputValidator.RemoveUnsafeCharacters(PrimaryKey.Column.Name, '`') + "` IS '" + InputValidator.RemoveUnsafeCharacters(PrimaryKey.ConvertTo(), '\'') + "'";
            using (var dr = command.ExecuteReader()) {
                dr.Read();
                // The old field objects are dropped from the list and new ones are built from the
                // freshly read row.
                this.Fields.Clear();
                foreach (DatabaseColumnBase column in ParentTable.Columns) {
                    Fields.Add(new SQLiteDatabaseField(this, column, dr));
                }
            }
            // PrimaryKey is picked again, because the field it pointed to was removed by the
            // rebuild.
            foreach (DatabaseFieldBase field in this.Fields) {
                if ((field.Flags & ColumnFlags.PrimaryKey) == ColumnFlags.PrimaryKey) {
                    PrimaryKey = field;
                    break;
                }
            }
            LastAccess = DateTime.Now;
            return true;
        }

        /// <summary>
        /// Updates a field in this record.
        /// </summary>
        /// <param name="field">The field object to update.</param>
        /// <param name="newValue">The new value to use.</param>
        /// <returns>Returns true if the update is successful. False otherwise.</returns>
        public override bool UpdateField(DatabaseFieldBase field, object newValue) {
            // The cast gives null if the parent database's connection is not a SqliteConnection.
            SqliteConnection connection = ParentTable.ParentDatabase.Connection as SqliteConnection;
            SqliteCommand command = new SqliteCommand();
            command.CommandType = System.Data.CommandType.Text;
            command.Connection = connection;
            // Converters.ConvertTo turns newValue into text for the field's column before it is
            // quoted, and the row is matched on the table's primary key column.
            command.CommandText = "UPDATE `" + InputValidator.RemoveUnsafeCharacters(ParentTable.Name, '`') + "` SET `" + InputValidator.RemoveUnsafeCharacters(field.Column.Name, '`') + "`='" + InputValidator.RemoveUnsafeCharacters(Converters.ConvertTo(field.Column, newValue), '\'') + "' WHERE `" + InputValidator.RemoveUnsafeCharacters(ParentTable.PrimaryKey.Name, '`') + "`='" + InputValidator.RemoveUnsafeCharacters(PrimaryKey.ConvertTo(), '\'') + "'";
            // ExecuteNonQuery returns the number of rows changed, so when no row holds this key it
            // returns 0 and the method returns false.
            return command.ExecuteNonQuery() > 0;
        }
    }
}
