/*
 * Exercises the MySQL manager, database, table, record and field classes through their shared base
 * types. Each test builds what it needs through Database() and ProductTable(), which create with
 * Skip, and checks results through fresh lookups on the manager and tables rather than on the
 * objects that made them. The constructor connects, so every test starts with a live connection.
 */
using System;
using System.Linq;
using TorreRel.Databases;
using TorreRel.Databases.MySQL;
using Xunit;

namespace TorreRel.Tests.Databases
{
    /// <summary>
    /// Runs against the MySQL or MariaDB server that TORREREL_MYSQL_SERVER names, in databases of
    /// its own that it drops when done.
    /// </summary>
    public class MySQLTests : IDisposable
    {
        private static readonly string host = Environment.GetEnvironmentVariable("TORREREL_MYSQL_SERVER");
        /// <summary>
        /// User and password fall back to "torrerel" when their variables are unset; only the
        /// server has no default.
        /// </summary>
        private static readonly string user = Environment.GetEnvironmentVariable("TORREREL_MYSQL_USER") ?? "torrerel";
        private static readonly string password = Environment.GetEnvironmentVariable("TORREREL_MYSQL_PASSWORD") ?? "torrerel";
        /// <summary>
        /// Eight hex digits of a new GUID keep names from colliding with other runs; Dispose
        /// matches on this prefix.
        /// </summary>
        private readonly string prefix = "torrerel_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly MySQLDatabaseManager server = new MySQLDatabaseManager();

        public MySQLTests()
        {
            Assert.False(string.IsNullOrEmpty(host), "Set TORREREL_MYSQL_SERVER to the MySQL server the tests use");
            Assert.True(server.Connect(host, user, password));
        }

        public void Dispose()
        {
            // ToList takes a snapshot, so removing databases does not change the sequence being
            // walked.
            foreach(DatabaseBase database in server.Databases.Where(d => d.Name.StartsWith(prefix)).ToList())
                server.RemoveDatabase(database);
            server.Disconnect();
        }

        private DatabaseBase Database()
        {
            // Skip makes a second call a no-op that still returns true, which
            // TablesAreCreatedWithColumnsAndRemoved relies on when it calls this and then
            // ProductTable.
            Assert.True(server.CreateDatabase(prefix, CreationParameters.Skip));
            return server[prefix];
        }

        private DatabaseTableBase ProductTable()
        {
            DatabaseBase database = Database();
            // id is an auto-increment primary key, name is NOT NULL and price defaults to 1.5; the
            // three rows give the prices 1.5, 3 and 4.5 that the selections depend on.
            Assert.True(database.CreateTable("products", CreationParameters.Skip, new MySQLDatabaseColumn("id", "INTEGER", ColumnFlags.PrimaryKey | ColumnFlags.AutoIncrement),
                new MySQLDatabaseColumn("name", "VARCHAR(40)", ColumnFlags.NotNull), new MySQLDatabaseColumn("price", "DOUBLE", ColumnFlags.None, "1.5")));
            DatabaseTableBase table = database["products"];
            foreach(object[] row in new[] { new object[] { 1, "apple", 1.5 }, new object[] { 2, "pear", 3 }, new object[] { 3, "plum", 4.5 } })
                Assert.True(table.AddRecord(new MySQLDatabaseRecord(table.Columns.Select((c, i) => (DatabaseFieldBase)new MySQLDatabaseField(c, row[i])).ToArray())));
            return table;
        }

        [Fact]
        public void ConnectsWithUserAndPassword()
        {
            Assert.True(server.Connected);
            Assert.True(server.Disconnect());
            Assert.False(server.Connected);
            MySQLDatabaseManager wrong = new MySQLDatabaseManager();
            // A wrong password makes Connect return false rather than throw, and leaves the
            // manager disconnected.
            Assert.False(wrong.Connect(host, user, password + "x"));
            Assert.False(wrong.Connected);
            // Reconnecting lets Dispose find and drop this test's databases.
            Assert.True(server.Connect(host, user, password));
        }

        [Fact]
        public void DatabasesAreListedCreatedFoundAndRemoved()
        {
            DatabaseList list = server.Databases;
            Assert.True(list.Add(prefix));
            // Rename on a taken name adds _0, then _1, with the upper-case name also counting as
            // taken, so names compare without regard to case.
            Assert.True(list.Add(prefix, CreationParameters.Rename));
            Assert.True(server.CreateDatabase(prefix.ToUpper(), CreationParameters.Rename));
            Assert.Equal(new[] { prefix, prefix + "_0", prefix + "_1" }, server.Databases.Select(d => d.Name).Where(n => n.StartsWith(prefix)).OrderBy(n => n));
            // Lookups in either case return the same object.
            Assert.Same(list[prefix], list[prefix.ToUpper()]);

            server[prefix].CreateTable("t", CreationParameters.Skip, new MySQLDatabaseColumn("id", "INTEGER", ColumnFlags.None));
            // Skip leaves the existing database and its table in place; Replace drops it and makes
            // it again empty.
            Assert.True(server.CreateDatabase(prefix, CreationParameters.Skip));
            Assert.Equal(1, server[prefix].Count);
            Assert.True(server.CreateDatabase(prefix, CreationParameters.Replace));
            Assert.Equal(0, server[prefix].Count);
            // A name containing a backtick is refused with an ArgumentException.
            Assert.Throws<ArgumentException>(() => server.CreateDatabase(prefix + "`; DROP", CreationParameters.Skip));

            // The list is fetched again so it reflects the databases made above.
            list = server.Databases;
            Assert.True(list.Remove(list[prefix + "_0"]));
            Assert.True(server.RemoveDatabase(server[prefix + "_1"]));
            Assert.Null(server[prefix + "_0"]);
            Assert.Null(server[prefix + "_1"]);
            Assert.NotNull(server[prefix]);
        }

