using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Contracts;

namespace TorreRel.Databases
{
    /// <summary>
    /// Represents a list of databases within the same connection
    /// </summary>
    public sealed class DatabaseList : IList<DatabaseBase>
    {
        /// <summary>
        /// The backing list that will actually hold the databases
        /// </summary>
        List<DatabaseBase> baseList;

        /// <summary>
        /// A reference to the manager that handles this list
        /// </summary>
        DatabaseManagerBase dbMan;

        /// <summary>
        /// Creates a new DatabaseList based on the databases that currently
        /// exist within the connection referenced by the given manager
        /// </summary>
        /// <param name="manager">The manager responsible for the underlying
        /// connection to the database</param>
        public DatabaseList(DatabaseManagerBase manager)
        {
            // The first constructor starts empty; it does not read the databases that already
            // exist on the connection.
            baseList = new List<DatabaseBase>();
            dbMan = manager;
        }

        /// <summary>
        /// Creates a new DatabaseList based on a pre-existing list of databases
        /// </summary>
        /// <param name="manager">The manager responsible for the underlying
        /// connection to the database</param>
        /// <param name="list">The list from which this DatabaseList will
        /// be created</param>
        public DatabaseList(DatabaseManagerBase manager, IList<DatabaseBase> list)
        {
            // A List<DatabaseBase> argument is used as is, so changes made through either
            // reference show in both; any other IList is copied, and null leaves the backing list
            // null.
            baseList = list as List<DatabaseBase> ?? (list == null ? null : new List<DatabaseBase>(list));
            dbMan = manager;
        }

        /// <summary>
        /// Creates a new instance of DatabaseList using a pre-existing list
        /// as its source
        /// </summary>
        /// <param name="manager">The manager that will manage the underlying connection</param>
        /// <param name="list">The list that will serve initially as the source for this list</param>
        /// <returns>A new instance of DatabaseList</returns>
        public static DatabaseList FromList(DatabaseManagerBase manager, IList<DatabaseBase> list)
        {
            return new DatabaseList(manager, list);
        }

        /// <summary>
        /// Determines the index of a specific item in the list
        /// </summary>
        /// <param name="item">The item to determine the index of</param>
        /// <returns>The index of item if it is in the list; 
        /// otherwise, -1</returns>
        public int IndexOf(DatabaseBase item)
        {
            Contract.Ensures(Contract.Result<int>() >= -1);
            Contract.Ensures(Contract.Result<int>() < Count);
            return baseList.IndexOf(item);
        }

        /// <summary>
        /// Inserts an item into the list at a given index
        /// </summary>
        /// <param name="index">The index at which the item should be inserted</param>
        /// <param name="dbName">The name of the database to insert</param>
        /// <param name="creationMode">Indicates the way that the database should be created</param>
        /// <returns>True if the database was created successfully; otherwise false</returns>
        public bool Insert(int index, string dbName, CreationParameters creationMode = CreationParameters.Skip)
        {
            Contract.Requires<ArgumentException>(!String.IsNullOrEmpty(dbName));
            Contract.Requires<ArgumentException>(InputValidator.IsSafeInput(dbName));
            // The physical database is created before the list changes, so a failed creation
            // leaves the list untouched. The entry is then fetched back from the manager by name
            // rather than built here.
            bool done = dbMan.CreateDatabase(dbName, creationMode);
            if (done)
            {
                // Index is not checked before creation, so an out-of-range index throws from
                // List.Insert after the database already exists.
                baseList.Insert(index, dbMan[dbName]);
            }
            return done;
        }

        /// <summary>
        /// Removes the database from the list, and destroys it through
        /// the manager
        /// </summary>
        /// <param name="index">The index at which the database should be removed</param>
        public void RemoveAt(int index)
        {
            Contract.Requires(index >= 0);
            Contract.Requires(index < this.Count);
            Contract.Ensures(this.Count == Contract.OldValue(this.Count) - 1);
            // Reading the entry first lets a null slot fail before the manager is asked to drop
            // anything.
            var db = baseList[index];
            if (db == null)
            {
                throw new IndexOutOfRangeException("The index you specified does not exist within the list of databases");
            }
            // The database is dropped before the entry is removed; if RemoveDatabase throws, the
            // entry stays in the list.
            dbMan.RemoveDatabase(db);
            baseList.RemoveAt(index);
        }

        /// <summary>
        /// Gets or sets a database at a specified index
        /// </summary>
        /// <param name="index">The index at which the database should be
        /// retrieved or changed</param>
        /// <returns>The database in memory</returns>
        public DatabaseBase this[int index]
        {
            get
            {
                Contract.Requires(index >= 0);
                Contract.Requires(index < this.Count);
                return baseList[index];
            }
            set
            {
                Contract.Requires(index >= 0);
                Contract.Requires(index < this.Count);
                // Replacing an entry is always refused, because a swap would leave the list out of
                // step with the databases on the connection.
                throw new InvalidOperationException("You may not attempt to replace a database in memory");
            }
        }

