<%@ Page Language="C#" %>
<%@ Register TagPrefix="EvnoLix" Namespace="EvnoLix" Assembly="EvnoLix" %>
<script runat="server">
	void Persisted1_FileChanged(object sender, EvnoLix.PersistedFileEventArgs args)
	{
		Result.Text = "[changed:" + args.File.FileName + "]";
	}
</script>
<html>
<head><title>UploadPersistedFile</title></head>
<body>
<form id="form1" runat="server">
	<EvnoLix:UploadPersistedFile ID="Persisted1" runat="server" OnFileChanged="Persisted1_FileChanged" />
	<div id="result"><asp:Literal ID="Result" runat="server" EnableViewState="false" /></div>
	<asp:Button ID="Refresh" runat="server" Text="Refresh" />
</form>
</body>
</html>
