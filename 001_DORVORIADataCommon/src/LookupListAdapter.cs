using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DORVORIA.Data.Common
{
    /// <summary>
    /// Provides a DropDownList list of options
    /// for editing a column with a list of standard answers
    /// </summary>
    /// <remarks>
    /// The lists of options <i><u>must</u> </i> be provided as a <i> modifier</i> to the method. The 
    /// LookupListAdapter class checks that the domain of the column is defined as a LookupList
    /// and requires the modifier to be provided as part of the DomainAttributes table.
    /// 
    /// The options are defined as a string delimiting each option with a the vertical bar character "|". 
    /// As an example the options for the LeaseTo column
    /// are defined as "OS|BS|FA|GL". 
    /// </remarks>
    public class LookupListAdapter : TableAdapter , ITableAdapter
    {
        /// <summary>
        /// Array of legal values defined by a modifier
        /// </summary>
        private string[] LegalValues;

        /// <summary>
        /// Anonymous constructor
        /// </summary>
        /// <param name="validator"></param>
        /// <param name="ColumnName"></param>
        /// <param name="modifier"></param>
        public LookupListAdapter(DbValidator validator, string ColumnName, string modifier) :
            base(validator, ColumnName, null)
        {
            // Splitting "OS|BS|FA|GL" gives four options. An empty segment, as in "A||B" or a
            // trailing bar, becomes a blank option.
            LegalValues = modifier.Split("|".ToCharArray());
        }

        /// <summary>
        /// Retruns a Lable control displaying a requested value
        /// </summary>
        /// <param name="value">Value proposed for display</param>
        /// <returns>Label containing a reference to the value</returns>
        public Control DisplayValue(object value)
        {
            Label c = new Label();
            c.Text = "&nbsp;";
            // A null or DBNull value shows a non-breaking space so that the label still renders.
            if (value is DBNull || value == null) return c;
            c.Text = value.ToString();
            return c;
        }

        /// <summary>
        /// Returns a DropDownList control
        /// </summary>
        /// <param name="value">Value to initially select as a default</param>
        /// <returns>DropDownList</returns>
        public Control EditValue(object value) { return EditValue(value, false); }
        public Control EditValue(object value,bool Appending)
        {
            if (IsKey && !Appending || !IsWriteable)
            {
                return DisplayValue(value);
            }
            DropDownList c = new DropDownList();
            foreach (string s in LegalValues)
            {
                ListItem li = new ListItem(s,s);
                // Matching ignores case. If no option matches, no item is marked Selected and the
                // first option shows.
                if (value != null && value.ToString().ToLower() == s.ToLower()) li.Selected = true;
                c.Items.Add(li);
            }
            return c;
        }

        /// <summary>
        /// Returns the validated string
        /// </summary>
        /// <param name="setting">Value of the WebControl</param>
        /// <param name="error">Error message associated with an invalid column value</param>
        /// <returns>Acceptable value; the same as the input value <i>setting</i></returns>
        public virtual string SaveValue(string setting, out string error)
        {
            error = "";
            // The setting is not checked against LegalValues, so any text is returned with an
            // empty error.
            return setting;
        }
    }
}
