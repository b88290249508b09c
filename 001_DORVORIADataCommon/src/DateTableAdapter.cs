/*
 * Handles one DateTime column in web forms: it shows the value as a short-date label, offers a
 * textbox for editing, and checks typed text before it is saved. An optional "min,max" modifier
 * sets an inclusive range. SaveValue enforces that range on the server, and it is also written
 * into a client-side onchange script so the browser rejects bad dates before posting. Column facts
 * such as IsKey and IsWriteable come from the TableAdapter base.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DORVORIA.Data.Common
{
    public class DateTableAdapter : TableAdapter, ITableAdapter
    {
        /// <summary>
        /// Placeholders are filled with string.Replace, not string.Format, because the braces of
        /// the script's blocks would make Format throw.
        /// </summary>
        private const string JavaScriptValidateTemplate =
"if (this.value == '') {return true;} " +
"var d = new Date(this.value); " +
"if (d.toString()=='Invalid Date') {alert('Invalid date');return false;} " +
"var min = new Date('{0}'); " +
"var max = new Date('{1}'); " +
"if (min>d | d>max){alert('Date out of range');return false;} " +
"return true;";

        private string Validator;
        protected DateTime minDate = DateTime.MinValue;
        protected DateTime maxDate = DateTime.MaxValue;

        public DateTableAdapter(DbValidator validator, string ColumnName)
            : base(validator, ColumnName, typeof(DateTime))
        {
            // With no range, minDate and maxDate keep the full DateTime limits and the textbox
            // gets no validation script.
            Validator = null;
        }

        public DateTableAdapter(DbValidator validator, string ColumnName, string modifier)
            : this(validator, ColumnName)
        {
            // Example: "1/1/2000,12/31/2030" gives a two-part range; parts after the second are
            // ignored, and fewer than two throw.
            string[] range = modifier.Split(",".ToCharArray());
            if (range.Length < 2) throw new ArgumentException("Modifier format: <minDate>,<maxDate>");
            if (!DateTime.TryParse(range[0], out minDate)) throw new ArgumentException(string.Format("MinDate '{0}' is not a valid date or time", range[0]));
            if (!DateTime.TryParse(range[1], out maxDate)) throw new ArgumentException(string.Format("MaxDate '{0}' is not a valid date or time", range[1]));
            if (maxDate < minDate) throw new ArgumentException(string.Format("MaxDate '{0}' is before MinDate '{1}'", range[1], range[0]));
            // The bounds are written into the script with DateTime.ToString() in the server's
            // current culture, for the browser's Date constructor to parse.
            Validator = JavaScriptValidateTemplate.Replace("{0}", minDate.ToString()).Replace("{1}", maxDate.ToString());
        }

        private string DisplayedText(object value)
        {
            // DateTime values use the culture's short date pattern; null becomes an empty string
            // and anything else uses its own ToString.
            if (value is DateTime) return ((DateTime)value).ToString("d");
            value = value == null ? "" : value;
            return value.ToString().ToString();
        }

        public Control DisplayValue(object value)
        {
            Label c = new Label();
            c.Text = DisplayedText(value);
            return c;
        }

        public Control EditValue(object value) { return EditValue(value, false); }
        public Control EditValue(object value,bool Appending)
        {
            // Reads as (IsKey && !Appending) || !IsWriteable: key columns become editable only
            // while a new row is being appended, and read-only columns never do.
            if (IsKey && !Appending || !IsWriteable) return DisplayValue(value);
            TextBox c = new TextBox();
            c.Text = DisplayedText(value);
            c.MaxLength = 10;
            c.Attributes.Add("onchange", Validator);
            return c;
        }

        public virtual string SaveValue(string setting, out string error)
        {
            error = "";
            // Blank or whitespace-only input is accepted as an empty value with no error.
            if (setting.Trim() == "") return "";
            DateTime input;
            if (!DateTime.TryParse(setting, out input))
            {
                error = string.Format("{0} is not a valid date/time", setting);
            }
            else
            {
                if (input < minDate || input > maxDate) error = string.Format("{0} is not in valid date range {1} - {2}", setting, minDate, maxDate);
            }
            // The original text is returned even on failure; callers must test error, which stays
            // empty only when the text parsed and fell inside the inclusive range.
            return setting;
        }
    }
}
