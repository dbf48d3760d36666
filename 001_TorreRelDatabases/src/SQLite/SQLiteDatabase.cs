using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Data;
using TorreRel.Databases.Engines.SQLite;
using Microsoft.Data.Sqlite;

namespace TorreRel.Databases.SQLite
{
	/// <summary>
	/// Represents a SQLite database, which consists of ZERO (0) or more tables.
	/// </summary>
	public sealed class SQLiteDatabase : DatabaseBase
	{
		/// <summary>
		/// Initializes a new instance of the SQLiteDatabase class and opens
		/// a connection to the database file.
		/// </summary>
		/// <param name="server">The manager that owns this database.</param>
		/// <param name="databasePath">The full name of the database file, or ":memory:".</param>
		public SQLiteDatabase(DatabaseManagerBase server, string databasePath)
			: base(server, System.IO.Path.GetFileNameWithoutExtension(databasePath))
		{
			this.Path = databasePath;
			string final = this.Path;

			if (final != ":memory:" && !final.StartsWith("file://"))
				final = "file://" + final;

			// The connection is opened here in the constructor and kept for the life of the
			// object; Disconnect closes and disposes it.
			SqliteConnection connection = new SqliteConnection("Data Source=" + final);
			connection.Open();
			this.Connection = connection;
		}

		/// <summary>
		/// Gets the full path of the database.
		/// </summary>
		public string Path { get; private set; }

		/// <summary>
		/// Gets the connection object for interacting with the database's contents.
		/// </summary>
		public override object Connection
		{
			get
			{
				// The contract promises a non-null result, which holds only once the constructor
				// has assigned the connection.
				Contract.Ensures(Contract.Result<object>() != null);
				return _Connection;
			}
			protected set
			{
				// A null connection is rejected, so every cast of Connection elsewhere in this
				// class can assume an object is present.
				Contract.Requires<ArgumentNullException>(value != null);
				_Connection = value;
				Contract.Ensures(Connection == value);
			}
		}



		private object _Connection;

		/// <summary>
		/// Gets a value indicating whether the connection to the database was opened and
		/// is still functional.
		/// </summary>
		public override bool IsConnected
		{
			get
			{
				Contract.Ensures(Connection != null);
				// The cast assumes the stored object is a SqliteConnection, which is what the
				// constructor stores.
				return ((SqliteConnection)this.Connection).State == ConnectionState.Open;
			}
		}

		/// <summary>
		/// Retrieves a list of tables from the database.
		/// </summary>
		/// <returns>A list of tables, or an empty list if the database contains no tables.</returns>
		protected override IList<DatabaseTableBase> RefreshTables()
		{
			// Locking on this instance serializes table listing with table creation, removal and
			// counting on the shared connection.
			lock (this)
			{
				using var cmd = new SqliteCommand
				{
					Connection = this.Connection as SqliteConnection,
					CommandType = CommandType.Text,
					CommandText = "SELECT name FROM Sqlite_master WHERE type='table'",
				};

				List<DatabaseTableBase> tables = new List<DatabaseTableBase>();

				// for each returned row, add it to my collection
				using (var tablesReader = cmd.ExecuteReader())
				{
					// The reader is drained and closed before any table is refreshed, so the
					// schema queries that follow do not run while it is still open.
					while (tablesReader.Read())
					{
						var tableName = tablesReader.GetString(0);
						tables.Add(new SQLiteTable(this, tableName));
					}
				}

				// load the schemas for all the tables.
				foreach (var table in tables)
					table.Refresh();

				// the schemas are loaded, so I can return it.
				base.LastAccess = DateTime.Now;
				Contract.Ensures(Contract.Result<IList<DatabaseTableBase>>() != null);
				return tables;
			}
		}

