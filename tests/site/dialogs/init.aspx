<%@ Page Language="C#" Inherits="EvnoLix.EditorUtilityPage" %>
<script runat="server">
	void Page_Init(object sender, EventArgs e)
	{
		Result.Text = "[init]";
	}
</script>
<!DOCTYPE html>
<html>
<head><title>Init</title></head>
<body>
	<p id="result"><asp:Literal ID="Result" runat="server" EnableViewState="false" /></p>
</body>
</html>
