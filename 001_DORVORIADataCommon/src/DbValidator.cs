/*
 * Reads the column schema of a SQL query through ADO.NET and turns user-entered text into SQL
 * literal text that fits each column's type, reporting problems through the shared
 * DataConnection's error and warning posts instead of throwing. The constructor opens the
 * connection, runs the query with key information and keeps the schema table. Every per-column
 * lookup then goes through SchemaRow, which caches the last row found. CheckValue trims, converts
 * and range-checks a value and stores the delimiter for its type in a shared field. ValueString
 * wraps that delimiter around the value, so the two must run back to back for the same column.
 * ColumnTableAdapter picks the adapter class for a column's type.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Web;
using System.Web.UI;
using System.Web.SessionState;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace DORVORIA.Data.Common {
    /*
        The DbValidator class is used for Add and Edit operations on a recordset. It reads the recordset schema
        using ADO.NET and formats values for use in SQL strings. Type conversion and format checking are
        performed while formatting.

        The DbValidator requires a DataConnection object that supplies delimiters and an error-handler.

        The factory for creating ITableAdapter objects is in this class. These allow columns to be tied to screen controls,
        in ways that are specific to the type of data stored in the column (text, number, date/time, true/false).
    */

    public class DbValidator {
        /// <summary>
        /// Holds the query text itself, not a table name; it appears only in the column-not-found
        /// error message.
        /// </summary>
        protected string RecordsetName;
        protected DataConnection conn;
        /// <summary>
        /// Stays null if the constructor failed. CheckValue and ColumnDelimiter then throw an
        /// explicit exception, and the other members fail with a NullReferenceException.
        /// </summary>
        private DataTable RecordsetSchema;
        /// <summary>
        /// Set by CheckValue for the last value it checked and read by ValueString straight
        /// afterwards. It is not kept per column, so another CheckValue call in between would
        /// change which delimiter gets applied.
        /// </summary>
        private string delimiter;

        /// <summary>
        /// Failures are posted to the connection rather than thrown, so callers should check
        /// HasError after constructing. The connection is left open for the commands that follow.
        /// </summary>
        public DbValidator(string recordsetSQL, DataConnection connection) {
            DbDataReader reader = null;
            try {
                RecordsetName = recordsetSQL;
                conn = connection;
                conn.Open();
                DbCommand cmd = conn.NewCommand(recordsetSQL);
                // KeyInfo asks the provider to fill in key and identity details such as IsKey and
                // IsAutoIncrement, which AutoIDColumn, IsKeyColumn and ColumnIsWriteable read.
                reader = cmd.ExecuteReader(CommandBehavior.KeyInfo);
                RecordsetSchema = reader.GetSchemaTable();
            }
            catch (Exception e) {
                conn.PostError("Error reading schema: " + e.Message);
            }
            finally {
                // The reader is closed whether or not the schema was read, and even if
                // ExecuteReader succeeded but GetSchemaTable failed.
                if (reader != null && !reader.IsClosed) reader.Close();
            }
        }

        public DataConnection Conn { get { return conn; } }

        /// <summary>
        /// Builds a new array in schema order on every call. LookupTableAdapter relies on that
        /// order to treat the second column as the stored value.
        /// </summary>
        public string[] ColumnNames {
            get {
                string[] names = new string[RecordsetSchema.Rows.Count];
                for (int i = 0; i < names.Length; i++) names[i] = RecordsetSchema.Rows[i]["ColumnName"].ToString();
                return names;
            }
        }

        /// <summary>
        /// For example, "O'Neil" in a string column whose delimiter is a single quote becomes
        /// 'O''Neil', and a blank value becomes Null with no quotes. On a false return, sqlValue
        /// may already have been trimmed or set to "Null".
        /// </summary>
        public bool ValueString(string ColumnName, ref string sqlValue) {
            if (!CheckValue(ColumnName, ref sqlValue)) return false;
            sqlValue = delimiter + sqlValue + delimiter;
            return true;
        }

        /// <summary>
        /// The value is formatted even when the column is read-only or auto-increment. A false
        /// return then means the column must not be written, not that the value was bad.
        /// </summary>
        public bool WriteValueString(string ColumnName, ref string sqlValue) {
            if (!ValueString(ColumnName, ref sqlValue)) return false;
            return ColumnIsWriteable(ColumnName);
        }

        /// <summary>
        /// Returns an empty string unless exactly one column is both a key and auto-increment, so a
        /// composite or missing identity key yields "".
        /// </summary>
        public string AutoIDColumn {
            get {
                DataRow[] keyrows = RecordsetSchema.Select("[IsKey] And [IsAutoIncrement]");
                if (keyrows.Length != 1) return ""; // should only be one
                return (string)keyrows[0]["ColumnName"];
            }
        }

        /// <summary>
        /// A one-entry cache used by SchemaRow, so the several lookups CheckValue makes for the
        /// same column skip DataTable.Select.
        /// </summary>
        private string CacheColumnName = "";
        private DataRow CacheSchemaRow = null;

        /// <summary>
        /// Returns the full .NET type name, such as "System.Int32", which is what every switch on
        /// column type compares against.
        /// </summary>
        public string ColumnDataType(string ColumnName) {
            return SchemaRow(ColumnName)["DataType"].ToString();
        }

        /// <summary>
        /// For string columns this is the maximum number of characters, which CheckValue uses to
        /// truncate.
        /// </summary>
        public int ColumnDataLength(string ColumnName) {
            return (int)SchemaRow(ColumnName)["ColumnSize"];
        }

        // returns true if column does not allow null values
        public bool ColumnRequired(string ColumnName) {
            return !(bool)SchemaRow(ColumnName)["AllowDBNull"];
        }

        /// <summary>
        /// Reports the delimiter without converting a value and without touching the shared
        /// delimiter field.
        /// </summary>
        public string ColumnDelimiter(string ColumnName) {
            if (RecordsetSchema == null) {
                throw new Exception("Schema has not been retrieved");
            }
            switch (ColumnDataType(ColumnName)) {
                case "System.String":
                    return conn.StringDelimiter;
                case "System.DateTime":
                    return conn.DateDelimiter;
            }
            return "";  // no delimiters for number/bool
        }

        /// <summary>
        /// Rewrites Value in place to the text that goes into SQL and sets the delimiter field for
        /// ValueString. It returns false only after posting an error; a warning, such as
        /// truncation, still returns true.
        /// </summary>
        private bool CheckValue(string ColumnName, ref string Value) {
            if (RecordsetSchema == null) {
                throw new Exception("Schema has not been retrieved");
            }

            Value = Value.Trim();  // always remove leading/trailing blanks

            // Value becomes "Null" even when the column is required and false is returned.
            if (Value == "") {     // handle empty strings
                Value = "Null";    // always
                if (ColumnRequired(ColumnName)) {
                    conn.PostError(string.Format("[{0}]: Column does not allow a null value", ColumnName));
                    return false;
                }
                delimiter = "";    // don't delimit "Null"
                return true;
            }

            string dataType = ColumnDataType(ColumnName);
            int width = ColumnDataLength(ColumnName);

            switch (dataType) {
                case "System.String":
                    delimiter = conn.StringDelimiter;
                    // For example, with width 5, "abcdefg" becomes "abcde" and a warning is
                    // posted.
                    if (Value.Length > width) {
                        conn.PostWarning(string.Format("[{0}]: Value '{1}' too long for field size {2}; string truncated",
                            ColumnName, Value, width));
                        Value = Value.Substring(0, width);
                    }
                    // Quotes are doubled after truncation, so the escaped text can be longer than
                    // width while the stored value still fits.
                    if (delimiter == @"'") {
                        Value = Value.Replace("'", "''"); // escape for SQL embedded in literal
                    }
                    break;
                case "System.Byte":
                    delimiter = "";   // integers are unquoted
                    string oldByte = Value;
                    // MassageInteger turns "3.7" into "3" and reports the change, so a warning is
                    // posted. The TryParse below then checks the range.
                    if(MassageInteger(ref Value)) {
                        conn.PostWarning(string.Format("[{0}]: Value '{1}' truncated to integer", ColumnName, oldByte));
                    }
                    byte b = 0;
                    // For example, "300" passes MassageInteger unchanged but fails byte.TryParse,
                    // so an error is posted and false is returned.
                    if (!byte.TryParse(Value, out b)) {
                        FormatError(ColumnName, Value, "n integer between 0 and 255)");
                        return false;
                    }
                    Value = b.ToString();  // output formatted number
                    break;
                case "System.Int16":
                    delimiter = "";   // integers are unquoted
                    string oldInt16 = Value;
                    if(MassageInteger(ref Value)) {
                        conn.PostWarning(string.Format("[{0}]: Value '{1}' truncated to integer", ColumnName, oldInt16));
                    }
                    short i16 = 0;
                    if (!short.TryParse(Value, out i16)) {
                        FormatError(ColumnName, Value, "n integer between -32768 and 32768");
                        return false;
                    }
                    Value = i16.ToString();  // output formatted number
                    break;
                case "System.Int32":
                    delimiter = "";   // integers are unquoted
                    string oldInt32 = Value;
                    if(MassageInteger(ref Value)) {
                        conn.PostWarning(string.Format("[{0}]: Value '{1}' truncated to integer", ColumnName, oldInt32));
                    }
                    int i32 = 0;
                    if (!Int32.TryParse(Value, out i32)) {
                        FormatError(ColumnName, Value, "n integer between -2147483648 and 2147483647");
                        return false;
                    }
                    Value = i32.ToString();  // output formatted number
                    break;
                // These types share the Int64 path, so only the long range is checked here.
                // IntegerTableAdapter applies the narrower range in the browser.
                case "System.SByte":
                case "System.UInt16":
                case "System.UInt32":
                case "System.UInt64":
                case "System.Int64":
                    delimiter = "";   // integers are unquoted
                    string oldInt64 = Value;
                    if(MassageInteger(ref Value)) {
                        conn.PostWarning(string.Format("[{0}]: Value '{1}' truncated to integer", ColumnName, oldInt64));
                    }
                    long i64 = 0;
                    if (!Int64.TryParse(Value, out i64)) {
                        FormatError(ColumnName, Value, "n integer between -9223372036854775808 and 9223372036854775807");
                        return false;
                    }
                    Value = i64.ToString();  // output formatted number
                    break;
                case "System.Boolean":
                    delimiter = "";   // booleans are unquoted
                    Value = Value.ToUpper();
                    // Value has at least one character here, because blank input returned earlier.
                    // A first letter of T or Y, or the whole value "1" or "ON", gives 1. Anything
                    // else, such as "NO", "OFF" or "0", gives 0.
                    Value = Value[0] == 'T' || Value[0] == 'Y' || Value == "1" || Value == "ON" ? "1" : "0";
                    break;
                case "System.DateTime":
                    delimiter = conn.DateDelimiter;
                    DateTime t = DateTime.MinValue;
                    // Parsing uses the current culture, but the output uses a fixed year-month-day
                    // pattern with the invariant culture, so the SQL text does not depend on the
                    // server's culture.
                    if (!DateTime.TryParse(Value, out t)) {
                        FormatError(ColumnName, Value, " date/time");
                        return false;
                    }
                    Value = t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);  // output formatted date
                    break;
                case "System.Single":   // .Net floating pt is 32/64 bits
                    delimiter = "";   // floats are unquoted
                    float flt = 0;
                    // Parsed with the current culture and written with the invariant one, so the
                    // decimal separator in the SQL is always a period.
                    if (!float.TryParse(Value, out flt)) {
                        FormatError(ColumnName, Value, " number");
                        return false;
                    }
                    Value = flt.ToString(CultureInfo.InvariantCulture);  // output formatted number
                    break;
                case "System.Double":
                    delimiter = "";   // floats are unquoted
                    double dbl = 0;
                    if (!double.TryParse(Value, out dbl)) {
                        FormatError(ColumnName, Value, "number");
                        return false;
                    }
                    Value = dbl.ToString(CultureInfo.InvariantCulture);  // output formatted number
                    break;
                case "System.Decimal":
                    delimiter = "";   // decimals are unquoted
                    decimal dec = 0;
                    if (!decimal.TryParse(Value, out dec)) {
                        FormatError(ColumnName, Value, " decimal");
                        return false;
                    }
                    Value = dec.ToString(CultureInfo.InvariantCulture);  // output formatted number
                    break;
                // Column types not listed above, such as binary or GUID columns, post an error and
                // are rejected.
                default:
                    conn.PostError(string.Format("Unrecognized data type '{0}'", dataType));
                    return false;  // fail
            }
            return true;
        }

        /// <summary>
        /// DataTypeName supplies the rest of the article plus the type, so "n integer..." reads as
        /// "is not an integer...".
        /// </summary>
        private void FormatError(string ColumnName, string Value, string DataTypeName) {
            conn.PostError(string.Format("[{0}]: Value '{1}' is not a{2}", ColumnName, Value, DataTypeName));
        }

        public bool IsKeyColumn(string ColumnName) {
            return (bool)SchemaRow(ColumnName)["IsKey"];
        }

        /// <summary>
        /// A repeated name returns the cached row. A name that is not found posts an error and
        /// throws DataException, with the connection's error text in the message, rather than
        /// returning null.
        /// </summary>
        private DataRow SchemaRow(string ColumnName) {
            if (ColumnName == CacheColumnName) return CacheSchemaRow;
            DataRow[] rows = RecordsetSchema.Select(string.Format("ColumnName = '{0}'", ColumnName));
            if (rows.Length == 0) {
                conn.PostError(string.Format("Column '{0}' not found in recordset {1}", ColumnName, RecordsetName));
                throw new DataException("Error retrieving schema information: " + conn.Error);
            }
            CacheSchemaRow = rows[0];
            CacheColumnName = ColumnName;
            return CacheSchemaRow;
        }

        /// <summary>
        /// Parses as a double and truncates toward zero through the cast to long, so "-2.9" becomes
        /// "-2". The return value reports whether the text contained a period, not whether it
        /// changed. Unparseable text is left as it is for the caller's TryParse to reject.
        /// </summary>
        private bool MassageInteger(ref string v) {
            bool fractional = v.IndexOf('.') != -1;
            double d;
            if (double.TryParse(v, out d)) v = ((long)d).ToString();
            return fractional;   // let them know it changed
        }

        /// <summary>
        /// Unlike SchemaRow, this posts no error and leaves the cache untouched.
        /// </summary>
        public bool ColumnExists(string ColumnName) {
            return RecordsetSchema.Select(string.Format("ColumnName = '{0}'", ColumnName)).Length > 0;
        }

        /// <summary>
        /// False for columns the provider marks read-only and for auto-increment columns, whose
        /// values the database assigns.
        /// </summary>
        public bool ColumnIsWriteable(string ColumnName) {
            return !(bool)SchemaRow(ColumnName)["IsReadOnly"] && !(bool)SchemaRow(ColumnName)["IsAutoIncrement"];
        }

        // factory: return a table adapter for a particular datatype
        public ITableAdapter ColumnTableAdapter(string ColumnName) {
            switch (ColumnDataType(ColumnName)) {
                case "System.String":
                    return new StringTableAdapter(this, ColumnName);
                case "System.SByte":
                case "System.Int16":
                case "System.Int32":
                case "System.Int64":
                case "System.Byte":
                case "System.UInt16":
                case "System.UInt32":
                case "System.UInt64":
                    return new IntegerTableAdapter(this, ColumnName);
                case "System.Boolean":
                    return new BooleanTableAdapter(this, ColumnName);
                case "System.DateTime":
                    return new DateTableAdapter(this, ColumnName);
                case "System.Single":
                case "System.Double":
                case "System.Decimal":
                    return new FloatingTableAdapter(this, ColumnName);
            }
            // Reached for any type not listed above; the type is looked up again only to build the
            // message.
            throw new Exception(string.Format("Unrecognized data type {0}", ColumnDataType(ColumnName)));
        }

        public DbConnection Connection { get { return conn.Connection; } }
        /// <summary>
        /// These pass through the connection's error state, which every validator using the same
        /// connection shares.
        /// </summary>
        public bool HasError { get { return conn.IsError; } }
        public string Error { get { return conn.ErrorHTML; } }
        public string Warning { get { return conn.WarningHTML; } }

        public void ClearError() {
            conn.ClearError();
        }
    }
}
