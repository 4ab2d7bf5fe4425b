// Page functions of the file and template browsers (the server's code calls them by name)
// and the hand-back of the chosen value to the editor window that opened the dialog.

function $id(id) { return document.getElementById(id); }

// Hands the chosen HTML to the editor window that opened the dialog (editor.js inserts it
// with EvnoLixEditor_InsertHtml) and closes the dialog.
function ReturnToEditor(html) {
	var w = window.opener || (window.parent != window ? window.parent : null);
	if (w && w.EvnoLixEditor_InsertHtml)
		w.EvnoLixEditor_InsertHtml(html);
	window.close();
}

function HtmlEncode(text) {
	return String(text).replace(/&/g, "&amp;").replace(/</g, "&lt;").replace(/>/g, "&gt;").replace(/"/g, "&quot;");
}

// Posts an action that hiddenAction_ServerChange carries out.
function PostAction(action, data) {
	$id("hiddenAction").value = action;
	$id("hiddenActionData").value = data;
	document.forms[0].submit();
}

function SelectedCount() {
	var n = 0, boxes = document.getElementsByTagName("input");
	for (var i = 0; i < boxes.length; i++)
		if (boxes[i].type == "checkbox" && boxes[i].checked) n++;
	return n;
}

function RowOf(el) {
	while (el && el.tagName != "TR") el = el.parentNode;
	return el;
}

function CreateDir_click() {
	var name = prompt("Name of the new folder:", "");
	if (!name) return false;
	$id("hiddenActionData").value = name;
	return true;
}

function AskTarget(verb) {
	if (SelectedCount() == 0) { alert("Select the items to " + verb + " first."); return false; }
	var target = prompt(verb.charAt(0).toUpperCase() + verb.substr(1) + " the selected items to folder:", $id("hiddenDirectory").value);
	if (target == null) return false;
	$id("hiddenActionData").value = target;
	return true;
}

function Copy_click() { return AskTarget("copy"); }
function Move_click() { return AskTarget("move"); }

function Delete_click() {
	if (SelectedCount() == 0) { alert("Select the items to delete first."); return false; }
	return confirm("Delete the selected items?");
}

// Rename: the data is isdir:path:newname.
function RenImg_click(img) {
	var row = RowOf(img);
	var name = prompt("New name:", row.getAttribute("text"));
	if (window.event) window.event.cancelBubble = true;
	if (!name || name == row.getAttribute("text")) return;
	PostAction("rename", (row.getAttribute("isdir") == "true") + ":" + row.getAttribute("path") + ":" + name);
}

function row_click(row) {
	if (row.getAttribute("disabled") || /aspNetDisabled/.test(row.className)) return;
	if (row.getAttribute("isdir") == "true") {
		PostAction("changedir", row.getAttribute("path"));
		return;
	}
	var rows = row.parentNode.childNodes;
	for (var i = 0; i < rows.length; i++)
		if (rows[i].className) rows[i].className = rows[i].className.replace(" selected", "");
	row.className += " selected";
	if (window.RowSelected) RowSelected(row);
}

window.onload = function () {
	var alertbox = $id("hiddenAlert");
	if (alertbox && alertbox.value) { alert(alertbox.value); alertbox.value = ""; }
	$id("hiddenAction") && ($id("hiddenAction").value = "");
};
