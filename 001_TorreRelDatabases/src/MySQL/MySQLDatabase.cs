/*
 * Lists, counts, creates and drops the tables of one MySQL database, running each statement on the
 * connection its server manager holds. Each method here works under lock(this), and table names
 * are qualified with QuotedName because the server connection is opened without choosing a
 * database. RefreshTables builds a MySQLTable for each row of SHOW TABLES and then has each one
 * read its columns. CreateTable and RemoveTable stamp LastAccess and report the change through
 * OnTableCreated or OnTableRemoved.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;

namespace TorreRel.Databases.MySQL
{
    /// <summary>
    /// A database on a MySQL server, reached through the server's connection.
    /// </summary>
    public sealed class MySQLDatabase : DatabaseBase
    {
        public MySQLDatabase(MySQLDatabaseManager server, string name)
            : base(server, name)
        {
        }

        /// <summary>
        /// The connection belongs to the server manager, so it changes whenever the manager
        /// reconnects or disconnects; setting it here always throws.
        /// </summary>
        public override object Connection
        {
            get { return ParentServer.DatabaseConnection; }
            protected set { throw new InvalidOperationException("A MySQL database uses its server's connection"); }
        }

        public override bool IsConnected
        {
            // The manager sets its connection to null on Disconnect, so the null check has to come
            // before the cast and the State read.
            get { return Connection != null && ((MySqlConnection)Connection).State == ConnectionState.Open; }
        }

        private string QuotedName
        {
            // Backticks are stripped before the name is wrapped in them, so a name such as my`db
            // is written as `mydb` and cannot end the quoting early.
            get { return "`" + InputValidator.RemoveUnsafeCharacters(Name, '`') + "`"; }
        }

        private MySqlCommand Command(string sql)
        {
            return new MySqlCommand(sql, (MySqlConnection)Connection);
        }

        protected override IList<DatabaseTableBase> RefreshTables()
        {
            lock(this) {
                List<DatabaseTableBase> tables = new List<DatabaseTableBase>();
                using(MySqlCommand command = Command("SHOW TABLES FROM " + QuotedName))
                using(MySqlDataReader reader = command.ExecuteReader())
                    while(reader.Read())
                        tables.Add(new MySQLTable(this, reader.GetString(0)));
                // Tables are refreshed only after the reader is disposed, because each Refresh
                // runs its own SHOW COLUMNS on the same connection, and a MySqlConnection runs no
                // other command while a reader is open.
                foreach(DatabaseTableBase table in tables)
                    table.Refresh();
                LastAccess = DateTime.Now;
                return tables;
            }
        }

        public override int Count
        {
            get
            {
                lock(this)
                    using(MySqlCommand command = Command("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = @name")) {
                        // The name is compared as a value in information_schema, so it is passed
                        // as a parameter rather than quoted as an identifier.
                        command.Parameters.AddWithValue("@name", Name);
                        return Convert.ToInt32(command.ExecuteScalar());
                    }
            }
        }

        public override bool CreateTable(string name, CreationParameters flags, params DatabaseColumnBase[] columns)
        {
            return CreateTable(name, flags, (IEnumerable<DatabaseColumnBase>)columns);
        }

        /// <summary>
        /// Creates a table with the same CreationParameters rules as SQLiteDatabase.
        /// </summary>
        public override bool CreateTable(string name, CreationParameters flags, IEnumerable<DatabaseColumnBase> columns)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrEmpty(name), "No table name specified");
            Contract.Requires<ArgumentException>(InputValidator.IsSafeInput(name), "Table name contained unsafe characters");
            Contract.Requires<ArgumentNullException>(columns != null && columns.Any());
            lock(this) {
                string tableName = name;
                // Under Rename with the name taken, table "log" tries log_0, log_1 ... log_99 and
                // takes the first one the indexer finds no table for; if all 100 are taken,
                // FirstOrDefault gives null and nothing is created.
                if(flags == CreationParameters.Rename && this[name] != null)
                    tableName = Enumerable.Range(0, 100).Select(i => name + "_" + i).FirstOrDefault(n => this[n] == null);
                if(tableName == null)
                    return false;
                using(MySqlCommand command = Command("")) {
                    List<string> definitions = new List<string>();
                    foreach(DatabaseColumnBase column in columns) {
                        // Names are quoted and lose their backticks; the type is not quoted, so
                        // the default character set is removed from it: VARCHAR(20) is unchanged,
                        // but a quote, semicolon or comma is dropped.
                        string definition = "`" + InputValidator.RemoveUnsafeCharacters(column.Name, '`') + "` " + InputValidator.RemoveUnsafeCharacters(column.Type);
                        if((column.Flags & ColumnFlags.NotNull) == ColumnFlags.NotNull)
                            definition += " NOT NULL";
                        if((column.Flags & ColumnFlags.AutoIncrement) == ColumnFlags.AutoIncrement)
                            definition += " AUTO_INCREMENT";
                        if((column.Flags & ColumnFlags.PrimaryKey) == ColumnFlags.PrimaryKey)
                            definition += " PRIMARY KEY";
                        // Each default is bound as a parameter named by the column's position, so
                        // the third column's default is @default2; a null or empty Default adds no
                        // clause.
                        if(!string.IsNullOrEmpty(column.Default)) {
                            definition += " DEFAULT @default" + definitions.Count;
                            command.Parameters.AddWithValue("@default" + definitions.Count, column.Default);
                        }
                        definitions.Add(definition);
                    }
                    string table = QuotedName + ".`" + InputValidator.RemoveUnsafeCharacters(tableName, '`') + "`";
                    // Replace drops any existing table first, Skip adds IF NOT EXISTS so a taken
                    // name keeps the old table, and Rename has already chosen a free name.
                    if(flags == CreationParameters.Replace)
                        using(MySqlCommand drop = Command("DROP TABLE IF EXISTS " + table))
                            drop.ExecuteNonQuery();
                    // The text is set only after the loop because the default parameters were
                    // added to this same command.
                    command.CommandText = "CREATE TABLE " + (flags == CreationParameters.Skip ? "IF NOT EXISTS " : "") + table + " (" + string.Join(", ", definitions) + ")";
                    command.ExecuteNonQuery();
                }
                LastAccess = DateTime.Now;
                // The table is reported under the name actually used, which differs from name
                // under Rename.
                OnTableCreated(new MySQLTable(this, tableName));
                return true;
            }
        }

        public override bool RemoveTable(DatabaseTableBase table)
        {
            Contract.Requires<ArgumentNullException>(table != null);
            lock(this) {
                // IF EXISTS lets dropping a missing table succeed, so true comes back whenever the
                // statement throws nothing.
                using(MySqlCommand command = Command("DROP TABLE IF EXISTS " + QuotedName + ".`" + InputValidator.RemoveUnsafeCharacters(table.Name, '`') + "`"))
                    command.ExecuteNonQuery();
                LastAccess = DateTime.Now;
                OnTableRemoved(table);
                return true;
            }
        }
    }
}
