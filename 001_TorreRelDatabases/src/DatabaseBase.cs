using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Contracts;

namespace TorreRel.Databases
{
    /// <summary>
    /// an interface to describe the methods and properties of any database
    /// </summary>
    public abstract class DatabaseBase : IEnumerable<DatabaseTableBase>
    {
        #region Properties & Caches
        /// <summary>
        /// list store for the collection of tables in this database
        /// </summary>
        private IEnumerable<DatabaseTableBase> tablesCache;

        /// <summary>
        /// updates the cache for the list of current tables within this database
        /// </summary>
        protected abstract IList<DatabaseTableBase> RefreshTables();

        /// <summary>
        /// gets the number of tables within this database
        /// </summary>
        public abstract int Count { get; }

        public abstract object Connection { get; protected set; }

        /// <summary>
        /// gets true if the database is connected, false if not
        /// </summary>
        public abstract bool IsConnected { get; }
        #endregion

        #region Table Management Methods
        public abstract bool CreateTable(string name, CreationParameters flags, params DatabaseColumnBase[] columns);

        public abstract bool CreateTable(string name, CreationParameters flags, IEnumerable<DatabaseColumnBase> columns);

        public abstract bool RemoveTable(DatabaseTableBase table);
        #endregion

        /// <summary>
        /// Constructor for initializing database members
        /// </summary>
        /// <param name="server">server in charge of this database</param>
        /// <param name="name">name of the database</param>
        public DatabaseBase(DatabaseManagerBase server, string name)
        {
            // With contract rewriting enabled, a null server or name throws ArgumentNullException
            // before anything is assigned.
            Contract.Requires<ArgumentNullException>(server != null);
            Contract.Requires<ArgumentNullException>(name != null);
            Contract.Ensures(this.ParentServer == server && this.Name == name);

            this.ParentServer = server;
            this.Name = name;
        }

        /// <summary>
        /// internal string naming the database
        /// </summary>
        public string Name
        {
            get;
            protected set;
        }

        /// <summary>
        /// Gets the last time the database was accessed/updated
        /// </summary>
        public DateTime LastAccess
        {
            get;
            protected set;
        }

        /// <summary>
        /// Gets the current size of the database in its cache state
        /// </summary>
        public int CacheSize
        {
            get
            {
                int result = 0;
                // Counts only tables already cached and never triggers a load. Name.Length counts
                // characters, not bytes; a name "shop" in a 64-bit process with nothing cached
                // gives 4 + 8 = 12.
                if (this.tablesCache != null)
                    foreach (DatabaseTableBase table in this.tablesCache)
                    {
                        result += table.CacheSize;
                    }
                return this.Name.Length
                    + IntPtr.Size // tablesCache
                    + result; // all of the field sizes
            }
        }

        public DatabaseManagerBase ParentServer { get; protected set; }

        /// <summary>
        /// gets the tables within this database
        /// </summary>
        public IEnumerable<DatabaseTableBase> Tables
        {
            get
            {
                // Null means stale. The list is loaded on first read and again after
                // OnTableCreated or OnTableRemoved clear it.
                if (this.tablesCache == null)
                {
                    this.tablesCache = this.RefreshTables();
                }
                this.LastAccess = DateTime.Now;
                return this.tablesCache;
            }
        }

        /// <summary>
        /// gets the specified table within this database
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public DatabaseTableBase this[string tableName]
        {
            get
            {
                Contract.Requires<ArgumentNullException>(tableName != null);

                foreach (DatabaseTableBase table in this.Tables)
                {
                    // The first case-insensitive invariant match wins. A missing table yields null
                    // rather than an exception, and LastAccess is refreshed either way.
                    if (table.Name.Equals(tableName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        this.LastAccess = DateTime.Now;
                        return table;
                    }
                }
                this.LastAccess = DateTime.Now;
                return null;
            }
        }

        protected void OnTableCreated(DatabaseTableBase table)
        {
            Contract.Requires<ArgumentNullException>(table != null);
            // Clearing the cache rather than editing it makes the next Tables read fetch the full
            // list again through RefreshTables.
            this.tablesCache = null;
        }

        protected void OnTableRemoved(DatabaseTableBase table)
        {
            Contract.Requires<ArgumentNullException>(table != null);
            this.tablesCache = null;
        }

        public IEnumerator<DatabaseTableBase> GetEnumerator()
        {
            Contract.Ensures(Contract.Result<IEnumerator<DatabaseTableBase>>() != null);
            // Goes through Tables, so enumerating loads the cache when needed and refreshes
            // LastAccess.
            return this.Tables.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            Contract.Ensures(Contract.Result<System.Collections.IEnumerator>() != null);
            return this.Tables.GetEnumerator();
        }

        public override bool Equals(object obj)
        {
            if (obj is DatabaseBase == false)
            {
                return false;
            }
            DatabaseBase db = obj as DatabaseBase;

            // Two databases are equal only with the same parent server and the same name. The name
            // comparison here is ordinal and case-sensitive, unlike the table lookup by name.
            if(db.ParentServer != this.ParentServer)
            {
               return false;
            }
            if (db.Name != this.Name)
            {
                return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Uses the same two members as Equals, so equal databases hash alike. The int sum
            // wraps in the default unchecked context.
            return this.Name.GetHashCode() + this.ParentServer.GetHashCode();
        }
    }
}
