/*
 * Wraps one ADO.NET connection chosen by provider name, builds provider-neutral commands and data
 * adapters bound to it, and collects error and warning text instead of throwing. The connection
 * comes from one of two places. Either a connection string is paired with a factory looked up by
 * invariant provider name, or an existing DbConnection is adopted and the factory is derived from
 * it. Open records failures in the error log rather than raising them, so callers test IsError or
 * Error afterwards. Close honours the KeepOpen flag unless forced, and Dispose always forces it.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.OleDb;

namespace DORVORIA.Data.Common
{
    /// <summary>
    /// Provide common services for data class
    /// </summary>
    /// <remarks>
    /// The database connection must be specified with a connection string and a provider name;
    /// the provider name is a string constant for the database source: "System.Data.OleDb" or "System.Data.SqlClient".
    /// </remarks>
    public class DataConnection : IDisposable
    {
        /// <summary>
        /// The type of data adapter in use
        /// </summary>
        private string m_ProviderName;
        /// <summary>
        /// Factory for the chosen provider; every command and adapter handed out is created through
        /// it, so they match the connection type.
        /// </summary>
        private DbProviderFactory ProviderFactory;
        private DbConnection conn;
        private bool LocalConnection;
        private bool _keepOpen;

        public DataConnection(string ConnectionString,string ProviderName)
        {
            try
            {
                // Marks the connection as created by this object rather than supplied by the
                // caller.
                LocalConnection = true;
                m_ProviderName = ProviderName;
                // GetFactory throws for a provider name that is not registered; the catch below
                // rewraps that, and any connection-string failure, in one exception that keeps the
                // original as its inner exception.
                ProviderFactory = DbProviderFactories.GetFactory(ProviderName);
                conn = ProviderFactory.CreateConnection();
                conn.ConnectionString = ConnectionString;
            }
            catch (Exception ex)
            {
                throw new Exception("Exception creating DataConnection: " + ex.Message, ex);
            }
        }

        public DataConnection(DbConnection connection)
        {
            LocalConnection = false;
            conn = connection;
            // The factory is derived from the supplied connection so later commands match its
            // provider; the connection string is left as the caller set it.
            ProviderFactory = DbProviderFactories.GetFactory(connection);
        }

        public DbConnection Connection { get { return conn; } }
        /// <summary>
        /// Write-only; when true, Close() without the force flag leaves an open connection open, so
        /// several operations can share it.
        /// </summary>
        public bool KeepOpen { set { _keepOpen = value; } }

        /// <summary>
        /// Open a database connection
        /// </summary>
        public void Open()
        {
            // Opening is skipped when already open, so repeated calls are harmless; any other
            // state, including Closed, attempts an open.
            if (conn.State != System.Data.ConnectionState.Open)
            {
                try
                {
                    conn.Open();
                }
                catch (Exception ex)
                {
                    // The failure is recorded rather than thrown, so the caller must test IsError;
                    // the full exception text, stack trace included, is kept.
                    PostError("Error trying to open connection: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Both builders stay null until the first message is posted, which is how Error and
        /// Warning report an empty string.
        /// </summary>
        private StringBuilder Errors;
        private StringBuilder Warnings;

        /// <summary>
        /// Post an error message to the accumulating error message
        /// </summary>
        /// <param name="errorMessage"></param>
        public void PostError(string errorMessage)
        {
            if (Errors == null) Errors = new StringBuilder();
            Errors.AppendLine(errorMessage);
        }
        public void PostWarning(string warningMessage)
        {
            if (Warnings == null) Warnings = new StringBuilder();
            Warnings.AppendLine(warningMessage);
        }

        #region Database connecton/disconnection service methods
        /// <summary>
        /// Create a new data adapter for read-write operations on the child connection
        /// </summary>
        /// <param name="sql">The sql expression for the select command of the data adapter</param>
        /// <returns>New data connection</returns>
        public DbDataAdapter NewTableAdapter(string sql)
        {
            // Only the select command is set; insert, update and delete commands are left for the
            // caller to supply.
            DbDataAdapter ad = ProviderFactory.CreateDataAdapter();
            ad.SelectCommand = NewCommand(sql);
            return ad;
        }

        /// <summary>
        /// Create a new database command object
        /// </summary>
        /// <param name="sql">The sql statement for the command</param>
        /// <returns>New database command</returns>
        public DbCommand NewCommand(string sql)
        {
            DbCommand cmd = ProviderFactory.CreateCommand();
            // The command is bound to this wrapper's connection but does not open it; the caller
            // opens the connection before executing.
            cmd.Connection = Connection;
            cmd.CommandText = sql;
            cmd.CommandType = CommandType.Text;
            return cmd;
        }
        public DbDataAdapter NewDataAdapter(string sql)
        {
            DbDataAdapter dda = ProviderFactory.CreateDataAdapter();
            dda.SelectCommand = NewCommand(sql);
            return dda;
        }

        /// <summary>
        /// Create a new database command object
        /// </summary>
        /// <param name="sql">The sql statement for the command</param>
        /// <param name="transaction">The transaction for the database operation</param>
        /// <returns>New database command</returns>
        public DbCommand NewCommand(string sql, DbTransaction transaction)
        {
            DbCommand cmd = NewCommand(sql);
            // Lets several statements share one transaction, as SQLStatement.Execute does for an
            // insert followed by its identity query.
            cmd.Transaction = transaction;
            return cmd;

        }
        #endregion

        /// <summary>
        /// Retrieve the  delimiter for a string value
        /// </summary>
        public string StringDelimiter { get { return "'"; } }
        /// <summary>
        /// Retrieve the delimiter for a date value
        /// </summary>
        public string DateDelimiter { get { if (m_ProviderName == "System.Data.OleDb") return "#"; return StringDelimiter; } }

        /// <summary>
        /// Retrieve the accumulaged error messages. An empty string ("") means none posted
        /// </summary>
        public string Error
        {
            get
            {
                if (Errors == null) return "";
                else return Errors.ToString();
            }
        }
        /// <summary>
        /// Retrieve the accumulaged error messages. An empty string ("") means none posted
        /// </summary>
        public string ErrorHTML
        {
            get
            {
                // Each line is HTML-encoded and given a break tag; because the second Replace
                // strips every line feed, "a\r\nb\r\n" becomes "a<br/>\rb<br/>\r".
                return System.Web.HttpUtility.HtmlEncode(Error).Replace("\r", "<br/>\r\n").Replace("\n", "");
            }
        }
        /// <summary>
        /// Retrieve the accumulaged warning messages. An empty string ("") means none posted
        /// </summary>
        public string Warning
        {
            get
            {
                if (Warnings == null) return "";
                else return Warnings.ToString();
            }
        }
        /// <summary>
        /// Retrieve the accumulaged warning messages. An empty string ("") means none posted
        /// </summary>
        public string WarningHTML
        {
            get
            {
                return System.Web.HttpUtility.HtmlEncode(Warning).Replace("\r", "<br/>\r\n").Replace("\n", "");
            }
        }

        /// <summary>
        /// Only errors are cleared; posted warnings remain, and IsError reads false until a new
        /// error is posted.
        /// </summary>
        public void ClearError() { Errors = null; }

        /// <summary>
        /// Test for recorded errors. 
        /// </summary>
        /// <returns>True if there has been an error recorded on this connection</returns>
        public bool IsError { get { return Error != ""; } }

        /// <summary>
        /// Close the database connection
        /// </summary>
        public void Close(bool ForceClose)
        {
            // Closes only an open connection, and only when forced or KeepOpen is off; a
            // connection kept open this way is still closed by Dispose.
            if (conn.State == System.Data.ConnectionState.Open && (ForceClose || !_keepOpen)) 
                conn.Close();
        }
        public void Close() { Close(false); }


        /// <summary>
        /// Explicit implementation, so Dispose is reached through IDisposable, as in a using block,
        /// and always forces the close.
        /// </summary>
        void IDisposable.Dispose()
        {
            Close(true);
        }
    }
}
