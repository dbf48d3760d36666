/*
 * Reads a SQLite table's column layout by fetching the table's CREATE statement from sqlite_master
 * and parsing the text between its first '(' and its last ')'. Refresh splits that text with
 * SplitDefinitions, drops table-level constraint clauses and builds the column list while holding
 * a lock on the parent database. The two CreateRecord overrides wrap either a reader row or a
 * primary key into SQLite records.
 */
using System.Collections.Generic;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace TorreRel.Databases.SQLite
{
    /// <summary>
    /// A table of a SQLite database; its columns are read from the table's CREATE statement.
    /// </summary>
    public sealed class SQLiteTable : DatabaseTableBase
    {
        public SQLiteTable(SQLiteDatabase database, string name)
            : base(database, name)
        {
        }

        public override void Refresh()
        {
            // Locking the parent database keeps the query and the replacement of Columns from
            // interleaving with other code that locks the same database object.
            lock(ParentDatabase) {
                using SqliteCommand cmd = new SqliteCommand("SELECT sql FROM sqlite_master WHERE type='table' AND name=@name", ParentDatabase.Connection as SqliteConnection);
                cmd.Parameters.AddWithValue("@name", Name);
                // A table with no stored statement yields an empty string, so no '(' is found and
                // Columns becomes an empty list.
                string sql = cmd.ExecuteScalar() as string ?? "";
                DatabaseColumnList columns = new DatabaseColumnList();
                int start = sql.IndexOf('(');
                if(start >= 0) {
                    // Commas inside brackets stay within one definition, so a type such as
                    // DECIMAL(10,2) is not split in two.
                    foreach(string definition in SplitDefinitions(sql.Substring(start + 1, sql.LastIndexOf(')') - start - 1))) {
                        // The first word, cut at a space or '(', tells table constraints such as
                        // 'PRIMARY KEY (a, b)' apart from column definitions.
                        string first = definition.Split(' ', '(')[0].ToUpperInvariant();
                        // Skipped clauses take no index, because columns.Count only grows for real
                        // columns, so column positions stay zero-based and contiguous.
                        if(first == "PRIMARY" || first == "UNIQUE" || first == "CHECK" || first == "FOREIGN" || first == "CONSTRAINT")
                            continue;
                        // A column declared without a type has BLOB affinity.
                        columns.Add(new SQLiteDatabaseColumn(this, columns.Count, definition.Contains(" ") ? definition : definition + " BLOB"));
                    }
                }
                Columns = columns;
            }
        }

        /// <summary>
        /// Splits a column list at the commas outside brackets.
        /// </summary>
        private static List<string> SplitDefinitions(string text)
        {
            List<string> definitions = new List<string>();
            int depth = 0, start = 0;
            // Running one step past the end flushes the last definition, which has no trailing
            // comma. For example, 'a INT, b DECIMAL(10,2)' gives 'a INT' and 'b DECIMAL(10,2)'.
            for(int i = 0; i <= text.Length; i++) {
                if(i == text.Length || (text[i] == ',' && depth == 0)) {
                    string definition = text.Substring(start, i - start).Trim();
                    // Empty pieces, such as one left by a trailing comma, are dropped.
                    if(definition.Length > 0)
                        definitions.Add(definition);
                    start = i + 1;
                } else if(text[i] == '(')
                    depth++;
                else if(text[i] == ')')
                    depth--;
            }
            return definitions;
        }

        protected override DatabaseRecordBase CreateRecord(DbDataReader reader)
        {
            return new SQLiteDatabaseRecord(this, (SqliteDataReader)reader);
        }

        protected override DatabaseRecordBase CreateRecord(string primaryKey)
        {
            return new SQLiteDatabaseRecord(this, primaryKey);
        }
    }
}
