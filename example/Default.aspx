<%@ Page Language="C#" %>
<%@ Import Namespace="ASPNETChatControl" %>
<script runat="server">
    protected void Start_Click(object sender, EventArgs e)
    {
        ChatControl.StartSession(txtName.Text);
    }

    protected void Stop_Click(object sender, EventArgs e)
    {
        ChatControl.StopSession();
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Chat</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:TextBox ID="txtName" runat="server" />
        <asp:Button ID="btnStart" runat="server" Text="Start chat" OnClick="Start_Click" />
        <asp:Button ID="btnStop" runat="server" Text="Stop chat" OnClick="Stop_Click" />
        <chat:ChatControl ID="chat" runat="server" BotsEnabled="true" />
    </form>
</body>
</html>
