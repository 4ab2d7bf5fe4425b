// Client part of the EvnoLix Editor control: makes the editing area editable, runs the toolbar
// commands and drop-downs, opens the dialogs and copies the HTML into the hidden field on submit.
// The server renders, for an editor with client id ID: #ID (the editor), #ID_Toolbar (its tool
// controls: span.EvnoLixToolButton[Command], span[_IsRichDropDown][Command] with item spans
// [val][html][txt]), #ID_Area (the HTML) and #ID_Html (the hidden field posted back).

var EvnoLixEditors = {};
// The editor the last dialog was opened for; dialogs hand their result to EvnoLixEditor_InsertHtml.
var EvnoLixEditor_Active = null;

// Toolbar commands run through document.execCommand.
var EvnoLixEditor_ExecCommands = {
	undo: "undo", redo: "redo", cut: "cut", copy: "copy", paste: "paste",
	bold: "bold", italic: "italic", under: "underline", strike: "strikeThrough",
	superscript: "superscript", subscript: "subscript", unformat: "removeFormat",
	left: "justifyLeft", center: "justifyCenter", right: "justifyRight", justifyfull: "justifyFull",
	numlist: "insertOrderedList", bullist: "insertUnorderedList", indent: "indent", outdent: "outdent",
	unlink: "unlink", rule: "insertHorizontalRule", selectall: "selectAll",
	formatblock: "formatBlock", fontname: "fontName", fontsize: "fontSize"
};

// Commands that open a dialog page under <client files>/Dialogs/.
var EvnoLixEditor_Dialogs = {
	image: "InsertGallery.aspx",
	document: "FileBrowser.aspx",
	template: "TemplateBrowser.aspx"
};

function EvnoLixEditor_Init(id, options) {
	var area = document.getElementById(id + "_Area");
	if (!area) return;
	var editor = { id: id, area: area, hidden: document.getElementById(id + "_Html"), options: options, range: null };
	EvnoLixEditors[id] = editor;
	area.contentEditable = "true";

	// Keep the selection so a toolbar click or a dialog inserts where the user was.
	var keep = function () { EvnoLixEditor_KeepSelection(editor); };
	area.onkeyup = keep;
	area.onmouseup = keep;
	area.onblur = keep;

	var toolbar = document.getElementById(id + "_Toolbar");
	if (!toolbar) return;
	var buttons = toolbar.getElementsByTagName("span");
	for (var i = 0; i < buttons.length; i++) {
		var el = buttons[i];
		if (el.getAttribute("_IsRichDropDown") == "True") {
			EvnoLixEditor_InitDropDown(editor, el);
		}
		else if (el.className == "EvnoLixToolButton") {
			el.onmousedown = function () { return false; };
			el.onclick = (function (button) {
				return function () { EvnoLixEditor_Command(id, button.getAttribute("Command")); return false; };
			})(el);
		}
	}
}

// Turns a drop-down span into a select. Items nested in another item (tree drop-down) are
// indented; items with Selectable="False" are shown but cannot be chosen.
function EvnoLixEditor_InitDropDown(editor, span) {
	var select = document.createElement("select");
	select.title = span.title || "";
	var caption = document.createElement("option");
	caption.value = "";
	caption.text = span.getAttribute("Caption") || "";
	select.appendChild(caption);
	var tree = span.getAttribute("_IsTreeDropDown") == "True";
	var items = span.getElementsByTagName("span");
	for (var i = 0; i < items.length; i++) {
		var item = items[i];
		if (tree && i == 0) continue; // the root item of a tree drop-down is the caption
		var depth = 0;
		for (var p = item.parentNode; p && p != span; p = p.parentNode) depth++;
		var option = document.createElement("option");
		option.value = item.getAttribute("val") || "";
		option.text = new Array(tree ? depth : 1).join("\u00a0\u00a0") + (item.getAttribute("txt") || "");
		if (item.getAttribute("Selectable") == "False") option.disabled = true;
		select.appendChild(option);
	}
	var command = span.getAttribute("Command");
	select.onchange = function () {
		if (select.value != "") EvnoLixEditor_Command(editor.id, command, select.value);
		select.selectedIndex = 0;
	};
	span.style.display = "none";
	span.parentNode.insertBefore(select, span);
}

function EvnoLixEditor_KeepSelection(editor) {
	var sel = window.getSelection ? window.getSelection() : null;
	if (sel && sel.rangeCount > 0) {
		var range = sel.getRangeAt(0);
		if (editor.area.contains(range.commonAncestorContainer)) editor.range = range.cloneRange();
	}
}

function EvnoLixEditor_RestoreSelection(editor) {
	editor.area.focus();
	if (editor.range && window.getSelection) {
		var sel = window.getSelection();
		sel.removeAllRanges();
		sel.addRange(editor.range);
	}
}

// Runs a toolbar command on the editor with the given client id.
function EvnoLixEditor_Command(id, command, value) {
	var editor = EvnoLixEditors[id];
	if (!editor || !command) return;
	var name = command.toLowerCase();
	if (EvnoLixEditor_Dialogs[name]) {
		EvnoLixEditor_OpenDialog(id, EvnoLixEditor_Dialogs[name]);
		return;
	}
	EvnoLixEditor_RestoreSelection(editor);
	if (name == "link") {
		var url = window.prompt(editor.options.promptUrl, "http://");
		if (url) document.execCommand("createLink", false, url);
	}
	else if (EvnoLixEditor_ExecCommands[name]) {
		document.execCommand(EvnoLixEditor_ExecCommands[name], false, value == null ? null : value);
	}
	EvnoLixEditor_KeepSelection(editor);
	EvnoLixEditor_Save(id);
}

// Opens a dialog page with the editor's query (setting=<culture>;<key>&Theme=<theme>).
function EvnoLixEditor_OpenDialog(id, page) {
	var editor = EvnoLixEditors[id];
	EvnoLixEditor_Active = id;
	var url = editor.options.dialogs + page + "?" + editor.options.query;
	window.open(url, "EvnoLixEditorDialog", "width=760,height=560,resizable=yes,scrollbars=yes");
}

// Called by a dialog (window.opener.EvnoLixEditor_InsertHtml(html)) to insert its result.
function EvnoLixEditor_InsertHtml(html, id) {
	var editor = EvnoLixEditors[id || EvnoLixEditor_Active];
	if (!editor || !html) return;
	EvnoLixEditor_RestoreSelection(editor);
	if (!document.execCommand("insertHTML", false, html)) {
		editor.area.innerHTML += html;
	}
	EvnoLixEditor_KeepSelection(editor);
	EvnoLixEditor_Save(editor.id);
}

// Copies the area's HTML into the hidden field that posts it back (also run on submit).
function EvnoLixEditor_Save(id) {
	var editor = EvnoLixEditors[id];
	if (editor && editor.hidden) editor.hidden.value = editor.area.innerHTML;
	return true;
}