        /// <summary>
        /// Returns the first database instance in memory with the specified name
        /// </summary>
        /// <param name="dbName">The name of the database in memory</param>
        /// <returns>A reference to that database, if it exists; otherwise, null</returns>
        public DatabaseBase this[string dbName]
        {
            get
            {
                Contract.Requires<ArgumentException>(!String.IsNullOrEmpty(dbName));
                Contract.Requires<ArgumentException>(InputValidator.IsSafeInput(dbName));
                foreach (var db in baseList)
                {
                    // Names match case-insensitively, so "Sales" and "SALES" find the same entry;
                    // the first match wins when duplicates exist.
                    if (db.Name.Equals(dbName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return db;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Creates a new database and adds it to the current list
        /// </summary>
        /// <param name="dbName">The name of the new database</param>
        /// <param name="creationMode">Indicates the way that the database should be created</param>
        /// <returns>True if the database was created successfully; otherwise false</returns>
        public bool Add(string dbName, CreationParameters creationMode = CreationParameters.Skip)
        {
            Contract.Requires<ArgumentException>(!String.IsNullOrEmpty(dbName));
            Contract.Requires<ArgumentException>(InputValidator.IsSafeInput(dbName));
            bool done = dbMan.CreateDatabase(dbName, creationMode);
            if (done)
            {
                // As with Insert, the entry is added only after the manager reports the database
                // was created.
                baseList.Add(dbMan[dbName]);
            }
            return done;
        }
        
        /// <summary>
        /// Removes all databases from the list, and destroys corresponding
        /// physical databases as well. This method cannot be undone
        /// </summary>
        public void Clear()
        {
            Contract.Ensures(this.Count == 0);
            // Always works on the first entry until the list is empty. Null entries are discarded
            // without calling the manager.
            while (baseList.Count > 0)
            {
                var db = baseList[0];
                if (db == null)
                {
                    baseList.RemoveAt(0);
                    continue;
                }
                else
                {
                    // A failed drop stops the loop with an exception; databases already dropped
                    // stay gone and the remaining entries stay in the list.
                    if (!dbMan.RemoveDatabase(db))
                    {
                        throw new Exception("An unknown error occured when attempting to clear the databases");
                    }
                    else
                    {
                        // Remove drops the first equal entry, which is the one at index 0 just
                        // handled.
                        baseList.Remove(db);
                    }
                }
            }
        }

        /// <summary>
        /// Checks for the existence of a database within the list
        /// </summary>
        /// <param name="item">The database to search for</param>
        /// <returns>True if the database exists within the list; otherwise, false</returns>
        public bool Contains(DatabaseBase item)
        {
            Contract.Requires<ArgumentNullException>(item != null);
            Contract.Ensures(!Contract.Result<bool>() || this.Count > 0);
            return baseList.Contains(item);
        }

        /// <summary>
        /// Copies this entire list to a given array starting at the given index
        /// </summary>
        /// <param name="array">The array to which this list will be copied</param>
        /// <param name="arrayIndex">The starting index for the array index</param>
        public void CopyTo(DatabaseBase[] array, int arrayIndex)
        {
            Contract.Requires<ArgumentNullException>(array != null, "Array should not be null");
            Contract.Requires<ArgumentException>(arrayIndex >= 0);
            Contract.Requires<ArgumentException>(arrayIndex < array.Length);
            Contract.Requires(array != null);
            Contract.Requires(arrayIndex >= 0);
            // Needs room for every entry from arrayIndex on, e.g. 3 entries at arrayIndex 2 need
            // an array of length 5 or more.
            Contract.Requires(arrayIndex + this.Count <= array.Length);
            baseList.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Returns the number of databases in the list
        /// </summary>
        public int Count
        {
            get
            {
                Contract.Ensures(Contract.Result<int>() >= 0);
                return baseList.Count;
            }
        }

        /// <summary>
        /// Determines if this list is read only or not
        /// </summary>
        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Attempts to remove a database, along with its physical representation,
        /// from the list
        /// </summary>
        public bool Remove(DatabaseBase item)
        {
            Contract.Requires<ArgumentNullException>(item != null, "item");
            // Membership is checked first so the manager is never asked to drop a database this
            // list does not hold.
            if (!baseList.Contains(item)) return false;
            bool result = dbMan.RemoveDatabase(item);
            if (result)
            {
                // The entry is removed only when the drop succeeds, keeping the list in step with
                // the connection.
                baseList.Remove(item);
            }
            
            return result;
        }

        /// <summary>
        /// Returns a well-typed enumerator of the databases within this list
        /// </summary>
        public IEnumerator<DatabaseBase> GetEnumerator()
        {
            Contract.Ensures(Contract.Result<IEnumerator<DatabaseBase>>() != null);
            return baseList.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            Contract.Ensures(Contract.Result<IEnumerator>() != null);
            return ((IEnumerable)baseList).GetEnumerator();
        }

        /// <summary>
        /// This method cannot be used
        /// </summary>
        /// <param name="index">This parameter cannot be used</param>
        /// <param name="item">This parameter cannot be used</param>
        public void Insert(int index, DatabaseBase item)
        {
            Contract.Requires(index >= 0);
            Contract.Requires(index <= this.Count);
            // Always throws; databases are added by name so the manager can create them.
            throw new InvalidOperationException("This method may not be used to add a database. Please use the overload of Add instead");
        }

        /// <summary>
        /// This method cannot be used
        /// </summary>
        /// <param name="item">This parameter cannot be used</param>
        public void Add(DatabaseBase item)
        {
            // Always throws; use Add(string, CreationParameters) so the database is created first.
            throw new InvalidOperationException("This method may not be used to add a database. Please use the overload instead");
        }
    }
}
