<%@ Page Language="C#" Inherits="EvnoLix.Dialogs.InsertGalleryFrame" AutoEventWireup="false" %>
<%@ Register TagPrefix="EL" Namespace="EvnoLix" Assembly="EvnoLix" %>
<%@ Register TagPrefix="ELD" Namespace="EvnoLix.Dialogs" Assembly="EvnoLix" %>
<!DOCTYPE html>
<html>
<head>
	<title>Image gallery</title>
	<link rel="stylesheet" type="text/css" href="Dialog.css" />
	<script type="text/javascript">
		// A click on a thumbnail hands the image to the editor that opened the gallery.
		function SelectImage(url) {
			var w = window.opener || (window.parent != window ? window.parent : null);
			if (w && w.EvnoLixEditor_InsertHtml)
				w.EvnoLixEditor_InsertHtml('<img src="' + url.replace(/"/g, "&quot;") + '" alt="" />');
			window.close();
		}
		window.onload = function () {
			var alertbox = document.getElementById("hiddenAlert");
			if (alertbox.value) { alert(alertbox.value); alertbox.value = ""; }
		};
	</script>
</head>
<body>
<form id="form1" runat="server">
	<input type="hidden" id="hiddenAlert" runat="server" />
	<div class="toolbar">
		Folder: <asp:Label ID="FolderDescription" runat="server" />
	</div>
	<asp:Table ID="FoldersAndFiles" runat="server" />
	<div class="toolbar">
		Size <asp:DropDownList ID="cbThumbSize" runat="server" AutoPostBack="true" />
		Columns <asp:DropDownList ID="cbColumns" runat="server" AutoPostBack="true" />
		Rows <asp:DropDownList ID="cbRows" runat="server" AutoPostBack="true" />
		Type <asp:DropDownList ID="cbTypes" runat="server" AutoPostBack="true" />
		<asp:DropDownList ID="cbSorts" runat="server" AutoPostBack="true" />
	</div>
	<div class="list" style="height:320px">
		<ELD:ThumbList ID="ThumbList1" runat="server" />
	</div>
	<asp:Label ID="StatusMessage" runat="server" />
	<div class="toolbar"><EL:Uploader ID="myuploadFile" runat="server" /></div>
	<div class="buttons"><input type="button" value="[[Cancel]]" onclick="window.close()" /></div>
</form>
</body>
</html>