        [Fact]
        public void TablesAreCreatedWithColumnsAndRemoved()
        {
            DatabaseBase database = Database();
            DatabaseTableBase products = ProductTable();
            // The server reports its own type names, so INTEGER reads back as INT(11), and the
            // primary key is also reported NOT NULL.
            Assert.Equal(new[] { "INT(11)", "VARCHAR(40)", "DOUBLE" }, products.Columns.Select(c => c.Type));
            Assert.Equal(ColumnFlags.PrimaryKey | ColumnFlags.NotNull | ColumnFlags.AutoIncrement, products.Columns["id"].Flags);
            Assert.Equal(ColumnFlags.NotNull, products.Columns["NAME"].Flags);
            Assert.Equal("1.5", products.Columns["price"].Default);
            Assert.Same(products.Columns["id"], products.PrimaryKey);

            Assert.True(database.CreateTable("products", CreationParameters.Rename, new MySQLDatabaseColumn("id", "INTEGER", ColumnFlags.None)));
            Assert.True(database.CreateTable("products", CreationParameters.Rename, new MySQLDatabaseColumn("id", "INTEGER", ColumnFlags.None)));
            // Skip keeps the first products table with its three rows even though the columns
            // asked for differ.
            Assert.True(database.CreateTable("products", CreationParameters.Skip, new MySQLDatabaseColumn("other", "INTEGER", ColumnFlags.None)));
            Assert.Equal(3, database["products"].Records.Count);
            Assert.Equal(new[] { "products", "products_0", "products_1" }, database.Tables.Select(t => t.Name).OrderBy(n => n));
            Assert.Equal(3, database.Count);
            Assert.True(database.CreateTable("products_0", CreationParameters.Replace, new MySQLDatabaseColumn("other", "TEXT", ColumnFlags.None)));
            Assert.Equal("other", database["products_0"].Columns.Single().Name);
            Assert.True(database.RemoveTable(database["products_1"]));
            Assert.Null(database["products_1"]);
            Assert.Equal(2, database.Count);
            Assert.True(database.IsConnected);
        }

        [Fact]
        public void RecordsAreReadChangedSelectedAndRemoved()
        {
            DatabaseTableBase table = ProductTable();
            Assert.Equal(new[] { "apple", "pear", "plum" }, table.Records.Select(r => (string)r["name"].Value));
            // Records are indexed by their primary key written as text; an unknown key gives null.
            DatabaseRecordBase pear = table["2"];
            Assert.Equal(3.0, pear["price"].Value);
            Assert.Null(table["9"]);

            DatabaseRecordBase copy = table["2"];
            // Setting Value writes through, so a fresh lookup sees it, while the primary key
            // refuses changes with an InvalidOperationException.
            pear["name"].Value = "nashi";
            Assert.Equal("nashi", table["2"]["name"].Value);
            Assert.Throws<InvalidOperationException>(() => pear["id"].Value = 5);
            // copy was fetched before the change and keeps the old value until Update reloads it.
            Assert.Equal("pear", copy["name"].Value);
            Assert.True(copy.Update());
            Assert.Equal("nashi", copy["name"].Value);
            // UpdateField stores the new value for that one field.
            Assert.True(copy.UpdateField(copy["price"], 3.25));
            Assert.Equal(3.25, table["2"]["price"].Value);

            // After the changes above the prices are 1.5, 3.25 and 4.5, so only nashi and plum
            // exceed 3.
            Assert.Equal(new[] { "nashi", "plum" }, table.Select(new Selector("price", 3, Selector.Compare.Greater)).Select(r => (string)r["name"].Value));
            Assert.Equal(new[] { "apple", "plum" }, table.Select(new Selector("name", "^(a|pl)", Selector.Compare.RegExp)).Select(r => (string)r["name"].Value));
            // With pear renamed, only plum starts with p.
            Assert.Equal("plum", table.Select(new Selector("name", "p%", Selector.Compare.Like)).Single()["name"].Value);
            // Several selectors must all match: below 3 and not nashi leaves apple.
            Assert.Equal("apple", table.Select(new Selector("price", 3, Selector.Compare.Less), new Selector("name", "nashi", Selector.Compare.Not)).Single()["name"].Value);

            Assert.True(table["1"].Remove());
            Assert.Equal(2, table.Records.Count);

            DatabaseBase database = server[prefix];
            Assert.True(database.CreateTable("sales", CreationParameters.Skip, new MySQLDatabaseColumn("sold", "DATETIME", ColumnFlags.None)));
            DatabaseTableBase sales = database["sales"];
            Assert.True(sales.AddRecord(new MySQLDatabaseRecord(new MySQLDatabaseField(sales.Columns["sold"], new DateTime(2026, 12, 13, 8, 30, 0)))));
            DatabaseRecordBase sale = sales.Records.Single();
            Assert.Equal(new DateTime(2026, 12, 13, 8, 30, 0), sale["sold"].Value);
            // A DATETIME field is counted as three pointers plus 8 and 4, the same figure a double
            // gets in the SQLite tests.
            Assert.Equal(3 * IntPtr.Size + 8 + 4, sale["sold"].CacheSize);
            // UsedCache equals the sum of every database's CacheSize.
            Assert.Equal(server.Databases.Sum(d => d.CacheSize), server.UsedCache);
        }
    }
}
