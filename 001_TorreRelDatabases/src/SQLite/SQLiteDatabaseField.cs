using System;
using TorreRel.Databases.Engines.SQLite;
using Microsoft.Data.Sqlite;

namespace TorreRel.Databases.SQLite
{
    /// <summary>
    /// Represents a field within a record within a column within a table within a database
    /// </summary>
    public sealed class SQLiteDatabaseField : DatabaseFieldBase
    {
        internal SQLiteDatabaseField(DatabaseRecordBase record, DatabaseColumnBase column, SqliteDataReader dataReader)
            : base(record, column)
        {
            int index = column.Index;
            if (index == -1)
            {
                throw new IndexOutOfRangeException("Field name was not found in the columns list");
            }
            // Takes the value from the reader column at the column's Index, replacing whatever the
            // base constructor left.
            this.mValue = dataReader.GetValue(index);
        }

        /// <summary>
        /// Construct a new, unattached field for a temp-record
        /// </summary>
        /// <param name="column">The parent column</param>
        /// <param name="value">The value of this field</param>
        public SQLiteDatabaseField(DatabaseColumnBase column, object value)
            : base(column, value)
        {
            // Repeats the base conversion on the same input. ParentTable and ParentRecord stay
            // unset here, as in the base constructor.
            if (value == null)
            {
                this.mValue = "";
                return;
            }
            this.mValue = Converters.ConvertTo(this.Column, value);
        }
    }
}
