<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Chat options</title>
</head>
<body>
    <form id="form1" runat="server">
        <chat:ChatControl ID="chat" runat="server" IncludeJqueryLibs="false" IncludeDefaultTheme="false"
            LiteralsJsonFile="~/custom-literals.json" HideOfflineUsers="true" DefaultContactsWindowState="Minimized" />
    </form>
</body>
</html>