		/// <summary>
		/// Creates a new database table.
		/// </summary>
		/// <param name="name">Name of table</param>
		/// <param name="flags">Flags that modify creation behavior</param>
		/// <param name="columns">Columns to create in the database.</param>
		public override bool CreateTable(string name, CreationParameters flags, params DatabaseColumnBase[] columns)
		{
			// Both public overloads check the same rules before reaching the shared creation
			// routine.
			Contract.Requires<ArgumentNullException>(!string.IsNullOrEmpty(name), "No table name specified");
			Contract.Requires<ArgumentException>(InputValidator.IsSafeInput(name), "Table name contained unsafe characters");
			Contract.Requires<ArgumentNullException>(columns != null);
			return this.CreateTableInternal(name, flags, columns);
		}

		/// <summary>
		/// Creates a new database table.
		/// </summary>
		/// <param name="name">Name of table</param>
		/// <param name="flags">Flags that modify creation behavior</param>
		/// <param name="columns">Columns to create in the database.</param>
		public override bool CreateTable(string name, CreationParameters flags, IEnumerable<DatabaseColumnBase> columns)
		{
			Contract.Requires<ArgumentNullException>(!string.IsNullOrEmpty(name), "No table name specified");
			Contract.Requires<ArgumentException>(InputValidator.IsSafeInput(name), "Table name contained unsafe characters");
			Contract.Requires<ArgumentNullException>(columns != null);
			return this.CreateTableInternal(name, flags, columns);
		}

		private bool CreateTableInternal(string name, CreationParameters flags, IEnumerable<DatabaseColumnBase> columns)
		{
			Contract.Requires(name != null && name.Length > 0);
			// At least one column is required; with none, the trailing-separator removal below
			// would have nothing to cut.
			Contract.Requires(columns != null && columns.GetEnumerator().MoveNext());
			lock (this)
			{
				using SqliteCommand cmd = new SqliteCommand
				{
					Connection = this.Connection as SqliteConnection,
					CommandType = CommandType.Text
				};

				// right now, columns contains the column definitions, but not in a 
				// way that we can put directly into the actual SQLite query. Transforming
				// happens here, in-place.
				string columnDefinition = "";
				foreach (var column in columns)
				{
					// Each column becomes "name type [NOT NULL ][PRIMARY KEY ][DEFAULT 'x' ], ";
					// for example, a NotNull INTEGER column id yields "id INTEGER NOT NULL , ".
					columnDefinition += String.Format("{0} {1} {2}{3}{4}, ",
						InputValidator.RemoveUnsafeCharacters(column.Name),
						InputValidator.RemoveUnsafeCharacters(column.Type),
						(column.Flags & ColumnFlags.NotNull) == ColumnFlags.NotNull ? "NOT NULL " : "",
						(column.Flags & ColumnFlags.PrimaryKey) == ColumnFlags.PrimaryKey ? "PRIMARY KEY " : "",
						string.IsNullOrEmpty(column.Default) ? "" : "DEFAULT '" + InputValidator.RemoveUnsafeCharacters(column.Default, '\'') + "' "
						//ignore flags that don't make sense: AutoIncrement
						);
				}

				//remove trailing ", " from last column
				columnDefinition = columnDefinition.Remove(columnDefinition.Length - 2);

				if (flags == CreationParameters.Replace)
				{
					// The old table is dropped before creating the new one, so a failed create
					// leaves neither the old nor the new table.
					cmd.CommandText = "DROP TABLE IF EXISTS " + InputValidator.RemoveUnsafeCharacters(name, '`');
					cmd.ExecuteNonQuery();
					string err = cmd.GetLastError();

					// The provider reports success with the text "not an error"; any other message
					// is treated as failure.
					if (err != "not an error")
						return false;

					//create the table
					cmd.CommandText = "CREATE TABLE `" + InputValidator.RemoveUnsafeCharacters(name, '`') + "`(" + columnDefinition + ")";
					cmd.ExecuteNonQuery();
					err = cmd.GetLastError();

					//update cache
					base.LastAccess = DateTime.Now;

					// LastAccess is stamped even when creation fails, because the statement was
					// still run against the database.
					if (err != "not an error")
						return false;

					//little else to do
					OnTableCreated(new SQLiteTable(this, name));
					return true;
				}
				else if (flags == CreationParameters.Skip)
				{
					//create the table only if it doesn't exist yet
					cmd.CommandText = "CREATE TABLE IF NOT EXISTS `" + InputValidator.RemoveUnsafeCharacters(name, '`') + "`(" + columnDefinition + ")";
					cmd.ExecuteNonQuery();
					string err = cmd.GetLastError();

					//update cache
					base.LastAccess = DateTime.Now;

					if (err != "not an error")
						return false;

					OnTableCreated(new SQLiteTable(this, name));
					return true;
				}
				else if (flags == CreationParameters.Rename)
				{
					//if the name is taken, use the first free numbered name
					if (this[name] != null)
					{
						// Suffixes _0 through _99 are tried in order and the first free one is
						// used; if all 100 are taken, nothing is created.
						for (int i = 0; i <= 99; i++)
						{
							if (this[name + "_" + i] == null)
							{
								// Break stops the search at the first free suffix, so at most one
								// table is created.
								name = name + "_" + i;
								cmd.CommandText = "CREATE TABLE `" + InputValidator.RemoveUnsafeCharacters(name, '`') + "`(" + columnDefinition + ")";
								break;
							}
						}
						if (string.IsNullOrEmpty(cmd.CommandText))
							return false;
					}
					else
					{
						cmd.CommandText = "CREATE TABLE `" + InputValidator.RemoveUnsafeCharacters(name, '`') + "`(" + columnDefinition + ")";
					}

					cmd.ExecuteNonQuery();
					string err = cmd.GetLastError();

					//update cache
					base.LastAccess = DateTime.Now;

					if (err != "not an error")
						return false;

					// The event is raised with the name actually used.
					OnTableCreated(new SQLiteTable(this, name));
					return true;
				}

				// Any flag other than Replace, Skip or Rename creates nothing and returns false.
				return false;
			}
		}

