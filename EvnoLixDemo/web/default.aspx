<%@ Page Language="C#" AutoEventWireup="true" Inherits="EvnoLixDemo._Default" %>
<%@ Register TagPrefix="EvnoLix" Namespace="EvnoLix" Assembly="EvnoLix" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>EvnoLix demo</title>
</head>
<body>
    <form id="form1" runat="server">
        <EvnoLix:Editor ID="Editor1" runat="server" />
        <asp:Button ID="Button1" runat="server" Text="Submit" OnClick="Button1_Click" />
        <asp:Label ID="Label1" runat="server" />
    </form>
</body>
</html>
