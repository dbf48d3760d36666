/*
 * Treats a folder as a server whose databases are the .db files in it, each opened as an
 * SQLiteDatabase. Connect stores the folder as a DirectoryInfo in DatabaseConnection, and Folder
 * throws until then, so listing and creating need a successful Connect first. Disconnect closes
 * each cached database before letting go of the folder. RemoveDatabase closes the database and
 * clears the connection pools before it deletes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;

namespace TorreRel.Databases.SQLite
{
    /// <summary>
    /// A SQLite server: a folder whose database files (*.db) are its databases.
    /// </summary>
    public sealed class SQLiteDatabaseManager : DatabaseManagerBase
    {
        private const string Extension = ".db";

        /// <summary>
        /// Opens the folder given as server; the username and password are ignored.
        /// </summary>
        public override bool Connect(string server, string username = null, string password = null)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrEmpty(server));
            // A missing folder returns false before Disconnect runs, so the current folder stays
            // connected.
            if(!Directory.Exists(server))
                return false;
            Disconnect();
            // The full path is stored, so a relative folder keeps naming the same place after the
            // working directory changes.
            DatabaseConnection = new DirectoryInfo(Path.GetFullPath(server));
            Connected = true;
            return true;
        }

        public override bool Disconnect()
        {
            // Each cached database is disconnected before the cache is dropped.
            if(databasesCache != null)
                foreach(SQLiteDatabase database in databasesCache)
                    database.Disconnect();
            databasesCache = null;
            DatabaseConnection = null;
            Connected = false;
            return true;
        }

        public override bool Connected { get; protected set; }

        public override object DatabaseConnection { get; protected set; }

        private DirectoryInfo Folder
        {
            get
            {
                if(!Connected)
                    throw new InvalidOperationException("Not connected to a folder");
                return (DirectoryInfo)DatabaseConnection;
            }
        }

        protected override IList<DatabaseBase> RefreshDatabases()
        {
            List<DatabaseBase> databases = new List<DatabaseBase>();
            foreach(FileInfo file in Folder.GetFiles("*" + Extension))
                databases.Add(new SQLiteDatabase(this, file.FullName));
            return databases;
        }

        public override bool CreateDatabase(string databaseName, CreationParameters flags)
        {
            return CreateDatabase(databaseName, flags, name => {
                // The database is opened on its path and disconnected at once; the object is not
                // kept.
                new SQLiteDatabase(this, PathOf(name)).Disconnect();
                return true;
            });
        }

        public override bool RemoveDatabase(DatabaseBase database)
        {
            Contract.Requires<ArgumentNullException>(database != null);
            SQLiteDatabase sqliteDatabase = database as SQLiteDatabase;
            // False for a database of another engine or one whose file is already gone.
            if(sqliteDatabase == null || !File.Exists(sqliteDatabase.Path))
                return false;
            sqliteDatabase.Disconnect();
            // Disconnecting and clearing the pools closes the connections still holding the file,
            // so File.Delete can remove it.
            SqliteConnection.ClearAllPools();
            File.Delete(sqliteDatabase.Path);
            // The cache is dropped rather than edited: a DatabaseList shares the cached list and
            // removes its own entry.
            databasesCache = null;
            return true;
        }

        private string PathOf(string name)
        {
            // For example, folder /data and name "shop" give /data/shop.db.
            return Path.Combine(Folder.FullName, name + Extension);
        }
    }
}
