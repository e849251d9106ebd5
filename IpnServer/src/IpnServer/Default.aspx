<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="IpnServer._Default" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
    <title>Infralution IPN Server</title>
</head>
<body>
    <form id="form1" runat="server">
        <h1>Infralution IPN Server</h1>
        <asp:Label ID="lblEvaluation" runat="server" Text="This is an evaluation version of Infralution IPN Server." />
    </form>
</body>
</html>
