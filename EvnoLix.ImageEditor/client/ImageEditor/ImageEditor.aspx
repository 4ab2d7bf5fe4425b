<%@ Page Language="C#" EnableViewState="false" Inherits="EvnoLix.EditorUtilityPage" %>
<%@ Register TagPrefix="EvnoLix" Namespace="EvnoLix.ImageEditor" Assembly="EvnoLix.ImageEditor" %>
<script runat="server">
	// The image editor as a dialog: ?url=<image url> opens that image; OK (do_insert) saves it
	// and hands its URL back to the opener, Cancel (do_cancel) closes.
	protected void Page_Load(object sender, EventArgs e)
	{
		Editor1.TempImagePath = "~/App_Data/ImageEditorTemp";
		Editor1.GraphicsPath = "~/";
		if (Request.QueryString["url"] != null)
			Editor1.ImageUrl = Request.QueryString["url"];
		Editor1.QueryString = Request.QueryString.ToString();
	}
</script>
<!DOCTYPE html>
<html>
<head>
	<title>Image editor</title>
	<style>
		body { font: 12px sans-serif; }
		.EvnoLixButton { border: 1px solid #a0a0a0; cursor: pointer; }
		.EvnoLixButtonActive { border: 1px solid #000000; background-color: #c0d0f0; }
		.EvnoLixDialog { position: absolute; top: 40px; left: 60px; z-index: 20; background: #f0f0f0; border: 1px solid #808080; padding: 8px; }
	</style>
</head>
<body>
	<form id="form1" runat="server">
		<EvnoLix:ImageEditor ID="Editor1" runat="server" Width="500px" Height="360px" />
	</form>
</body>
</html>
