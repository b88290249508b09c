// Stand-in for the Microsoft Access database engine that the code reaches through the provider
// name "System.Data.OleDb". No Access engine runs here, so this factory hands on to SQLite
// (Mono.Data.Sqlite): transaction, reader and data adapter are SQLite's own. Its connection
// hands every call on to SQLite's but names this factory as its provider, as an Access
// connection names its own; its command only translates the Access SQL that the project sends
// and SQLite refuses. The connection string is SQLite's ("Data Source=FILE"). Register it in
// the config of what runs the code under the invariant name System.Data.OleDb, after removing
// Mono's own entry, and call AccessFactory.Register() before the first connection.
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace AccessStandIn
{
    public sealed class AccessFactory : DbProviderFactory
    {
        public static readonly AccessFactory Instance = new AccessFactory();
        static readonly DbProviderFactory Sqlite = DbProviderFactories.GetFactory("Mono.Data.Sqlite");

        // Mono lists its own System.Data.OleDb provider before those of the config and drops a config
        // entry of the same name, so the config's entry is put in place of Mono's here.
        public static void Register()
        {
            DataTable config = ((DataSet)ConfigurationManager.GetSection("system.data")).Tables["DbProviderFactories"];
            DbProviderFactories.GetFactoryClasses();
            DataTable table = (DataTable)typeof(DbProviderFactories).GetField("_providerTable", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            table.Rows.Remove(table.Rows.Find("System.Data.OleDb"));
            table.Rows.Add(config.Select("InvariantName = 'System.Data.OleDb'")[0].ItemArray);
        }

        public override DbConnection CreateConnection() { return new AccessConnection(Sqlite.CreateConnection()); }
        public override DbCommand CreateCommand() { return new AccessCommand(Sqlite.CreateCommand()); }
        public override DbDataAdapter CreateDataAdapter() { return Sqlite.CreateDataAdapter(); }
    }

    // A SQLite connection whose provider is the stand-in.
    public sealed class AccessConnection : DbConnection
    {
        internal readonly DbConnection Inner;

        public AccessConnection(DbConnection sqliteConnection) { Inner = sqliteConnection; }

        protected override DbProviderFactory DbProviderFactory { get { return AccessFactory.Instance; } }
        public override string ConnectionString { get { return Inner.ConnectionString; } set { Inner.ConnectionString = value; } }
        public override string Database { get { return Inner.Database; } }
        public override string DataSource { get { return Inner.DataSource; } }
        public override string ServerVersion { get { return Inner.ServerVersion; } }
        public override ConnectionState State { get { return Inner.State; } }

        public override void ChangeDatabase(string databaseName) { Inner.ChangeDatabase(databaseName); }
        public override void Open() { Inner.Open(); }
        public override void Close() { Inner.Close(); }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { return Inner.BeginTransaction(isolationLevel); }
        protected override DbCommand CreateDbCommand() { return new AccessCommand(Inner.CreateCommand()) { Connection = this }; }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    // A SQLite command whose text is turned from Access's dialect into SQLite's.
    public sealed class AccessCommand : DbCommand
    {
        static readonly Regex DeleteStar = new Regex(@"^\s*Delete\s+\*\s+From\b", RegexOptions.IgnoreCase);
        static readonly Regex Identity = new Regex(@"@@IDENTITY\b", RegexOptions.IgnoreCase);
        static readonly Regex DateLiteral = new Regex(@"#([^#']+)#");
        readonly DbCommand inner;
        DbConnection connection;

        public AccessCommand(DbCommand sqliteCommand) { inner = sqliteCommand; }

        static string Translate(string sql)
        {
            if (sql == null) return null;
            sql = DeleteStar.Replace(sql, "Delete From");
            sql = Identity.Replace(sql, "last_insert_rowid()");
            return DateLiteral.Replace(sql, m =>
            {
                DateTime t;
                if (!DateTime.TryParse(m.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) return m.Value; // month first, as Access reads it
                return "'" + t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
            });
        }

        public override string CommandText { get { return inner.CommandText; } set { inner.CommandText = Translate(value); } }
        public override int CommandTimeout { get { return inner.CommandTimeout; } set { inner.CommandTimeout = value; } }
        public override CommandType CommandType { get { return inner.CommandType; } set { inner.CommandType = value; } }
        public override UpdateRowSource UpdatedRowSource { get { return inner.UpdatedRowSource; } set { inner.UpdatedRowSource = value; } }
        public override bool DesignTimeVisible { get { return inner.DesignTimeVisible; } set { inner.DesignTimeVisible = value; } }
        protected override DbConnection DbConnection
        {
            get { return connection; }
            set { connection = value; inner.Connection = value == null ? null : ((AccessConnection)value).Inner; }
        }
        protected override DbTransaction DbTransaction { get { return inner.Transaction; } set { inner.Transaction = value; } }
        protected override DbParameterCollection DbParameterCollection { get { return inner.Parameters; } }

        public override void Cancel() { inner.Cancel(); }
        public override void Prepare() { inner.Prepare(); }
        protected override DbParameter CreateDbParameter() { return inner.CreateParameter(); }
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return inner.ExecuteReader(behavior); }
        public override int ExecuteNonQuery() { return inner.ExecuteNonQuery(); }
        public override object ExecuteScalar() { return inner.ExecuteScalar(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
