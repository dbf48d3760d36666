/*
 * Runs the SQLite database classes against a fresh temporary folder in which each database is a
 * .db file. The tests cover the database list as a collection that creates and deletes files,
 * table creation under each CreationParameters mode, schemas read from tables made with raw SQL,
 * record editing, selections, field conversions and cache-size figures. ProductTable builds a shop
 * database with three products that several tests start from. Dispose disconnects, closes pooled
 * connections and deletes the folder, so no files are left behind.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using TorreRel.Databases;
using TorreRel.Databases.SQLite;
using Xunit;

namespace TorreRel.Tests.Databases
{
    public class SQLiteTests : IDisposable
    {
        /// <summary>
        /// A GUID in the folder name keeps repeated or parallel runs apart.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "sqlite-tests-" + Guid.NewGuid().ToString("N"));
        private readonly SQLiteDatabaseManager server = new SQLiteDatabaseManager();

        public SQLiteTests()
        {
            Directory.CreateDirectory(folder);
            // Connect takes the folder that holds the database files.
            Assert.True(server.Connect(folder));
        }

        public void Dispose()
        {
            server.Disconnect();
            // Pooled connections can keep files open after Disconnect; clearing the pools closes
            // them so the recursive delete can remove the files.
            SqliteConnection.ClearAllPools();
            Directory.Delete(folder, true);
        }

        private static SQLiteDatabaseColumn Column(string name, string type, ColumnFlags flags = ColumnFlags.None)
        {
            return new SQLiteDatabaseColumn(name, type, flags);
        }

        private DatabaseTableBase ProductTable()
        {
            // The return value is ignored because the database is new in each test's own folder.
            server.Databases.Add("shop");
            DatabaseBase database = server["shop"];
            // price is REAL, so the integer 3 given for pear reads back as 3.0.
            database.CreateTable("products", CreationParameters.Skip, Column("id", "integer", ColumnFlags.PrimaryKey), Column("name", "TEXT", ColumnFlags.NotNull), Column("price", "REAL"));
            DatabaseTableBase table = database["products"];
            foreach(object[] row in new[] { new object[] { 1, "apple", 1.5 }, new object[] { 2, "pear", 3 }, new object[] { 3, "plum", 4.5 } })
                Assert.True(table.AddRecord(new SQLiteDatabaseRecord(table.Columns.Select((c, i) => (DatabaseFieldBase)new SQLiteDatabaseField(c, row[i])).ToArray())));
            return table;
        }

        [Fact]
        public void ServerListsCreatesAndDeletesDatabaseFiles()
        {
            // Only .db files are listed, even an empty one, and without the extension; the text
            // file is ignored.
            File.WriteAllBytes(Path.Combine(folder, "existing.db"), new byte[0]);
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a database");
            Assert.Equal(new[] { "existing" }, server.Databases.Select(d => d.Name));

            DatabaseList list = server.Databases;
            Assert.True(list.Add("Sales"));
            // A clash is found without regard to case, and the renamed files keep the existing
            // spelling, Sales_0 and Sales_1; Insert renames the same way, and Skip on a taken name
            // still returns true.
            Assert.True(list.Add("sales", CreationParameters.Rename));
            Assert.True(list.Insert(0, "sales", CreationParameters.Rename));
            Assert.True(list.Add("sales", CreationParameters.Skip));
            Assert.True(File.Exists(Path.Combine(folder, "Sales_0.db")) && File.Exists(Path.Combine(folder, "Sales_1.db")));
            Assert.Same(list["SALES"], list["Sales"]);
            // Lookups ignore case, but Name keeps the spelling the database was made with.
            Assert.Equal("Sales", server["sALES"].Name);

            server["Sales"].CreateTable("t", CreationParameters.Skip, Column("id", "INTEGER"));
            // Replace deletes the database with its table and makes it again empty.
            Assert.True(server.Databases.Add("Sales", CreationParameters.Replace));
            Assert.Equal(0, server["Sales"].Count);

            // A name that climbs out of the folder, an empty name and a name with a space are
            // ArgumentExceptions, on Add and on the indexer alike.
            Assert.Throws<ArgumentException>(() => list.Add("../escape"));
            Assert.Throws<ArgumentException>(() => list.Add(""));
            Assert.Throws<ArgumentException>(() => list["a b"]);
            // Setting an entry by index or adding an existing database object is an
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => list[0] = list[1]);
            Assert.Throws<InvalidOperationException>(() => list.Add(list[0]));

            list = server.Databases;
            int count = list.Count;
            // Remove, RemoveAt and Clear delete the files too, as the file counts show.
            Assert.True(list.Remove(list["existing"]));
            list.RemoveAt(0);
            Assert.Equal(count - 2, list.Count);
            Assert.Equal(count - 2, Directory.GetFiles(folder, "*.db").Length);
            list.Clear();
            Assert.Empty(Directory.GetFiles(folder, "*.db"));
            Assert.Empty(server.Databases);
            // Connecting to a folder that does not exist returns false.
            Assert.False(new SQLiteDatabaseManager().Connect(Path.Combine(folder, "missing")));
        }

        [Fact]
        public void DatabaseCreatesFindsCountsAndRemovesTables()
        {
            server.Databases.Add("db");
            DatabaseBase database = server["db"];
            // Creating a table moves LastAccess forward.
            DateTime before = database.LastAccess;
            Assert.True(database.CreateTable("items", CreationParameters.Skip, Column("id", "INTEGER")));
            Assert.True(database.LastAccess > before);
            // Skip keeps the existing table and its id column even when other columns are asked
            // for; Replace drops it and builds it with the new ones.
            Assert.True(database.CreateTable("items", CreationParameters.Skip, Column("other", "TEXT")));
            Assert.Equal("id", database["items"].Columns.Single().Name);
            Assert.True(database.CreateTable("items", CreationParameters.Replace, Column("other", "TEXT")));
            Assert.Equal("other", database["ITEMS"].Columns.Single().Name);
            // Each Rename on a taken name adds the next suffix, giving items_0 and then items_1.
            Assert.True(database.CreateTable("items", CreationParameters.Rename, Column("id", "INTEGER")));
            Assert.True(database.CreateTable("items", CreationParameters.Rename, Column("id", "INTEGER")));
            Assert.Equal(new[] { "items", "items_0", "items_1" }, database.Tables.Select(t => t.Name).OrderBy(n => n));
            Assert.Equal(3, database.Count);
            Assert.Null(database["missing"]);
            // A table name with a space is an ArgumentException.
            Assert.Throws<ArgumentException>(() => database.CreateTable("bad name", CreationParameters.Skip, Column("id", "INTEGER")));

            Assert.True(database.RemoveTable(database["items_0"]));
            Assert.Equal(2, database.Count);
            Assert.Null(database["items_0"]);
        }

        [Fact]
        public void SchemaIsReadBackWithFlags()
        {
            server.Databases.Add("db");
            SQLiteDatabase database = (SQLiteDatabase)server["db"];
            // The table is made with raw SQL on the database's own connection, so the schema is
            // read from SQLite rather than from columns the classes defined.
            using(SqliteCommand command = new SqliteCommand("CREATE TABLE t(key INTEGER PRIMARY KEY AUTOINCREMENT, label varchar(20) NOT NULL, amount DECIMAL(10,2) DEFAULT 0, UNIQUE(label))", (SqliteConnection)database.Connection))
                command.ExecuteNonQuery();
            DatabaseTableBase table = database["t"];
            Assert.Equal(new[] { "key", "label", "amount" }, table.Columns.Select(c => c.Name));
            // Type names come back in upper case with their size arguments kept.
            Assert.Equal(new[] { "INTEGER", "VARCHAR(20)", "DECIMAL(10,2)" }, table.Columns.Select(c => c.Type));
            // The table-level UNIQUE does not show as a flag: label carries only NotNull, and
            // amount, despite its DEFAULT, has none.
            Assert.Equal(ColumnFlags.PrimaryKey | ColumnFlags.AutoIncrement, table.Columns["key"].Flags);
            Assert.Equal(ColumnFlags.NotNull, table.Columns["LABEL"].Flags);
            Assert.Equal(ColumnFlags.None, table.Columns["amount"].Flags);
            // Index is the column's zero-based position in the table.
            Assert.Equal(2, table.Columns["amount"].Index);
            Assert.Same(table.Columns["key"], table.PrimaryKey);
        }

        [Fact]
        public void RecordsAreReadAddedChangedReadAgainAndRemoved()
        {
            DatabaseTableBase table = ProductTable();
            // ToString on a text field gives its text.
            Assert.Equal(new[] { "apple", "pear", "plum" }, table.Records.Select(r => r["name"].ToString()));
            DatabaseRecordBase pear = table["2"];
            Assert.Equal("pear", pear["name"].Value);
            // Integer values come back as long, so the key compares with 2L.
            Assert.Equal(2L, pear.PrimaryKey.Value);
            Assert.Null(table["9"]);

            // Setting Value writes through to the table; a later lookup sees the new name.
            pear["name"].Value = "Nashi pear";
            Assert.Equal("Nashi pear", table["2"]["name"].Value);
            // The primary key refuses changes and keeps its value.
            Assert.Throws<InvalidOperationException>(() => pear["id"].Value = 7L);
            Assert.Equal(2L, pear["id"].Value);

            // copy is a separate record object; it keeps 3.0 for price until Update reloads it
            // from the table.
            DatabaseRecordBase copy = table["2"];
            pear["price"].Value = 8.25;
            Assert.Equal(3.0, copy["price"].Value);
            Assert.True(copy.Update());
            Assert.Equal(8.25, copy["price"].Value);
            // UpdateField writes one field, and the change shows through a fresh lookup.
            Assert.True(copy.UpdateField(copy["price"], 6.5));
            Assert.Equal(6.5, table["2"]["price"].Value);

            // UpdateRecord writes the given fields onto the existing record, and copy sees the new
            // name.
            Assert.True(table.UpdateRecord(copy, new SQLiteDatabaseRecord(new SQLiteDatabaseField(table.Columns["name"], "nashi"), new SQLiteDatabaseField(table.Columns["price"], 2))));
            Assert.Equal("nashi", copy["name"].Value);

            Assert.True(table["1"].Remove());
            // The removed record's key no longer finds anything.
            Assert.Null(table["1"]);
            Assert.Equal(2, table.Records.Count);

            // Only id and name are given, so price reads back as DBNull; the apostrophes in the
            // name must survive the round trip.
            Assert.True(table.AddRecord(new SQLiteDatabaseRecord(new SQLiteDatabaseField(table.Columns["id"], 4), new SQLiteDatabaseField(table.Columns["name"], "O'Neill's"))));
            Assert.Equal("O'Neill's", table["4"]["name"].Value);
            Assert.IsType<DBNull>(table["4"]["price"].Value);
        }

        /// <summary>
        /// With prices 1.5, 3 and 4.5, Greater and Less are expected to keep the row priced exactly
        /// 3 as well as those beyond it, while Not drops only that row.
        /// </summary>
        [Theory]
        [InlineData(Selector.Compare.Equal, 3, "pear")]
        [InlineData(Selector.Compare.Greater, 3, "pear,plum")]
        [InlineData(Selector.Compare.Less, 3, "apple,pear")]
        [InlineData(Selector.Compare.Not, 3, "apple,plum")]
        public void RecordsAreSelectedByComparison(Selector.Compare comparison, object price, string names)
        {
            DatabaseTableBase table = ProductTable();
            // Names are joined in the order the rows come back, so the expected text also fixes
            // the row order.
            Assert.Equal(names, string.Join(",", table.Select(new Selector("price", price, comparison)).Select(r => r["name"].Value)));
        }

        [Fact]
        public void RecordsAreSelectedByLikeAndSeveralSelectors()
        {
            DatabaseTableBase table = ProductTable();
            Assert.Equal(new[] { "pear", "plum" }, table.Select(new Selector("name", "p%", Selector.Compare.Like)).Select(r => (string)r["name"].Value));
            // A Selector can name its column by object as well as by text; several selectors must
            // all match, which leaves plum.
            Assert.Equal("plum", table.Select(new Selector(table.Columns["name"], "p%", Selector.Compare.Like), new Selector("price", 4, Selector.Compare.Greater)).Single()["name"].Value);
            // SQLite has no REGEXP function unless one is supplied, so the provider's
            // SqliteException reaches the caller.
            Assert.Throws<SqliteException>(() => table.Select(new Selector("name", "^p", Selector.Compare.RegExp)));
        }

        [Fact]
        public void FieldsConvert()
        {
            DatabaseRecordBase apple = ProductTable()["1"];
            DatabaseFieldBase name = apple["name"], price = apple["price"];
            Assert.Equal("apple", name.ConvertTo<string>());
            // ConvertTo only hands back the stored type, and asking for another is an
            // InvalidCastException; CanConvertTo gives the same answer without throwing.
            Assert.Throws<InvalidCastException>(() => name.ConvertTo<long>());
            Assert.True(price.CanConvertTo<double>());
            Assert.False(price.CanConvertTo<string>());
            Assert.Equal(1.5, price.ConvertTo<double>());
            Assert.Equal("1.5", price.ToString());
            // ForceConvertTo changes the type, so 1.5 becomes 2 as an int and "1.5" as text; text
            // that is not a number is a FormatException.
            Assert.Equal(2, price.ForceConvertTo<int>());
            Assert.Equal("1.5", price.ForceConvertTo<string>());
            Assert.Equal(1L, apple["id"].ForceConvertTo<long>());
            Assert.Throws<FormatException>(() => name.ForceConvertTo<int>());
            // A field built directly from a double holds its value as the text "2.5", unlike price
            // read from the table, which holds a double.
            Assert.Equal("2.5", new SQLiteDatabaseField(price.Column, 2.5).Value);
        }

        [Fact]
        public void CacheFiguresCountTextAndNumbers()
        {
            DatabaseTableBase table = ProductTable();
            DatabaseRecordBase apple = table["1"];
            int pointer = IntPtr.Size;
            // With 8-byte pointers the name field counts 3 * 8 + 10 + 4 = 38 and the price field 3
            // * 8 + 8 + 4 = 36.
            Assert.Equal(3 * pointer + 10 + 4, apple["name"].CacheSize);
            Assert.Equal(3 * pointer + 8 + 4, apple["price"].CacheSize);
            // A record adds a long and two pointers to the sum of its fields, and a database adds
            // 4 and a pointer to its one table.
            Assert.Equal(sizeof(long) + 2 * pointer + apple.Fields.Sum(f => f.CacheSize), apple.CacheSize);
            DatabaseBase database = server["shop"];
            Assert.Equal(4 + pointer + table.CacheSize, database.CacheSize);
            // UsedCache is the sum over all databases and is above zero once a table is loaded.
            Assert.Equal(server.Databases.Sum(d => d.CacheSize), server.UsedCache);
            Assert.True(server.UsedCache > 0);
        }
    }
}
