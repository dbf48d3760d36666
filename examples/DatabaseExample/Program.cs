/*
 * Runs one database through create, insert, update, select and delete on either SQLite or MySQL,
 * picked by the number of arguments. Three lambdas build columns, fields and records from the
 * chosen engine's classes behind the shared base types, so the rest of Main is the same for both
 * engines. It creates database shop and table products, adds three rows, changes one price, runs
 * two selections, removes a row and prints the table after each step.
 */
using System;
using TorreRel.Databases;
using TorreRel.Databases.MySQL;
using TorreRel.Databases.SQLite;

namespace DatabaseExample
{
    /// <summary>
    /// Usage: DatabaseExample.exe folder (SQLite) or DatabaseExample.exe server user password (MySQL)
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if(args.Length != 1 && args.Length != 3) {
                Console.WriteLine("Usage: DatabaseExample.exe <folder>  or  DatabaseExample.exe <MySQL server> <user> <password>");
                return 1;
            }
            // One argument means a SQLite folder and three mean a MySQL server, user and password;
            // the check above has already refused any other count.
            bool sqlite = args.Length == 1;
            Func<string, string, ColumnFlags, DatabaseColumnBase> Column = (name, type, flags) =>
                sqlite ? (DatabaseColumnBase)new SQLiteDatabaseColumn(name, type, flags) : new MySQLDatabaseColumn(name, type, flags);
            Func<DatabaseColumnBase, object, DatabaseFieldBase> Field = (column, value) =>
                sqlite ? (DatabaseFieldBase)new SQLiteDatabaseField(column, value) : new MySQLDatabaseField(column, value);
            Func<DatabaseFieldBase[], DatabaseRecordBase> Record = fields =>
                sqlite ? (DatabaseRecordBase)new SQLiteDatabaseRecord(fields) : new MySQLDatabaseRecord(fields);

            DatabaseManagerBase server = sqlite ? (DatabaseManagerBase)new SQLiteDatabaseManager() : new MySQLDatabaseManager();
            // SQLite connects with the folder alone and MySQL with server, user and password; a
            // false result ends the program with exit code 1.
            if(sqlite ? !server.Connect(args[0]) : !server.Connect(args[0], args[1], args[2])) {
                Console.WriteLine("Cannot connect to " + args[0]);
                return 1;
            }
            server.Databases.Add("shop", CreationParameters.Replace);
            DatabaseBase database = server["shop"];
            Console.WriteLine("Database: " + database.Name);

            database.CreateTable("products", CreationParameters.Replace,
                Column("id", "INTEGER", ColumnFlags.PrimaryKey | ColumnFlags.NotNull),
                Column("name", "VARCHAR(50)", ColumnFlags.NotNull),
                Column("price", "DOUBLE", ColumnFlags.None));
            DatabaseTableBase table = database["products"];
            foreach(DatabaseColumnBase column in table.Columns)
                Console.WriteLine("Column: " + column.Name + " " + column.Type + " " + column.Flags);

            string[] names = { "apple", "pear", "plum" };
            // Rows get ids 1 to 3 and prices of 1.5 times the id: apple 1.5, pear 3.0, plum 4.5.
            for(int i = 0; i < names.Length; i++)
                table.AddRecord(Record(new[] {
                    Field(table.Columns["id"], i + 1),
                    Field(table.Columns["name"], names[i]),
                    Field(table.Columns["price"], 1.5 * (i + 1)) }));
            Print("Records:", table.Records);

            DatabaseRecordBase pear = table["2"];
            pear["price"].Value = 9.99;
            Print("Changed pear:", table.Records);

            // With pear changed to 9.99 and plum at 4.5, a price greater than 4 picks those two,
            // and apple at 1.5 is left out.
            Print("Selected price >= 4:", table.Select(new Selector("price", 4, Selector.Compare.Greater)));
            // The pattern p% matches names that start with p, which are pear and plum here.
            Print("Selected name LIKE p%:", table.Select(new Selector("name", "p%", Selector.Compare.Like)));

            table["1"].Remove();
            Print("After removing 1:", table.Records);
            server.Disconnect();
            return 0;
        }

        /// <summary>
        /// Prints one line per record as id | name | price, using each field's string form.
        /// </summary>
        static void Print(string title, System.Collections.Generic.IEnumerable<DatabaseRecordBase> records)
        {
            Console.WriteLine(title);
            foreach(DatabaseRecordBase record in records)
                Console.WriteLine("  " + record["id"] + " | " + record["name"] + " | " + record["price"]);
        }
    }
}
