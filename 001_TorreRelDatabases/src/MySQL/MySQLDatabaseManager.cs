/*
 * Connects to a MySQL server over one MySqlConnection, then lists, creates and drops its databases
 * with statements on it. Connect first calls Disconnect, which disposes the old connection, clears
 * the database cache and resets Connected. Every later command goes through Command, which throws
 * until a Connect succeeds. MySQLDatabase objects read DatabaseConnection for their own
 * statements, so they follow whichever connection this manager holds at the time.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;

namespace TorreRel.Databases.MySQL
{
    /// <summary>
    /// A MySQL (or MariaDB) server reached over one MySqlConnection.
    /// </summary>
    public sealed class MySQLDatabaseManager : DatabaseManagerBase
    {
        /// <summary>
        /// Opens a connection to the server; false when it refuses (a wrong password, say).
        /// </summary>
        public override bool Connect(string server, string username = null, string password = null)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrEmpty(server));
            // The old connection and cached databases go first, so a refused Connect leaves the
            // manager disconnected rather than still on the previous server.
            Disconnect();
            // A null username or password becomes an empty string; no database is named, so the
            // databases qualify their table names.
            MySqlConnectionStringBuilder settings = new MySqlConnectionStringBuilder { Server = server, UserID = username ?? "", Password = password ?? "", SslMode = MySqlSslMode.Disabled };
            MySqlConnection connection = new MySqlConnection(settings.ConnectionString);
            try {
                connection.Open();
            } catch(MySqlException) {
                connection.Dispose();
                return false;
            }
            DatabaseConnection = connection;
            Connected = true;
            return true;
        }

        public override bool Disconnect()
        {
            MySqlConnection connection = DatabaseConnection as MySqlConnection;
            if(connection != null)
                connection.Dispose();
            DatabaseConnection = null;
            // The cache is cleared so databases listed from the old connection are not reused
            // after a reconnect.
            databasesCache = null;
            Connected = false;
            return true;
        }

        public override bool Connected { get; protected set; }

        public override object DatabaseConnection { get; protected set; }

        private MySqlCommand Command(string sql)
        {
            if(!Connected)
                throw new InvalidOperationException("Not connected to a server");
            return new MySqlCommand(sql, (MySqlConnection)DatabaseConnection);
        }

        protected override IList<DatabaseBase> RefreshDatabases()
        {
            List<DatabaseBase> databases = new List<DatabaseBase>();
            lock(this)
                using(MySqlCommand command = Command("SHOW DATABASES"))
                using(MySqlDataReader reader = command.ExecuteReader())
                    while(reader.Read())
                        databases.Add(new MySQLDatabase(this, reader.GetString(0)));
            return databases;
        }

        public override bool CreateDatabase(string databaseName, CreationParameters flags)
        {
            // The lambda creates the database under the name it is given, with backticks stripped
            // before quoting.
            return CreateDatabase(databaseName, flags, name => {
                lock(this)
                    using(MySqlCommand command = Command("CREATE DATABASE `" + InputValidator.RemoveUnsafeCharacters(name, '`') + "`"))
                        command.ExecuteNonQuery();
                return true;
            });
        }

        public override bool RemoveDatabase(DatabaseBase database)
        {
            Contract.Requires<ArgumentNullException>(database != null);
            lock(this)
                using(MySqlCommand command = Command("DROP DATABASE IF EXISTS `" + InputValidator.RemoveUnsafeCharacters(database.Name, '`') + "`"))
                    command.ExecuteNonQuery();
            // The cache is dropped rather than edited: a DatabaseList shares the cached list and
            // removes its own entry.
            databasesCache = null;
            return true;
        }
    }
}
