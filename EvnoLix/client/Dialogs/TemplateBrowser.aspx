<%@ Page Language="C#" Inherits="EvnoLix.Dialogs.TemplateBrowserPage" %>
<%@ Register TagPrefix="EL" Namespace="EvnoLix" Assembly="EvnoLix" %>
<!DOCTYPE html>
<html>
<head>
	<title>Templates</title>
	<link rel="stylesheet" type="text/css" href="Dialog.css" />
	<script type="text/javascript" src="Dialog.js"></script>
	<script type="text/javascript">
		// A chosen template: its URL and HTML, shown in the preview.
		function RowSelected(row) {
			$id("TargetUrl").value = row.getAttribute("url");
			var code = row.getAttribute("htmlcode") || "";
			$id("hiddenHTML").value = code;
			$id("preview").innerHTML = code;
		}
		// New template: the server checks the permission and refreshes the list.
		function NewTemplate_Click() {
			return true;
		}
		// The second pencil hands the template to the editor to be edited.
		function EditImg_click(img) {
			var row = RowOf(img);
			if (window.event) window.event.cancelBubble = true;
			ReturnToEditor(row.getAttribute("htmlcode") || "");
		}
	</script>
</head>
<body>
<form id="form1" runat="server">
	<input type="hidden" id="hiddenHTML" runat="server" />
	<input type="hidden" id="hiddenDirectory" runat="server" />
	<input type="hidden" id="hiddenFile" runat="server" />
	<input type="hidden" id="hiddenAlert" runat="server" />
	<input type="hidden" id="hiddenActionData" runat="server" />
	<input type="hidden" id="hiddenAction" runat="server" enableviewstate="false" onserverchange="hiddenAction_ServerChange" />
	<input type="hidden" id="TargetUrl" runat="server" />
	<div class="toolbar">
		Folder: <asp:Label ID="FolderDescription" runat="server" />
		<asp:ImageButton ID="NewTemplate" runat="server" ImageUrl="Load.ashx?type=image&amp;file=newtemplate.gif" AlternateText="New template" ToolTip="New template" OnClick="NewTemplate_Click" />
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
				<asp:TableHeaderCell />
			</asp:TableHeaderRow>
		</asp:Table>
	</div>
	<div id="preview" class="preview"></div>
	<div class="toolbar"><EL:Uploader ID="InputFile" runat="server" /></div>
	<div class="buttons">
		<input type="button" value="[[OK]]" onclick="ReturnToEditor($id('hiddenHTML').value)" />
		<input type="button" value="[[Cancel]]" onclick="window.close()" />
	</div>
</form>
</body>
</html>
