/*
 * Builds one Insert, Update or Delete statement for a single table piece by piece as column values
 * are validated, then runs it on the shared DataConnection. The first Add call fixes the statement
 * type, and CheckSQLType refuses any other type until Reset. Each Add call passes its value
 * through the inherited validator, which may rewrite it into its SQL form. It also records whether
 * the column got a value or null, so Execute can enforce required columns. Text assembles the
 * final SQL from the clauses, and Execute runs it, adding a duplicate-key check and an identity
 * fetch for inserts; failures are posted to the connection's error log.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.Common;
using System.Data;

namespace DORVORIA.Data.Common
{
    /// <summary>
    /// Create Insert, Update or Delete SQL statements for a table
    /// </summary>
    /// <remarks>
    /// <para>
    ///   The constructor uses the DataConnection object to connect to a database and specifies the name of the table
    ///   on which the statement is to execute.
    /// </para>
    ///   Use the validator methods to add values to the column as they are validated. This class provides the
    ///   insert validator this functionality so that the SQL statement is constructed in parallel with
    ///   the validation of the data item values.
    /// </remarks>
    public class SQLStatement : DbValidator
    {
        /// <summary>
        /// Table and column names are wrapped in square brackets; values go in exactly as the
        /// validator left them.
        /// </summary>
        private const string SQLUpdateTemplate = "Update [{0}] Set {1} Where {2}";
        private const string SQLInsertTemplate = "Insert Into [{0}] ({1}) Values ({2})";
        private const string SQLDeleteTemplate = "Delete * From [{0}] Where {1}";

        private string TableName;
        private StringBuilder FieldClause;
        private StringBuilder ValueClause;
        private StringBuilder whereClause;
        private bool comma;
        private bool whereAnd;
        /// <summary>
        /// Both arrays run parallel to the inherited ColumnNames and are rebuilt by Reset.
        /// </summary>
        private bool[] RequiredColumns;
        private ColumnValueState[] ColumnHasValue;

        private SQLTypes SQLType = SQLTypes.NotSet;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connection">Active database connection</param>
        /// <param name="tableName">Name of the table on which the statement is to execute</param>
        public SQLStatement(DataConnection connection , string tableName) : base("Select * From [" + tableName +"]",connection)
        {
            // Reset must follow the base constructor because it sizes the per-column arrays from
            // the inherited ColumnNames.
            TableName = tableName;
            Reset();
        }

        /// <summary>
        /// Add value to a data item in the input fields to the SQL Statement
        /// </summary>
        /// <param name="ColumnName">Column name to which the value applies</param>
        /// <param name="Value">Value to be posted for the column</param>
        /// <remarks>
        /// ColumnName corresponds to the name of the Falcon database column to which the Value is
        /// to be written.This method can be called repeatedly, adding multiple columns to the SQL Statement.
        /// </remarks>
        public bool AddUpdateField(string ColumnName, string Value)
        {
            // Fixes the statement as an Update on first use; throws if it is already an Insert or
            // a Delete.
            CheckSQLType(SQLTypes.Update);

            // WriteValueString can rewrite Value by reference into the text placed in the SQL;
            // when it returns false the column is rejected and nothing is added.
            if (WriteValueString(ColumnName, ref Value))
            {
                // Example: a first call with Name whose value comes back as 'Smith' gives
                // [Name]='Smith'; each later call is preceded by a comma.
                FieldClause.Append(separator(comma, ",") + "[" + ColumnName + "]=" + Value);
                comma = true;
                MarkEntry(ColumnName, Value);
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Add a value to an insert (to be executed later)
        /// </summary>
        /// <remarks>
        /// This method is used instead of AddUpdateField when the Sql statement is an Insert type.
        /// </remarks>
        /// <param name="ColumnName">Column name to which the value applies.</param>
        /// <param name="Value">The raw value to be posted. This value has not yet been validated.</param>
        /// <returns>True when the column was valid and the value could be converted to the column type</returns>
        public bool AddInsertField(string ColumnName, string Value)
        {
            CheckSQLType(SQLTypes.Insert);

            if (WriteValueString(ColumnName, ref Value))
            {
                FieldClause.Append(separator(comma, ",") + "[" + ColumnName + "]");
                ValueClause.Append(separator(comma, ",") + Value);
                // Key columns are also collected into the where clause so Execute can look for an
                // existing row with the same key before inserting.
                if (IsKeyColumn(ColumnName))
                {
                    // Uses the clause length rather than whereAnd to decide whether an And
                    // separator is needed.
                    string sep = whereClause.Length == 0 ? "" : " And ";
                    whereClause.Append(sep + "[" + ColumnName + "] = " + Value);
                }
                comma = true;
                MarkEntry(ColumnName, Value);
                return true;
            }
            else return false;
        }

        // Record that the column has been accessed
        enum ColumnValueState { Unset, SetToNull, SetToValue }
        /// <summary>
        /// Linear search by exact, case-sensitive name; a name not in ColumnNames changes nothing.
        /// The value text "null", in any letter case, counts as setting the column to null.
        /// </summary>
        private void MarkEntry(string ColumnName, string Value)
        {
            int n = ColumnNames.Length;
            for (int i = 0; i < n; i++)
            {
                if (ColumnNames[i] == ColumnName)
                {
                    ColumnHasValue[i] = Value.ToLower() == "null" ? ColumnValueState.SetToNull : ColumnValueState.SetToValue;
                    return;
                }
            }
        }

        /// <summary>
        /// Test and set the entire where clause. 
        /// </summary>
        /// <remarks>
        /// <para>
        /// This property allows a where clause to be specified in a form not previously
        /// validated. An example would be " [PaymentDate] between '10/3/2010' and '10/5/2010'.
        /// </para><para>
        /// In general the where clause is tested by the validator and built
        /// with calls to the AddWhereField method.
        /// </para>
        /// </remarks>
        public string WhereClause
        {
            get { return whereClause.ToString(); }
            set
            {
                // A where clause has no place in an Insert; insert key conditions are gathered by
                // AddInsertField instead.
                if (SQLType == SQLTypes.Insert) throw new Exception("Cannot use Where clause with Insert SQL statement");
                // Replaces any clause built so far with the given text, which is not validated.
                whereClause = new StringBuilder(value);
                // whereAnd follows the new text, so a later AddWhereField joins with And only when
                // something is already there.
                whereAnd = whereClause.Length > 0;
            }
        }

        /// <summary>
        /// Validates the column name as a valid column ID for the table and also
        /// and entry in the where clause.
        /// </summary>
        /// <remarks>
        ///   The column name must be a validated name in tblIDDomains
        /// </remarks>
        /// <param name="ColumnName">The column name within the context of the table</param>
        /// <param name="Value">The value to be included in the < I> where </I> clause aginst the ColumnName by the caller</param>
        /// <returns>True when the column was valid and the value could be converted to the column type</returns>
        public bool AddWhereField(string ColumnName, string Value)
        {
            // Only Insert is refused; with no type set, where fields alone later make Text produce
            // a Delete.
            if (SQLType == SQLTypes.Insert) throw new Exception("Cannot use Where clause with Insert SQL statement");
            // Uses ValueString rather than WriteValueString and does not call MarkEntry, so where
            // values never count toward the required-column check.
            if (ValueString(ColumnName, ref Value))
            {
                whereClause.Append(separator(whereAnd, " And ") + "[" + ColumnName + "]=" + Value);
                whereAnd = true;
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Execute the assembled SQL statement (insert, update or delete)
        /// </summary>
        /// <returns>True if the method executed successfully</returns>
        /// <remarks>
        /// If the method is un-successful then check the <u>DataConnection.Error </u> property. 
        /// The method may also have posted warnings about the proposed update; the warning
        /// messages are availabel in the <u>DataConnection . Warning</u> property
        /// </remarks>
        public bool Execute()
        {
            // when in error state return with no further action
            if (conn.IsError) return false;
            // Reading Text can itself post an error or turn an untyped statement into a Delete; an
            // empty result means nothing runs.
            string s = Text;
            if (s == "") return false;
            bool success = false;

            // Open posts rather than throws on failure, and every later exit path closes the
            // connection again.
            conn.Open();

            DbCommand dbcom;
            if (SQLType == SQLTypes.Insert || SQLType == SQLTypes.Update)
            {
                // test for assignments to required fields 
                bool Error = false;
                int n = RequiredColumns.Length;
                for (int i = 0; i < n; i++)
                {
                    if (RequiredColumns[i])
                    {
                        bool missing = false;
                        switch (SQLType)
                        {
                            // An insert needs a real value for each required writeable column;
                            // leaving it unset fails just as setting null does.
                            case SQLTypes.Insert: missing = ColumnHasValue[i] != ColumnValueState.SetToValue; break;
                            // An update fails only when a required column is explicitly set to
                            // null, since columns not mentioned keep their stored values.
                            case SQLTypes.Update: missing = ColumnHasValue[i] == ColumnValueState.SetToNull; break;
                        }
                        if (missing)
                        {
                            conn.PostError(string.Format("Column [{0}] cannot be set to null", ColumnNames[i]));
                            Error = true;
                        }
                    }
                }
                // Every missing column is reported before returning, so the error log lists them
                // all at once.
                if (Error) { conn.Close(); return false; }
            }
            try
            {
                DbTransaction trans;
                if (SQLType == SQLTypes.Insert)
                {
                    trans = null;
                    try
                    {
                        // Check for duplicate inserts.
                        // Left separate as some database implementations (i.e. SQL Server)
                        // cannot use a where clause and at the same time write to the db
                        if (whereClause.Length > 0)
                        {
                            // check for duplicate entries
                            string sql = "Select * From [" + TableName + "] Where " + whereClause.ToString();
                            // A single row read is enough to refuse the insert.
                            using (dbcom = conn.NewCommand(sql))
                            {
                                using (DbDataReader rd = dbcom.ExecuteReader())
                                {
                                    bool exists = rd.Read();
                                    rd.Close();
                                    dbcom.Dispose();
                                    if (exists)
                                    {
                                        conn.PostError("Error doing record insert: Duplicate key value(s)");
                                        // Returning here still passes through the outer finally,
                                        // which closes the connection.
                                        return false;
                                    }
                                }
                            }
                        }

                        // open the connection with a transaction so that we can re-fetch this instance's IDENTITY value
                        trans = conn.Connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                        // Every command after BeginTransaction gets the same transaction, which is
                        // committed only after the identity has been read.
                        dbcom = conn.NewCommand(s, trans);
                        dbcom.ExecuteNonQuery();
                        dbcom.Dispose();

                        // attempt to retrieve the new record's identity auto ID field
                        if (AutoIDColumn != "")
                        {
                            // Tried only when the base reports an auto-ID column; a DBNull or null
                            // result leaves the last identity at its previous value.
                            dbcom = conn.NewCommand("Select @@IDENTITY", trans);
                            object id = dbcom.ExecuteScalar();
                            dbcom.Dispose();
                            if (!(id is DBNull) && id != null) _identity = id.ToString();
                        }

                        // commit the operation
                        trans.Commit();

                        // record that the operation was completed successfully
                        success = true;
                    }
                    catch (Exception e)
                    {
                        conn.PostError("Error doing record insert: " + e.Message);
                        conn.PostError("SQL statement: " + s);
                        // Any failure inside the transaction, including the identity read or the
                        // commit, rolls back the insert when a transaction was started.
                        if (trans != null) trans.Rollback();
                    }
                }
                else
                {
                    // simple database execute statement
                    try
                    {
                        dbcom = conn.NewCommand(s);
                        dbcom.ExecuteNonQuery();
                        dbcom.Dispose();

                        // record that the operation was completed successfully
                        success = true;
                    }
                    catch (Exception e)
                    {
                        // SQLType is formatted as its enum name, for example "Error doing record
                        // Update: ...".
                        conn.PostError(string.Format("Error doing record {0}: {1}",SQLType,e.Message));
                        conn.PostError("SQL statement: " + s);
                    }
                }
            }
            catch (Exception e)
            {
                // Catches what the inner handlers let through, such as an exception thrown by
                // Rollback.
                conn.PostError(string.Format("Error posting SQL statement: {0}",e.Message));
            }
            finally
            {
                // Close honours KeepOpen, so a connection the caller keeps open stays open after
                // Execute.
                conn.Close();

            }
            return success;
        }

        /// <summary>
        /// Retrieve the Sql statement to be executed
        /// </summary>
        public string Text
        {
            get
            {
                // test for system in error state
                if (conn.IsError) return "";

                // check for valid sql statement
                if (SQLType == SQLTypes.NotSet)
                {
                    // A statement with only a where clause becomes a Delete, and the type stays
                    // fixed, so later Add calls throw. Example: WhereClause "[ID]=5" on table T
                    // yields "Delete * From [T] Where [ID]=5".
                    if (whereClause.Length > 0) SQLType = SQLTypes.Delete;
                    else
                    {
                        conn.PostError("SQL statement is empty");
                        return "";
                    }
                }

                try
                {
                    switch (SQLType)
                    {
                        case SQLTypes.Insert:
                            // The field and value lists are filled together, so an empty one means
                            // no insert field was ever accepted.
                            if (FieldClause == null || (FieldClause.Length == 0) || ValueClause == null || ValueClause.Length == 0)
                            {
                                conn.PostError("No target fields in Insert SQL statement");
                                return "";
                            }
                            return string.Format(SQLInsertTemplate,TableName,FieldClause.ToString(),ValueClause.ToString());

                        case SQLTypes.Update:
                            // An Update without a where clause is refused rather than run.
                            if (FieldClause == null || (FieldClause.Length == 0) || whereClause == null || (whereClause.Length == 0))
                            {
                                conn.PostError("Missing target fields in Update SQL statement");
                                return "";
                            }
                            return string.Format(SQLUpdateTemplate, TableName, FieldClause.ToString(),whereClause.ToString());

                        case SQLTypes.Delete:
                            if (whereClause == null || whereClause.Length == 0)
                            {
                                conn.PostError("Missing Where clause fields in Delete SQL statement");
                                return "";
                            }
                            return string.Format(SQLDeleteTemplate,TableName,whereClause.ToString());

                        // Reached only if SQLType holds a value outside the named types, since
                        // NotSet is resolved above.
                        default:
                            conn.PostError("Uninitialized SQL statement object");
                            return "";
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }

        private void CheckSQLType(SQLTypes sqltype)
        {
            if (sqltype == SQLType) return;
            // The type can be set once per Reset; switching, such as adding an update field to an
            // insert, throws.
            if (SQLType != SQLTypes.NotSet) throw new Exception(string.Format("Try to change SQL statement type from {0} to {1}",SQLType,sqltype));
                
            SQLType = sqltype;
            switch (sqltype)
            {
                case SQLTypes.Insert:
                    FieldClause = new StringBuilder();
                    ValueClause = new StringBuilder();
                    // The where clause is recreated for inserts, so where text built before the
                    // first insert field is dropped and only key columns from AddInsertField fill
                    // it.
                    whereClause = new StringBuilder();
                    break;
                case SQLTypes.Update:
                    // Update keeps the existing where clause, so AddWhereField or WhereClause may
                    // be used before or after the update fields.
                    FieldClause = new StringBuilder();
                    break; 
            }
            return;
        }
        /// <summary>
        /// enumerate the possible SQL stateement types
        /// </summary>
        private enum SQLTypes { NotSet, Update, Insert, Delete };


        /// <summary>
        /// Returns sep only once an item exists, giving comma- or And-separated lists.
        /// </summary>
        private string separator(bool c, string sep) { return c ? sep : ""; }

        private string _identity = "";
        /// <summary>
        /// ID of a record just created by an insert
        /// </summary>
        public string LastIdentity
        {
            get
            {
                // Valid only on an insert; the value stays empty when there is no auto-ID column
                // or no identity came back.
                if (SQLType != SQLTypes.Insert) throw new Exception("Query is not an insert type, hence no identity set");
                return _identity;
            }
        }
 
        /// <summary>
        /// Reset the SQL statement to its uninitialized state
        /// </summary>
        public void Reset()
        {
            // Returns to the untyped state; field and value builders are recreated by the next
            // CheckSQLType, and _identity keeps its value.
            SQLType = SQLTypes.NotSet;
            comma = false;
            whereAnd = false;
            whereClause = new StringBuilder();
            int n = ColumnNames.Length;
            RequiredColumns = new bool[n];
            ColumnHasValue = new ColumnValueState[n];
            for (int i = 0; i < n; i++)
            {
                string ColumnName = ColumnNames[i];
                // Only columns that are both required and writeable are enforced by Execute.
                RequiredColumns[i] = ColumnRequired(ColumnName) && ColumnIsWriteable(ColumnName);
                ColumnHasValue[i] = ColumnValueState.Unset;
            }
        }
    }
}
