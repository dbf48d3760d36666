using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace TorreRel.Databases
{
    /// <summary>
    /// A table of a database: its columns, read by Refresh, and its records. The record queries
    /// go through the database's ADO.NET connection and are shared by the engines; each engine
    /// builds its own records.
    /// </summary>
    public abstract class DatabaseTableBase
    {
        protected DatabaseTableBase(DatabaseBase database, string name)
        {
            Contract.Requires<ArgumentNullException>(database != null);
            Contract.Requires<ArgumentNullException>(name != null);
            ParentDatabase = database;
            Name = name;
            Columns = new DatabaseColumnList();
        }

        public string Name { get; protected set; }
        public DatabaseBase ParentDatabase { get; protected set; }
        public DatabaseColumnList Columns { get; protected set; }

        /// <summary>
        /// The first column flagged PrimaryKey, or null.
        /// </summary>
        public DatabaseColumnBase PrimaryKey
        {
            get { return Columns.Find(c => (c.Flags & ColumnFlags.PrimaryKey) == ColumnFlags.PrimaryKey); }
        }

        public int CacheSize
        {
            get { return Name.Length + (2 + Columns.Count) * IntPtr.Size; }
        }

        /// <summary>
        /// Reads the table's columns again.
        /// </summary>
        public abstract void Refresh();

        /// <summary>
        /// The record at the reader's current row.
        /// </summary>
        protected abstract DatabaseRecordBase CreateRecord(DbDataReader reader);

        /// <summary>
        /// The record read by its primary key; without such a row it holds no fields.
        /// </summary>
        protected abstract DatabaseRecordBase CreateRecord(string primaryKey);

        /// <summary>
        /// The table's name as quoted in a statement.
        /// </summary>
        protected virtual string QuotedName
        {
            get { return "`" + InputValidator.RemoveUnsafeCharacters(Name, '`') + "`"; }
        }

        public List<DatabaseRecordBase> Records
        {
            get { return Query("SELECT * FROM " + QuotedName); }
        }

        /// <summary>
        /// The record whose primary key is the given value, or null.
        /// </summary>
        public DatabaseRecordBase this[string primaryKey]
        {
            get
            {
                lock(ParentDatabase) {
                    DatabaseRecordBase record = CreateRecord(primaryKey);
                    return record.Fields.Count == 0 ? null : record;
                }
            }
        }

        /// <summary>
        /// Inserts a record built from unattached fields of this table's columns.
        /// </summary>
        public bool AddRecord(DatabaseRecordBase record)
        {
            Contract.Requires<ArgumentNullException>(record != null);
            object[] values = record.Fields.Select(f => (object)f.ConvertTo()).ToArray();
            string parameters = string.Join(", ", Enumerable.Range(0, values.Length).Select(i => "@p" + i));
            return Execute("INSERT INTO " + QuotedName + " (" + QueryGenerators.Columns(record) + ") VALUES (" + parameters + ")", values) > 0;
        }

        /// <summary>
        /// The records that meet every selector.
        /// </summary>
        public List<DatabaseRecordBase> Select(params Selector[] selectors)
        {
            Contract.Requires<ArgumentException>(selectors != null && selectors.Length > 0);
            return Query("SELECT * FROM " + QuotedName + " WHERE " + QueryGenerators.Selections(this, selectors));
        }

        /// <summary>
        /// Writes the values of newValues into the record's row, then rereads the record.
        /// </summary>
        public bool UpdateRecord(DatabaseRecordBase record, DatabaseRecordBase newValues)
        {
            Contract.Requires<ArgumentNullException>(record != null && newValues != null);
            bool done = Execute("UPDATE " + QuotedName + QueryGenerators.Updates(record, newValues) + " WHERE " + KeyCondition, record.PrimaryKey.Value) > 0;
            record.Update();
            return done;
        }

        public bool RemoveRecord(DatabaseRecordBase record)
        {
            Contract.Requires<ArgumentNullException>(record != null);
            return Execute("DELETE FROM " + QuotedName + " WHERE " + KeyCondition, record.PrimaryKey.Value) > 0;
        }

        private string KeyCondition
        {
            get { return "`" + InputValidator.RemoveUnsafeCharacters(PrimaryKey.Name, '`') + "` = @p0"; }
        }

        private DbCommand Command(string sql, object[] values)
        {
            DbCommand command = ((DbConnection)ParentDatabase.Connection).CreateCommand();
            command.CommandText = sql;
            for(int i = 0; i < values.Length; i++) {
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = "@p" + i;
                parameter.Value = values[i];
                command.Parameters.Add(parameter);
            }
            return command;
        }

        private int Execute(string sql, params object[] values)
        {
            lock(ParentDatabase)
                using(DbCommand command = Command(sql, values))
                    return command.ExecuteNonQuery();
        }

        private List<DatabaseRecordBase> Query(string sql)
        {
            List<DatabaseRecordBase> records = new List<DatabaseRecordBase>();
            lock(ParentDatabase)
                using(DbCommand command = Command(sql, new object[0]))
                using(DbDataReader reader = command.ExecuteReader())
                    while(reader.Read())
                        records.Add(CreateRecord(reader));
            return records;
        }
    }
}
