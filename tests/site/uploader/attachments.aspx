<%@ Page Language="C#" %>
<%@ Register TagPrefix="EvnoLix" Namespace="EvnoLix" Assembly="EvnoLix" %>
<html>
<head><title>UploadAttachments</title></head>
<body>
<form id="form1" runat="server">
	<EvnoLix:UploadAttachments ID="Attachments1" runat="server" />
	<asp:Button ID="Refresh" runat="server" Text="Refresh" />
</form>
</body>
</html>
