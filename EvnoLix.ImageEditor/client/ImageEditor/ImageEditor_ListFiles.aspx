<%@ Page Language="C#" EnableViewState="false" EnableSessionState="false" ContentType="text/javascript" %>
<script runat="server">
	// The open dialog's file list: ?path=<folder under the graphics folder>&idname=<list id>&GID=<session>
	// answers ClearFiles(...); AddFilesFiles(...); for each image in that folder.
	protected void Page_Load(object sender, EventArgs e)
	{
		new EvnoLix.ImageEditor.ListFiles(Request.QueryString["path"] ?? "", Request.QueryString["idname"] ?? "", Request.QueryString["GID"] ?? "");
	}
</script>
