<%@ Page Language="C#" Inherits="EvnoLix.Dialogs.FileBrowserPage" EnableEventValidation="true" %>
<%@ Register TagPrefix="EL" Namespace="EvnoLix" Assembly="EvnoLix" %>
<!DOCTYPE html>
<html>
<head>
	<title>File browser</title>
	<link rel="stylesheet" type="text/css" href="Dialog.css" />
	<script type="text/javascript" src="Dialog.js"></script>
	<script type="text/javascript">
		// The pencil of a row renames it.
		function EditImg_click(img) { RenImg_click(img); }
		// The chosen file goes into the editor as a link (an image as an image).
		function InsertFile() {
			var url = $id("TargetUrl").value;
			if (!url) return;
			var name = url.substr(url.lastIndexOf("/") + 1);
			if (/\.(jpe?g|gif|png|bmp)$/i.test(url))
				ReturnToEditor('<img src="' + HtmlEncode(url) + '" alt="' + HtmlEncode(name) + '" />');
			else
				ReturnToEditor('<a href="' + HtmlEncode(url) + '">' + HtmlEncode(name) + '</a>');
		}
		function RowSelected(row) {
			var url = row.getAttribute("url");
			$id("TargetUrl").value = url;
			var preview = $id("preview"), code = row.getAttribute("htmlcode");
			preview.innerHTML = "";
			if (code != null) {
				var pre = document.createElement("pre");
				pre.appendChild(document.createTextNode(code));
				preview.appendChild(pre);
			} else if (/\.(jpe?g|gif|png|bmp)$/i.test(url)) {
				var img = document.createElement("img");
				img.src = url;
				img.style.maxHeight = "130px";
				preview.appendChild(img);
			}
		}
	</script>
</head>
<body>
<form id="form1" runat="server">
	<input type="hidden" id="hiddenDirectory" runat="server" />
	<input type="hidden" id="hiddenFile" runat="server" />
	<input type="hidden" id="hiddenAlert" runat="server" />
	<input type="hidden" id="hiddenActionData" runat="server" />
	<input type="hidden" id="hiddenAction" runat="server" enableviewstate="false" onserverchange="hiddenAction_ServerChange" />
	<div class="toolbar">
		Folder: <asp:Label ID="FolderDescription" runat="server" />
		<asp:ImageButton ID="CreateDir" runat="server" ImageUrl="Load.ashx?type=image&amp;file=newfolder.gif" AlternateText="New folder" ToolTip="New folder" OnClick="CreateDir_Click" />
		<asp:ImageButton ID="Copy" runat="server" ImageUrl="Load.ashx?type=image&amp;file=copy.gif" AlternateText="Copy" ToolTip="Copy" OnClick="Copy_Click" />
		<asp:ImageButton ID="Move" runat="server" ImageUrl="Load.ashx?type=image&amp;file=move.gif" AlternateText="Move" ToolTip="Move" OnClick="Move_Click" />
		<asp:ImageButton ID="Delete" runat="server" ImageUrl="Load.ashx?type=image&amp;file=delete.gif" AlternateText="Delete" ToolTip="Delete" OnClick="Delete_Click" />
		<asp:ImageButton ID="DoRefresh" runat="server" CssClass="dialogButton" ImageUrl="Load.ashx?type=image&amp;file=refresh.gif" AlternateText="Refresh" ToolTip="Refresh" OnClick="DoRefresh_Click" />
	</div>
	<div class="list">
		<asp:Table ID="FoldersAndFiles" runat="server">
			<asp:TableHeaderRow>
				<asp:TableHeaderCell />
				<asp:TableHeaderCell />
				<asp:TableHeaderCell Text="Name" />
				<asp:TableHeaderCell Text="Size" />
				<asp:TableHeaderCell />
			</asp:TableHeaderRow>
		</asp:Table>
	</div>
	<div id="preview" class="preview"></div>
	<div class="toolbar"><EL:Uploader ID="InputFile" runat="server" /></div>
	<div class="buttons">
		URL: <input type="text" id="TargetUrl" runat="server" style="width:300px" />
		<input type="button" value="[[OK]]" onclick="InsertFile()" />
		<input type="button" value="[[Cancel]]" onclick="window.close()" />
	</div>
</form>
</body>
</html>
