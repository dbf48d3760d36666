using System;
using TorreRel.Databases;
using TorreRel.Databases.SQLite;

namespace DatabaseExample
{
    /// <summary>
    /// Usage: DatabaseExample.exe folder
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if(args.Length != 1) {
                Console.WriteLine("Usage: DatabaseExample.exe <folder>");
                return 1;
            }
            DatabaseManagerBase server = new SQLiteDatabaseManager();
            if(!server.Connect(args[0])) {
                Console.WriteLine("Cannot connect to " + args[0]);
                return 1;
            }
            server.Databases.Add("shop", CreationParameters.Replace);
            DatabaseBase database = server["shop"];
            Console.WriteLine("Database: " + database.Name);

            database.CreateTable("products", CreationParameters.Replace,
                new SQLiteDatabaseColumn("id", "INTEGER", ColumnFlags.PrimaryKey | ColumnFlags.NotNull),
                new SQLiteDatabaseColumn("name", "TEXT", ColumnFlags.NotNull),
                new SQLiteDatabaseColumn("price", "REAL", ColumnFlags.None));
            DatabaseTableBase table = database["products"];
            foreach(DatabaseColumnBase column in table.Columns)
                Console.WriteLine("Column: " + column.Name + " " + column.Type + " " + column.Flags);

            string[] names = { "apple", "pear", "plum" };
            for(int i = 0; i < names.Length; i++)
                table.AddRecord(new SQLiteDatabaseRecord(
                    new SQLiteDatabaseField(table.Columns["id"], i + 1),
                    new SQLiteDatabaseField(table.Columns["name"], names[i]),
                    new SQLiteDatabaseField(table.Columns["price"], 1.5 * (i + 1))));
            Print("Records:", table.Records);

            DatabaseRecordBase pear = table["2"];
            pear["price"].Value = 9.99;
            Print("Changed pear:", table.Records);

            Print("Selected price >= 4:", table.Select(new Selector("price", 4, Selector.Compare.Greater)));
            Print("Selected name LIKE p%:", table.Select(new Selector("name", "p%", Selector.Compare.Like)));

            table["1"].Remove();
            Print("After removing 1:", table.Records);
            server.Disconnect();
            return 0;
        }

        static void Print(string title, System.Collections.Generic.IEnumerable<DatabaseRecordBase> records)
        {
            Console.WriteLine(title);
            foreach(DatabaseRecordBase record in records)
                Console.WriteLine("  " + record["id"] + " | " + record["name"] + " | " + record["price"]);
        }
    }
}
