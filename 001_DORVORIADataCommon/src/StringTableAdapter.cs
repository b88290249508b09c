/*
 * Adapts a string database column to ASP.NET Web Forms controls. The constructor caches the
 * column's data length from the validator. DisplayValue renders an HTML-encoded label, EditValue
 * returns a text box capped at that length or falls back to the label, and SaveValue returns the
 * text unchanged with an empty error.
 */
using System.Data.Common;
using System.Web;
using System.Web.UI;
using System.Web.SessionState;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace DORVORIA.Data.Common {
    public class StringTableAdapter : TableAdapter, ITableAdapter {
        private int m_MaxLength;

        public StringTableAdapter(DbValidator validator, string ColumnName)
            : base(validator, ColumnName, typeof(string)) {
            m_MaxLength = validator.ColumnDataLength(ColumnName);
        }

        public Control DisplayValue(object value) {
            Label label = new Label();
            // Any non-string value, null included, shows a non-breaking space so the cell keeps
            // its height.
            if (value is string) label.Text = HttpUtility.HtmlEncode((string)value); else label.Text = "&nbsp;";
            return label;
        }

        public Control EditValue(object value) {
            return EditValue(value, false);
        }

        public Control EditValue(object value, bool Appending) {
            // Because && binds tighter than ||, a non-writeable column stays read-only even when
            // appending.
            if (IsKey && !Appending || !IsWriteable) return DisplayValue(value); //cannot edit key fields

            TextBox tbox = new TextBox();
            if (value is string) tbox.Text = (string)value; else tbox.Text = "";
            tbox.MaxLength = m_MaxLength;
            return tbox;
        }

        public virtual string SaveValue(string setting, out string error) {
            error = "";
            return setting;
        }
    }
}
