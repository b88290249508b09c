<%@ Page Language="C#" %>
<%@ Register Assembly="Common" Namespace="DORVORIA.Data.Common" TagPrefix="dv" %>
<%@ Import Namespace="DORVORIA.Data.Common" %>
<script runat="server">
    // The status column is edited from a fixed list of codes
    [CustomTableAdapter("Parts", "Status", Modifiers = "OS|BS|FA|GL")]
    public class StatusAdapter : LookupListAdapter {
        public StatusAdapter(DbValidator validator, string column, string modifier) : base(validator, column, modifier) { }
    }

    // The category column is edited from the Categories table and shows its description
    [CustomTableAdapter("Parts", "Category", Modifiers = "Select [Description], [Code] From [Categories]")]
    public class CategoryAdapter : LookupTableAdapter {
        public CategoryAdapter(DbValidator validator, string column, string modifier) : base(validator, column, modifier) { }
    }

    void Page_Load(object sender, EventArgs e) {
        et.CallingAssembly = GetType().Assembly;
        et.ConnectionString = "Data Source=" + Server.MapPath("~/Parts.db");
        et.DataProvider = "System.Data.OleDb";
        et.TableName = "Parts";
        et.TableSQL = "Select * From [Parts] Order By [PartNo]";
    }

    void Page_PreRender(object sender, EventArgs e) {
        lastError.Text = et.LastError;
    }
</script>
<html>
<head><title>Parts</title></head>
<body>
<form id="form1" runat="server">
<dv:EditTable ID="et" runat="server" RowsPerPage="8" />
<p><asp:Label ID="lastError" runat="server" ForeColor="Red" EnableViewState="false" /></p>
</form>
</body>
</html>
