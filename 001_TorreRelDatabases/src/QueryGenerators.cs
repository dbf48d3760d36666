/*
 * Builds backtick-quoted column lists, single-quoted value lists, SET clauses and AND-joined WHERE
 * conditions as SQL text from column, field, record and selector objects. Every column name goes
 * through InputValidator.RemoveUnsafeCharacters with a backtick before it is wrapped in backticks.
 * Every value goes through RemoveUnsafeCharacters and then escapeBackslashes before it is wrapped
 * in single quotes. Each builder adds a separator after every item and then cuts the last one off.
 */
using System;
using System.Diagnostics.Contracts;

namespace TorreRel.Databases
{
    internal static class QueryGenerators
    {
        /// <summary>
        /// Joins the given columns as, for example, "`id`,`name`". The contracts require a
        /// non-empty array, so there is always a trailing comma for Remove to drop.
        /// </summary>
        public static string Columns(params DatabaseColumnBase[] columns)
        {
            Contract.Requires<ArgumentNullException>(columns != null, "No columns were specified");
            Contract.Requires<ArgumentNullException>(columns.Length > 0);
            string ret = "";
            foreach (var column in columns)
            {
                ret += "`" + InputValidator.RemoveUnsafeCharacters(column.Name, '`') + "`,";
            }
            Contract.Assert(ret.Length > 0);
            ret = ret.Remove(ret.Length - 1);
            return ret;
        }
        /// <summary>
        /// Builds the same list as the array overload, taking each column from record.Fields. The
        /// assertion fails when the record has no fields.
        /// </summary>
        public static string Columns(DatabaseRecordBase record)
        {
            Contract.Requires<ArgumentException>(record != null);
            Contract.Requires(record.Fields != null);
            string ret = "";
            foreach (var field in record.Fields)
            {
                Contract.Assert(field.Column != null);
                ret += "`" + InputValidator.RemoveUnsafeCharacters(field.Column.Name, '`') + "`,";
            }
            Contract.Assert(ret.Length > 0);
            ret = ret.Remove(ret.Length - 1);
            return ret;
        }
        /// <summary>
        /// Each ConvertTo() string is escaped and quoted, so values converting to 1 and a\b give
        /// "'1','a\\b'".
        /// </summary>
        public static string Values(params DatabaseFieldBase[] values)
        {
            Contract.Requires<ArgumentNullException>(values != null);
            Contract.Requires<ArgumentNullException>(values.Length > 0);
            string ret = "";
            foreach (var value in values)
            {
                ret += "'" + escapeBackslashes(InputValidator.RemoveUnsafeCharacters(value.ConvertTo(), '\'')) + "',";
            }
            Contract.Assert(ret.Length > 0);
            ret = ret.Remove(ret.Length - 1);
            return ret;
        }
        /// <summary>
        /// Unlike the array overload this has no preconditions. An empty Fields collection reaches
        /// the assertion instead.
        /// </summary>
        public static string Values(DatabaseRecordBase record)
        {
            string ret = "";
            foreach (var value in record.Fields)
            {
                ret += "'" + escapeBackslashes(InputValidator.RemoveUnsafeCharacters(value.ConvertTo(), '\'')) + "',";
            }
            Contract.Assert(ret.Length > 0);
            return ret.Remove(ret.Length - 1);
        }
        /// <summary>
        /// Walks the old record's fields and writes newRecord's converted value for each column
        /// name. Primary-key fields are never written.
        /// </summary>
        public static string Updates(DatabaseRecordBase oldRecord, DatabaseRecordBase newRecord)
        {
            string columnUpdates = "";
            foreach (var field in oldRecord.Fields)
            {
                if ((field.Flags & ColumnFlags.PrimaryKey) != ColumnFlags.PrimaryKey && field.Value != (object)newRecord[field.Column.Name])
                {
                    columnUpdates += " `" + InputValidator.RemoveUnsafeCharacters(field.Column.Name, '`') + "`='" + escapeBackslashes(InputValidator.RemoveUnsafeCharacters(newRecord[field.Column.Name].ConvertTo(), '\'')) + "',";
                }
            }
            if (columnUpdates != "")
            {
                // Drops the trailing comma and prepends SET. A single changed column gives " SET
                // `name`='x'".
                columnUpdates = " SET " + columnUpdates.Remove(columnUpdates.Length - 1, 1);
            }
            Contract.Assert(columnUpdates.Length > 0);
            return columnUpdates;
        }
        /// <summary>
        /// Uses the selector's own column or, if that is null, looks it up by ColumnName in table.
        /// The selector's value is converted through that column and escaped before being quoted.
        /// </summary>
        public static string Selections(DatabaseTableBase table, Selector[] selectors)
        {
            string selections = "";
            foreach (var selector in selectors)
            {
                DatabaseColumnBase column = selector.Column;
                if (column == null)
                {
                    column = table.Columns[selector.ColumnName];
                }
                selections += "`" + InputValidator.RemoveUnsafeCharacters(column.Name, '`') + "` " + getComparer(selector.Comparison) + " '" + escapeBackslashes(InputValidator.RemoveUnsafeCharacters(column.ConvertTo(selector.Value))) + "' AND";
            }
            // The final " AND" is cut only when at least one condition was written. With no
            // selectors the result is an empty string.
            if (selections.Length > " AND".Length)
            {
                return selections.Remove(selections.Length - " AND".Length);
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// Doubles every backslash, so a\b becomes a\\b. A null string is returned as null.
        /// </summary>
        private static string escapeBackslashes(string value)
        {
            return value == null ? null : value.Replace("\\", "\\\\");
        }
        /// <summary>
        /// RegExp takes precedence over Like, and Not must match exactly to give "&lt;&gt;".
        /// Otherwise "=" is always appended, so Greater gives "&gt;=", Less gives "&lt;=", and
        /// neither gives "=".
        /// </summary>
        private static string getComparer(Selector.Compare comparison)
        {
            Contract.Ensures(!String.IsNullOrEmpty(Contract.Result<string>()));
            string ret = "";
            if ((comparison & Selector.Compare.RegExp) == Selector.Compare.RegExp)
            {
                ret = "REGEXP";
            }
            else if ((comparison & Selector.Compare.Like) == Selector.Compare.Like)
            {
                ret = "LIKE";
            }
            else if (comparison == Selector.Compare.Not)
            {
                ret = "<>";
            }
            else
            {
                if ((comparison & Selector.Compare.Greater) == Selector.Compare.Greater)
                {
                    ret += ">";
                }
                else if ((comparison & Selector.Compare.Less) == Selector.Compare.Less)
                {
                    ret += "<";
                }
                ret += "=";
            }
            return ret;
        }
    }
}
