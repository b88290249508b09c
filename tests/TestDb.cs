/*
 * Makes throwaway database files and runs one-off queries on them, each call opening and closing
 * its own connection under the provider name System.Data.OleDb.
 */
using System;
using System.IO;
using DORVORIA.Data.Common;

// A new database file in a temp folder, its schema and rows made from SQL through the stand-in.
static class TestDb
{
    static TestDb() { AccessStandIn.AccessFactory.Register(); }

    /// <summary>
    /// Parts and Categories start with two rows each, while Items starts empty.
    /// </summary>
    public const string Schema =
        "create table [Items] ([ID] integer primary key autoincrement, [Name] varchar(10) not null, [Qty] int, [Price] double, [Made] datetime, [Active] bit, [Size] single, [Cat] varchar(4));" +
        "create table [Parts] ([PartNo] varchar(10) not null primary key, [Descr] varchar(20) not null, [Qty] int);" +
        "insert into [Parts] values ('A1', 'Bolt', 5), ('B2', 'Nut', 7);" +
        "create table [Categories] ([Descr] varchar(20), [Code] varchar(4) primary key);" +
        "insert into [Categories] values ('Fasteners', 'F'), ('Tools', 'T');";

    public static string Create(string sql = Schema)
    {
        // A new GUID names each file, so every call gets a database of its own.
        string path = Path.Combine(Path.GetTempPath(), "dorvoria-" + Guid.NewGuid().ToString("N") + ".db");
        DataConnection conn = Connect(path);
        conn.Open();
        conn.NewCommand(sql).ExecuteNonQuery();
        conn.Close();
        return path;
    }

    public static DataConnection Connect(string path)
    {
        // The connection string carries only the file path, in SQLite's form.
        return new DataConnection("Data Source=" + path, "System.Data.OleDb");
    }

    public static object Scalar(string path, string sql)
    {
        DataConnection conn = Connect(path);
        conn.Open();
        // The finally block closes the connection even when the query throws.
        try { return conn.NewCommand(sql).ExecuteScalar(); }
        finally { conn.Close(); }
    }
}
