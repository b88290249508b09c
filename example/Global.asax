<%@ Application Language="C#" %>
<script runat="server">
    // The Access stand-in (stubs/) takes the place of Mono's own System.Data.OleDb provider
    void Application_Start(object sender, EventArgs e) {
        AccessStandIn.AccessFactory.Register();
    }
</script>
