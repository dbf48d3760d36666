using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Collections;
using TorreRel.Databases.Engines.SQLite;
using System.IO;

namespace TorreRel.Databases
{
	/// <summary>
	/// Represents a database server (software that stores databases on disk
	/// and serves their contents over the network)
	/// </summary>
	/// <remarks>Implementations of this class are Thread-Safe, EXCEPT for 
	/// setters, GetConnection(), IConnected property setter, and the other methods that
	/// have Thread Safe marked as false (the Databases property is NEVER thread safe)
	/// because any action performed by this class is so short-lived that a lock
	///	is obtained before any action can be performed. If you are going to need
	///	to execute an I/O operation that will take awhile to complete,
	///	you will need to implement a thread safe queue to put the requests into.
	///	Make sure to implement dispose pattern correctly.</remarks>
	[ContractClass(typeof(DatabaseManagerContract))]
	public abstract class DatabaseManagerBase : IEnumerable<DatabaseBase>
	{
		/// <summary>
		/// A null cache means "not loaded"; the indexer and Databases reload it on first use after
		/// it has been cleared.
		/// </summary>
		protected IList<DatabaseBase> databasesCache = null;

		/// <summary>
		/// Initiates a connection to a remote database server.
		/// </summary>
		/// <param name="server">The database server's address to connect to.</param>
		/// <param name="username">The username with which to authenticate to the server.</param>
		/// <param name="password">The password with which to authenticate to the server.</param>
		/// <remarks>Some implementations of this interface may ignore the username and password.</remarks>
		public abstract bool Connect(string server, string username = null, string password = null);

		/// <summary>
		/// Attempts to disconnect from the server. If there was no connection actually made, method
		/// has no effect and returns true.
		/// </summary>
		/// <returns>True if disconnected from server, false if there was a problem disconnecting.</returns>
		public abstract bool Disconnect();

		/// <summary>
		/// Gets or sets a value indicating whether the server connection is currently active.
		/// </summary>
		public abstract bool Connected { get; protected set; }

		/// <summary>
		/// Retrieves a list of databases currently recognized by the
		/// database server.
		/// </summary>
		/// <returns>Returns a list of databases or an empty list if none exist.</returns>
		protected abstract IList<DatabaseBase> RefreshDatabases();

		/// <summary>
		/// Gets or sets an object representing the current connection to the database server. For
		/// ADO.NET, this value will be updated by the setter method of the Server property before
		/// being returned. For non-ADO.NET (i.e. anything else) based databases, this method does 
		/// other cleanup beforehand (like shutting down a file stream, socket...)
		/// </summary>
		public abstract object DatabaseConnection { get; protected set; }

		/// <summary>
		/// Attempts to create a database.
		/// </summary>
		/// <param name="databaseName">Name</param>
		/// <param name="flags">Specifies behavior when database already exists</param>
		/// <remarks>
		/// The backing store may have additional conditions.</remarks>
		public abstract bool CreateDatabase(string databaseName, CreationParameters flags);

		/// <summary>
		/// Creates a database as CreationParameters asks when the name is taken (ignoring case):
		/// Skip keeps it, Replace removes it first, Rename uses the first free name_0 ... name_99.
		/// The create function makes the database under the name it is given.
		/// </summary>
		protected bool CreateDatabase(string databaseName, CreationParameters flags, Func<string, bool> create)
		{
			Contract.Requires<ArgumentException>(!string.IsNullOrEmpty(databaseName));
			Contract.Requires<ArgumentException>(InputValidator.IsSafeInput(databaseName));
			string name = databaseName;
			DatabaseBase old = this[name];
			if (old != null)
			{
				if (flags == CreationParameters.Skip)
					return true;
				if (flags == CreationParameters.Replace)
				{
					name = old.Name;
					if (!RemoveDatabase(old))
						return false;
				}
				else
				{
					name = null;
					for (int i = 0; i <= 99 && name == null; i++)
						if (this[old.Name + "_" + i] == null)
							name = old.Name + "_" + i;
					if (name == null)
						return false;
				}
			}
			if (!create(name))
				return false;
			OnDatabaseCreated(name);
			return true;
		}

		/// <summary>
		/// Removes a database from the server. 
		/// </summary>
		/// <param name="database">Database to remove.</param>
		/// <returns>True if removal succeeds, false otherwise.</returns>
		public abstract bool RemoveDatabase(DatabaseBase database);