		/// <summary>
		/// Attempts to delete the specified table from the database.
		/// </summary>
		/// <param name="table">The table to remove.</param>
		/// <returns>True if table was removed (or did not exist prior), false otherwise.</returns>
		public override bool RemoveTable(DatabaseTableBase table)
		{
			Contract.Requires<ArgumentNullException>(table != null);
			// "IF EXISTS" lets a table that is already gone count as removed, matching the
			// documented return value.
			lock (this)
			{
				using SqliteCommand cmd = new SqliteCommand
				{
					Connection = this.Connection as SqliteConnection,
					CommandType = CommandType.Text,
					CommandText = "DROP TABLE IF EXISTS `" + InputValidator.RemoveUnsafeCharacters(table.Name, '`') + "`"
				};

				cmd.ExecuteNonQuery();
				string err = cmd.GetLastError();

				//update cache
				base.LastAccess = DateTime.Now;

				if (err != "not an error")
					return false;


				//little else to do
				OnTableRemoved(table);
				return true;
			}
		}

		/// <summary>
		/// Gets the number of Tables attached to the database.
		/// </summary>
		public override int Count
		{
			get
			{
				lock (this)
				{
					using SqliteCommand cmd = new SqliteCommand
					{
						Connection = this.Connection as SqliteConnection,
						CommandType = CommandType.Text,
						CommandText = "SELECT count(*) FROM Sqlite_master WHERE type='table'",
					};

					var reader = cmd.ExecuteReader();
					// The count is read from the single row the query returns.
					reader.Read();
					int count = reader.GetInt32(0);
					reader.Close();

					Contract.Ensures(Contract.Result<int>() >= 0);
					return count;
				}
			}
		}

		/// <summary>
		/// Closes connection to database server.
		/// </summary>
		public bool Disconnect()
		{
			// The lock keeps the connection from being closed while another locked operation is
			// using it.
			lock (this)
			{
				var connection = (SqliteConnection)this.Connection;
				// After this close, IsConnected reports false, and later queries on this instance
				// will fail.
				connection.Close();
				connection.Dispose();
				return true;
			}
		}
	}
}
