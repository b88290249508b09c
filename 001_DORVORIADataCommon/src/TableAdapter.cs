/*
 * Builds ASP.NET Web Forms controls to show and edit one recordset column, and checks the text
 * posted back from them. Each adapter's base constructor asks a DbValidator for the column type,
 * whether the column is a key and whether it can be written. EditValue falls back to a read-only
 * view for keys, unless a row is being appended, and for columns that cannot be written. Numeric
 * adapters attach an onchange script carrying their range and recheck the posted text in
 * SaveValue, which returns the text plus an error message rather than throwing. LookupTableAdapter
 * fills a drop-down from a query and shows a description for a stored code.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.SessionState;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace DORVORIA.Data.Common {
    /// <summary>
    /// A null MatchType skips the type check; subclasses that accept several column types check the
    /// type themselves.
    /// </summary>
    public class TableAdapter {
        /// <summary>
        /// Both flags are read once at construction, and every EditValue uses them to decide
        /// whether editing is allowed.
        /// </summary>
        protected bool IsKey, IsWriteable;

        public TableAdapter(DbValidator validator, string ColumnName, System.Type MatchType) {
            string DataType = validator.ColumnDataType(ColumnName);
            if (MatchType != null && DataType != MatchType.FullName) {
                throw new ArgumentException(string.Format("Column [{0}] is not {1} (actual type: {2})", ColumnName, MatchType.FullName, DataType));
            }
            this.IsKey = validator.IsKeyColumn(ColumnName);
            this.IsWriteable = validator.ColumnIsWriteable(ColumnName);
        }
    }

    public class BooleanTableAdapter : TableAdapter, ITableAdapter {
        /// <summary>
        /// Passing typeof(bool) makes the base constructor throw ArgumentException for any column
        /// that is not Boolean.
        /// </summary>
        public BooleanTableAdapter(DbValidator validator, string ColumnName) : base(validator, ColumnName, typeof(bool)) { }

        public Control DisplayValue(object value) {
            CheckBox box = new CheckBox();
            // Null, DBNull and any non-bool value all show as unchecked.
            if (value is bool) box.Checked = (bool)value; else box.Checked = false;
            box.Enabled = false;
            return box;
        }

        public Control EditValue(object value) {
            return EditValue(value, false);
        }

        public Control EditValue(object value, bool Appending) {
            CheckBox box = (CheckBox)DisplayValue(value);
            box.Enabled = true;
            // && binds tighter than ||, so the box is disabled for a key column unless appending,
            // and for any column that cannot be written.
            if (IsKey && !Appending || !IsWriteable) box.Enabled = false;
            return box;
        }

        public string SaveValue(string setting, out string error) {
            error = "";
            // A ticked checkbox posts "on", so any other setting, including null or empty, gives
            // "False". The error is always empty.
            return setting == "on" ? "True" : "False";  // ick! convert to sql syntax
        }
    }

    /// <summary>
    /// The modifier is a SELECT whose first column is the text shown and whose optional second
    /// column is the stored value.
    /// </summary>
    public class LookupTableAdapter : TableAdapter, ITableAdapter {
        private DataConnection conn;
        private string sql;

        public LookupTableAdapter(DbValidator validator, string ColumnName, string modifier) : base(validator, ColumnName, null) {
            sql = modifier;
            conn = validator.Conn;
        }

        public Control DisplayValue(object value) {
            Label label = new Label();
            // A non-breaking space keeps an empty label from collapsing in the rendered page.
            label.Text = "&nbsp;";
            if (value is DBNull || value == null) return label; // Empty object is fine

            label.Text = HttpUtility.HtmlEncode(value.ToString());
            try {
                // A fresh DbValidator reads the lookup query's schema on every call, so each
                // displayed value costs a schema query plus a lookup query.
                DbValidator validator = new DbValidator(sql, conn);
                if (!validator.HasError) {
                    if (validator.ColumnNames.Length > 1) { // look for description in second column
                        string keyColumn = validator.ColumnNames[1];
                        string str = value.ToString();
                        // ValueString formats and delimits the value according to the second
                        // column's type. For "SELECT Name, Code FROM T" and the value ABC, where
                        // Code is text, the lookup becomes "... WHERE [Code] = 'ABC'", so the
                        // modifier query must accept a WHERE clause appended to its end.
                        if (validator.ValueString(keyColumn, ref str)) {
                            string lookup = sql + string.Format(" WHERE [{0}] = {1}", keyColumn, str);
                            using (DbCommand cmd = conn.NewCommand(lookup)) {
                                using (DbDataReader reader = cmd.ExecuteReader()) {
                                    if (reader.Read()) {
                                        label.Text = HttpUtility.HtmlEncode(reader[0].ToString());
                                    }
                                    reader.Close();
                                }
                                cmd.Dispose();
                            }
                        }
                    }
                }
            }
            catch (Exception) {
                // Any failure during the lookup leaves the raw value shown, HTML-encoded.
                label.Text = HttpUtility.HtmlEncode(value.ToString());  // fail gracefully?
            }
            return label;
        }

        public Control EditValue(object value) {
            return EditValue(value, false);
        }

        public Control EditValue(object value, bool Appending) {
            // The same rule as the Boolean adapter, except that a read-only lookup is shown as the
            // looked-up description label.
            if (IsKey && !Appending || !IsWriteable) {
                return DisplayValue(value); // cannot edit key fields
            }

            DropDownList list = new DropDownList();
            using (DbCommand cmd = conn.NewCommand(sql)) {
                using (DbDataReader reader = cmd.ExecuteReader()) { // allow 1 or 2 column results
                    // With one column, the displayed text and the stored value are the same field.
                    int valueIndex = reader.FieldCount == 1 ? 0 : 1;
                    while (reader.Read()) {
                        string s = reader[valueIndex].ToString();
                        ListItem li = new ListItem(reader[0].ToString(), s);
                        // The match ignores case and surrounding spaces. A null value selects
                        // nothing, so the list shows its first item.
                        if (value != null && s.ToLower().Trim() == value.ToString().ToLower().Trim()) li.Selected = true;
                        list.Items.Add(li);
                    }
                    reader.Close();
                }
                cmd.Dispose();
            }
            return list;
        }

        /// <summary>
        /// The posted value is returned unchanged, with no check against the lookup list.
        /// </summary>
        public virtual string SaveValue(string setting, out string error) {
            error = "";
            return setting;
        }
    }

    public class FloatingTableAdapter : TableAdapter, ITableAdapter {
        private string[] FloatingTypeNames = { "System.Decimal", "System.Single", "System.Double" };
        /// <summary>
        /// Without a modifier the whole double range is allowed, so only the "is a number" checks
        /// apply.
        /// </summary>
        private double minValue = double.MinValue, maxValue = double.MaxValue;
        private string Validator;
        /// <summary>
        /// The placeholders are filled with string Replace rather than string.Format, because the
        /// braces in the script would otherwise be read as format items.
        /// </summary>
        private const string JavaScriptTemplate =
            "if(!isFinite(this.value)){alert('Not a valid number');return false;}" +
            " var v = Number(this.value); if(({0}>v)|(v>{1})){alert('Number out of range');return false;}" +
            " return true;";

        public FloatingTableAdapter(DbValidator validator, string ColumnName, string modifier) : base(validator, ColumnName, null) {
            string DataType = validator.ColumnDataType(ColumnName);
            bool FloatingType = false;
            for (int i = 0; i < FloatingTypeNames.Length; i++) {
                if (FloatingTypeNames[i] == DataType) {
                    FloatingType = true;
                    break;
                }
            }
            if (!FloatingType) {
                throw new ArgumentException(string.Format("Column [{0}] is not a floating point type (actual type: {1})", ColumnName, DataType));
            }
            // For example, "0,100" gives min 0 and max 100. Parts after the second comma are
            // ignored, and fewer than two parts throw.
            if (modifier != null) {
                string[] args = modifier.Split(",".ToCharArray());
                if (args.Length < 2) throw new ArgumentException("Modifier format: <minValue>,<maxValue>");
                if (!double.TryParse(args[0], out minValue)) throw new ArgumentException(string.Format("MinValue '{0}' is not a valid number", args[0]));
                if (!double.TryParse(args[1], out maxValue)) throw new ArgumentException(string.Format("MaxValue '{0}' is not a valid number", args[1]));
            }
            // The invariant culture keeps a period as the decimal separator in the script,
            // whatever the server's culture.
            Validator = JavaScriptTemplate.Replace("{0}", minValue.ToString(CultureInfo.InvariantCulture)).Replace("{1}", maxValue.ToString(CultureInfo.InvariantCulture));
        }

        public FloatingTableAdapter(DbValidator validator, string ColumnName) : this(validator, ColumnName, null) { }

        private string Displayed(object value) {
            return value == null ? "" : value.ToString();
        }

        public Control DisplayValue(object value) {
            Label label = new Label();
            label.Text = Displayed(value);
            return label;
        }

        public Control EditValue(object value) {
            return EditValue(value, false);
        }

        public Control EditValue(object value, bool Appending) {
            if (IsKey && !Appending || !IsWriteable) {
                return DisplayValue(value); // cannot edit key fields
            }

            TextBox tbox = new TextBox();
            tbox.Text = Displayed(value);
            tbox.Attributes.Add("onchange", Validator);
            return tbox;
        }

        public virtual string SaveValue(string setting, out string error) {
            error = "";
            // Blank input returns an empty string with no error.
            if (setting.Trim() == "") return "";

            double n;
            // A non-empty error means rejection, but the setting is returned unchanged either way,
            // so callers must check error. For example, with the range 0 to 100, "150" gives "150
            // is not in valid range 0 - 100".
            if (!double.TryParse(setting, out n)) {
                error = string.Format("{0} is not a valid number", setting);
            }
            else {
                if (n < minValue || n > maxValue)
                    error = string.Format("{0} is not in valid range {1} - {2}", setting, minValue, maxValue);
            }
            return setting;
        }
    }

    public class IntegerTableAdapter : TableAdapter, ITableAdapter {
        private string[] IntegerTypeNames = { "System.SByte", "System.Int16", "System.Int32", "System.Int64",  "System.Byte", "System.UInt16", "System.UInt32", "System.UInt64" };
        private long minValue = long.MinValue, maxValue = long.MaxValue;
        /// <summary>
        /// Only the modifier constructor sets this. Otherwise it stays 0, which TextBox.MaxLength
        /// treats as no limit.
        /// </summary>
        private int m_MaxWidth;
        private string Validator;
        private const string JavaScriptTemplate =
            "if(!isFinite(this.value)){alert('Not a valid number');return false;}" +
            " if(this.value.indexOf('.') != -1){alert('Not an integer');return false}" +
            " var v = Number(this.value); if(({0}>v)|(v>{1})){alert('Number out of range');return false;}" +
            " return true;";

        /// <summary>
        /// The allowed range comes from the column's CLR type. For example, an Int16 column allows
        /// -32768 to 32767 in the browser script and in SaveValue.
        /// </summary>
        public IntegerTableAdapter(DbValidator validator, string ColumnName)
            : base(validator, ColumnName, null) {
            string DataType = validator.ColumnDataType(ColumnName);
            switch (DataType) {
                case "System.SByte":
                    minValue = sbyte.MinValue;
                    maxValue = sbyte.MaxValue;
                    break;
                case "System.Int16":
                    minValue = Int16.MinValue;
                    maxValue = Int16.MaxValue;
                    break;
                case "System.Int32":
                    minValue = Int32.MinValue;
                    maxValue = Int32.MaxValue;
                    break;
                case "System.Int64":
                    break; // use defaults
                case "System.Byte":
                    minValue = Byte.MinValue;
                    maxValue = Byte.MaxValue;
                    break;
                case "System.UInt16":
                    minValue = UInt16.MinValue;
                    maxValue = UInt16.MaxValue;
                    break;
                case "System.UInt32":
                    minValue = UInt32.MinValue;
                    maxValue = UInt32.MaxValue;
                    break;
                // The maximum is capped at Int64.MaxValue because the limits are held as long.
                case "System.UInt64":
                    minValue = 0;
                    maxValue = Int64.MaxValue;
                    break;
                default:
                    throw new ArgumentException(string.Format("'{0}' is not an integer type", DataType));
            }
            Validator = JavaScriptTemplate.Replace("{0}", minValue.ToString()).Replace("{1}", maxValue.ToString());
        }

        /// <summary>
        /// Takes the range from the modifier instead of the column type. For example, "1,999" gives
        /// min 1, max 999 and a text box width of 3.
        /// </summary>
        public IntegerTableAdapter(DbValidator validator, string ColumnName, string modifier) : base(validator, ColumnName, null) {
            bool IntegerType = false;
            string DataType = validator.ColumnDataType(ColumnName);
            for (int i = 0; i < IntegerTypeNames.Length; i++) {
                if (IntegerTypeNames[i] == DataType) {
                    IntegerType = true;
                    break;
                }
            }
            if (!IntegerType) throw new ArgumentException(string.Format("Column [{0}] is not an integer type (actual type: {1})", ColumnName, DataType));
            string[] limits = modifier.Split(",".ToCharArray());
            if (limits.Length < 2) throw new ArgumentException("Modifier should be in form <minValue>,<maxValue>");
            if (!long.TryParse(limits[0], out minValue)) throw new ArgumentException(string.Format("MinValue setting '{0}' is not a valid integer", limits[0]));
            if (!long.TryParse(limits[1], out maxValue)) throw new ArgumentException(string.Format("MaxValue setting '{0}' is not a valid integer", limits[1]));
            // The width is the longer of the two limit strings as written, so "-50,50" allows 3
            // characters, enough for "-50".
            m_MaxWidth = Math.Max(limits[0].Length, limits[1].Length);  // that's all that will fit.
            Validator = JavaScriptTemplate.Replace("{0}", minValue.ToString()).Replace("{1}", maxValue.ToString());
        }

        private string Displayed(object value) {
            return value == null ? "" : value.ToString();
        }

        public Control DisplayValue(object value) {
            Label label = new Label();
            label.Text = Displayed(value);
            return label;
        }

        public Control EditValue(object value) {
            return EditValue(value, false);
        }

        public Control EditValue(object value, bool Appending) {
            if (IsKey && !Appending || !IsWriteable) {
                return DisplayValue(value); // cannot edit key fields
            }

            TextBox tbox = new TextBox();
            tbox.MaxLength = m_MaxWidth;
            tbox.Text = Displayed(value);
            tbox.Attributes.Add("onchange", Validator);
            return tbox;
        }

        public virtual string SaveValue(string setting, out string error) {
            error = "";
            // Blank input returns an empty string with no error, which DbValidator later turns
            // into Null.
            if (setting.Trim() == "") return "";

            long val;
            // long.TryParse rejects "3.5", whereas DbValidator.CheckValue would truncate it; the
            // setting is returned unchanged, with the error text showing whether it failed.
            if (!long.TryParse(setting, out val)) {
                error = string.Format("{0} is not a valid integer", setting);
            }
            else {
                if (val < minValue || val > maxValue)
                    error = string.Format("{0} is not in valid range {1} - {2}", setting, minValue, maxValue);
            }
            return setting;
        }
    }
}