		/// <summary>
		/// Gets a collection of databases that are known to this instance. 
		/// The underlying database server may contain other database
		/// inaccessible by this client (e.g. Windows File Security prevents
		/// write access to a certain directory). This method simply returns
		/// the databases that a .NET client can see.
		/// </summary>
		/// <remarks>If the setter method is called on the Server property OR 
		/// if RefreshDatabases is invoked, then the old collection returned by
		/// this method is invalid.</remarks>
		public virtual DatabaseList Databases
		{
			get
			{
				// The first access triggers RefreshDatabases; later calls reuse the cache until a
				// create event clears it.
				if (databasesCache == null)
					databasesCache = RefreshDatabases();
				// A new wrapper is built on every call, and it becomes stale once the cache is
				// cleared or rebuilt.
				Contract.Ensures(Contract.Result<DatabaseList>() != null);
				return DatabaseList.FromList(this, databasesCache);
			}
		}

		/// <summary>
		/// Returns a database that goes by the specified name, or null if none
		/// exist with the provided name.
		/// </summary>
		/// <param name="databaseName">Name of database to search for.</param>
		/// <returns>Database if found, null if not.</returns>
		public virtual DatabaseBase this[string databaseName]
		{
			get
			{
				if (databasesCache == null)
					databasesCache = RefreshDatabases();
				// Names match without regard to case, so "Sales" and "sales" find the same
				// database; the first match wins.
				foreach (var database in databasesCache)
					if (database.Name.Equals(databaseName, StringComparison.InvariantCultureIgnoreCase))
						return database;

				return null;
			}
		}

		//abstracting the descendents' memory management a bit
		public virtual CacheDepth CacheLevel { get; set; }
		public virtual CacheHandling CacheMode { get; set; }
		public virtual int CacheSize { get; set; }
		public virtual int UsedCache
		{
			get
			{
				// With nothing cached yet, usage is reported as zero rather than loading the list.
				if (databasesCache == null)
					return 0;

				//if we don't have a cached copy, assume 0
				int size = 0;
				// The total is the sum of each cached database's CacheSize.
				foreach (var db in databasesCache)
					size += db.CacheSize;

				return size;
			}
		}

		/// <summary>
		/// Updates the cache. Should only be called from derived constructors.
		/// </summary>
		protected void OnDatabaseCreated(DatabaseBase database)
		{
			Contract.Requires<ArgumentNullException>(database != null);
			// The cache is cleared rather than updated, so the next read reloads the list and
			// includes the new database.
			databasesCache = null;
		}

		/// <summary>
		/// Updates the cache. Should only be called from derived constructors.
		/// </summary>
		protected void OnDatabaseCreated(string database)
		{
			Contract.Requires<ArgumentNullException>(!string.IsNullOrEmpty(database));
			databasesCache = null;
		}

		/// <summary>
		/// Updates the cache. Should only be called from derived constructors.
		/// </summary>
		protected void OnDatabaseRemoved(DatabaseBase database)
		{
			Contract.Requires<ArgumentNullException>(database != null);
			// Removal edits the cached list in place, so a cache must already be loaded.
			Contract.Requires<InvalidOperationException>(databasesCache != null);
			foreach (var db in databasesCache)
				if (db == database)
				{
					// Breaking right after Remove is required, because continuing to iterate a
					// modified list would throw.
					databasesCache.Remove(db);
					break;
				}
		}

		/// <summary>
		/// Updates the cache. Should only be called from derived constructors.
		/// </summary>
		protected void OnDatabaseRemoved(string database)
		{
			Contract.Requires<ArgumentNullException>(!string.IsNullOrEmpty(database));
			Contract.Requires<InvalidOperationException>(databasesCache != null);
			foreach (var db in databasesCache)
				if (db.Name == database)
				{
					databasesCache.Remove(db);
					break;
				}
		}

		public IEnumerator<DatabaseBase> GetEnumerator()
		{
			// Enumeration goes through Databases, so it loads the cache if it is empty.
			Contract.Ensures(Contract.Result<IEnumerator<DatabaseBase>>() != null);
			return Databases.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			Contract.Ensures(Contract.Result<IEnumerator>() != null);
			return Databases.GetEnumerator();
		}
	}
}
