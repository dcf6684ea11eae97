<%@ Application Language="C#" %>
<%@ Import Namespace="System.Configuration" %>
<%@ Import Namespace="ASPNETChatControl" %>
<%@ Import Namespace="ASPNETChatControl.Bots" %>
<script runat="server">
    void Application_Start(object sender, EventArgs e)
    {
        ChatControl.AddBot(new EchoBot());
        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["ASPNETChatControl.DAL.SqlServer.DSN"]))
        {
            ChatControl.DataProvider = new ASPNETChatControl.DAL.SqlServer.SqlDataProvider();
        }
    }
</script>
