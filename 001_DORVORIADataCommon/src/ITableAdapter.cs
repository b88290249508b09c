using System.Web.UI;
using System.Web.UI.WebControls;

namespace DORVORIA.Data.Common
{
    /// <summary>
    /// Define methods for displaying and editing column values within a data table row
    /// </summary>
    public interface ITableAdapter
    {
        Control DisplayValue(object value);
        Control EditValue(object value);
        /// <summary>
        /// In the shown implementations, passing Appending as true lets key columns be edited while
        /// a new row is added.
        /// </summary>
        Control EditValue(object value, bool Appending);
        string SaveValue(string setting, out string error);
    }
}
