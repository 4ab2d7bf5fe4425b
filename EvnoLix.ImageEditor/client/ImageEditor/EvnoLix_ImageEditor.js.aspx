<%@ Page Language="C#" ContentType="text/javascript" EnableViewState="false" EnableSessionState="false" %>
// Script of the image editor (EvnoLix.ImageEditor.ImageEditor). The control renders the toolbars,
// the image (<id>image), the selection frame (<id>selectedarea) and the variables <id>fromx, <id>fromy,
// <id>tox, <id>toy, <id>points, <id>selected, <id>gid; each change is asked from ImageEditor_ShowImage.aspx,
// which answers the new image.

var ie_editors = {};

function ie_el(id) { return document.getElementById(id); }

function initializeEditor(id, url)
{
	ie_editors[id] = { filepath: url, tool: 'select', zoom: 1, w: 0, h: 0, bold: 0, italic: 0, under: 0, down: false };
	var img = ie_el(id + 'image');
	img.ondragstart = function () { return false; };
	ie_el(id + 'workarea').style.position = 'relative';
	ie_el(id + 'selectedarea').style.pointerEvents = 'none';
	DoAction('select', id);
	ie_send(id, '', '');
}

// asks for action on the working copy and shows the answered image; then(status) afterwards
function ie_send(id, action, extra, then)
{
	var s = ie_editors[id], img = ie_el(id + 'image');
	var url = 'ImageEditor_ShowImage.aspx?drawid=' + encodeURIComponent(id) + '&filepath=' + encodeURIComponent(s.filepath) +
		'&action=' + action + '&GID=' + window[id + 'gid'] + (extra || '') + '&t=' + new Date().getTime();
	XmlHttpGetBlob(url, function (blob, status)
	{
		if (status != 200)
		{
			alert('The image editor could not do "' + action + '" (' + status + ').');
			if (then) then(status);
			return;
		}
		var src = URL.createObjectURL(blob), im = new Image();
		im.onload = function ()
		{
			s.w = im.width;
			s.h = im.height;
			img.src = src;
			ie_zoom(id);
			if (then) then(status);
		};
		im.src = src;
	});
}

function ie_zoom(id)
{
	var s = ie_editors[id], img = ie_el(id + 'image');
	img.style.width = Math.round(s.w * s.zoom) + 'px';
	img.style.height = Math.round(s.h * s.zoom) + 'px';
	ie_hidesel(id);
}

// the selection as query values, '' when nothing is selected
function ie_sel(id)
{
	return window[id + 'selected'] ? ie_coords(id) : '';
}

function ie_coords(id)
{
	return '&fromx=' + window[id + 'fromx'] + '&fromy=' + window[id + 'fromy'] + '&tox=' + window[id + 'tox'] + '&toy=' + window[id + 'toy'];
}

function ie_pen(id)
{
	return '&color=' + encodeURIComponent(ie_el(id + 'color').value) + '&penwidth=' + ie_el(id + 'penwidth').value;
}

// the graphics folder's URL (the control's GraphicsPath), where ListFiles lists and save writes
function ie_dir(id)
{
	return decodeURIComponent((window[id + 'graphicpath'] || '%2f').replace(/\+/g, ' '));
}

// the open file's name relative to the graphics folder
function ie_name(id)
{
	var path = ie_editors[id].filepath, dir = ie_dir(id);
	if (path.indexOf(dir) == 0)
		return path.substring(dir.length);
	return path.substring(path.lastIndexOf('/') + 1) || 'image.png';
}

function ie_button(id, cmd, on)
{
	var b = ie_el(id + '_' + cmd);
	if (b) b.className = on ? 'EvnoLixButton EvnoLixButtonActive' : 'EvnoLixButton';
}

function DoAction(cmd, id)
{
	var s = ie_editors[id];
	switch (cmd)
	{
		case 'zoomin': s.zoom *= 1.25; ie_zoom(id); break;
		case 'zoomout': s.zoom /= 1.25; ie_zoom(id); break;
		case 'actualsize': s.zoom = 1; ie_zoom(id); break;
		case 'bestfit':
			var area = ie_el(id + 'workarea');
			s.zoom = Math.min((area.clientWidth - 12) / s.w, (area.clientHeight - 12) / s.h);
			ie_zoom(id);
			break;
		case 'bold': case 'italic': case 'under':
			s[cmd] = s[cmd] ? 0 : 1;
			ie_button(id, cmd, s[cmd]);
			break;
		case 'select': case 'drawline': case 'text': case 'pen': case 'erase':
		case 'drawtransparentrectangle': case 'drawtransparentellipse': case 'drawrectangle': case 'drawellipse':
			ie_button(id, s.tool, false);
			s.tool = cmd;
			ie_button(id, cmd, true);
			ie_el(id + 'currentbutton').value = cmd;
			window[id + 'selected'] = false;
			ie_hidesel(id);
			break;
		case 'new':
			ie_show(id, 'newdlg');
			break;
		case 'resize':
			ie_el(id + 'resizewidth').value = s.w;
			ie_el(id + 'resizeheight').value = s.h;
			ie_show(id, 'resizedlg');
			break;
		case 'rotate':
			ie_show(id, 'rotatedlg');
			break;
		case 'save':
			ie_el(id + 'saveasname').value = ie_name(id);
			ie_show(id, 'saveasdlg');
			break;
		case 'crop':
			ie_send(id, cmd, ie_sel(id));
			window[id + 'selected'] = false;
			break;
		case 'copy': case 'paste': case 'clear':
			ie_send(id, cmd, ie_sel(id));
			break;
		default: // undo, redo, rotateleft90, rotateright90, filphorizontal, filpvertical, reload
			ie_send(id, cmd, '');
	}
}

// the mouse position on the image, in image pixels
function ie_point(e, id)
{
	var r = ie_el(id + 'image').getBoundingClientRect(), s = ie_editors[id];
	return { x: Math.round((e.clientX - r.left) / s.zoom), y: Math.round((e.clientY - r.top) / s.zoom) };
}

function ie_showsel(id)
{
	var s = ie_editors[id], div = ie_el(id + 'selectedarea'), img = ie_el(id + 'image');
	var x1 = Math.min(window[id + 'fromx'], window[id + 'tox']), y1 = Math.min(window[id + 'fromy'], window[id + 'toy']);
	var x2 = Math.max(window[id + 'fromx'], window[id + 'tox']), y2 = Math.max(window[id + 'fromy'], window[id + 'toy']);
	div.style.left = (img.offsetLeft + x1 * s.zoom) + 'px';
	div.style.top = (img.offsetTop + y1 * s.zoom) + 'px';
	div.style.width = Math.max(1, (x2 - x1) * s.zoom) + 'px';
	div.style.height = Math.max(1, (y2 - y1) * s.zoom) + 'px';
	div.style.borderRadius = s.tool.indexOf('ellipse') >= 0 ? '50%' : '0';
	div.style.display = 'block';
}

function ie_hidesel(id)
{
	ie_el(id + 'selectedarea').style.display = 'none';
}

function DoMouseOver(e, img, cursorid)
{
	var s = ie_editors[img.id.substring(0, img.id.length - 'image'.length)];
	if (!s) return;
	img.style.cursor = s.tool == 'select' ? 'default' : (s.tool == 'text' ? 'text' : 'crosshair');
	ie_el(cursorid).value = img.style.cursor;
}

function DoMouseDown(e, id)
{
	var s = ie_editors[id], p = ie_point(e, id);
	if (e.preventDefault) e.preventDefault();
	window[id + 'fromx'] = window[id + 'tox'] = p.x;
	window[id + 'fromy'] = window[id + 'toy'] = p.y;
	window[id + 'points'] = p.x + ',' + p.y;
	window[id + 'selected'] = false;
	ie_hidesel(id);
	if (s.tool == 'text')
		ie_show(id, 'textdlg');
	else
		s.down = true;
}

function DoMouseMove(e, id)
{
	var s = ie_editors[id];
	if (!s || !s.down) return;
	var p = ie_point(e, id);
	window[id + 'tox'] = p.x;
	window[id + 'toy'] = p.y;
	if (s.tool == 'pen' || s.tool == 'erase')
		window[id + 'points'] += separator + p.x + ',' + p.y;
	else
		ie_showsel(id);
}

function DoMouseUp(e, id)
{
	var s = ie_editors[id];
	if (!s || !s.down) return;
	DoMouseMove(e, id);
	s.down = false;
	switch (s.tool)
	{
		case 'select':
			window[id + 'selected'] = true;
			break;
		case 'pen': case 'erase':
			ie_send(id, s.tool, '&points=' + encodeURIComponent(window[id + 'points']) + ie_pen(id));
			break;
		default: // drawline and the rectangles and ellipses
			ie_hidesel(id);
			ie_send(id, s.tool, ie_coords(id) + ie_pen(id));
	}
}

function DoMouseOut(e, id)
{
	DoMouseUp(e, id);
}

// pen width, font face, font size and colour pickers
function drawpenWidth(id)
{
	ie_select(id + 'penwidth', 'Pen width', [1, 2, 3, 5, 8, 12, 20], 1);
}

function Drawfontface(id)
{
	ie_select(id + 'fontface', 'Font', ['Arial', 'Times New Roman', 'Courier New', 'Verdana', 'DejaVu Sans'], 'Arial');
}

function Drawfontsize(id)
{
	ie_select(id + 'fontsize', 'Font size', [8, 10, 12, 14, 18, 24, 36, 48], 14);
}

function DrawColor(id)
{
	document.write('<input type="color" id="' + id + 'color" value="#000000" title="Colour">');
}

function ie_select(name, title, values, selected)
{
	var html = '<select id="' + name + '" title="' + title + '">';
	for (var i = 0; i < values.length; i++)
		html += '<option value="' + values[i] + '"' + (values[i] == selected ? ' selected' : '') + '>' + values[i] + '</option>';
	document.write(html + '</select>');
}

// symbols
function doOver(cell) { cell.style.backgroundColor = '#c0d0f0'; }
function doOut(cell) { cell.style.backgroundColor = ''; }

// dialogs: hidden boxes <id><name> shown by ie_show
function ie_dialog(id, name, title, body, ok)
{
	document.write('<div id="' + id + name + '" class="EvnoLixDialog" style="display:none"><b>' + title + '</b><br>' + body +
		'<br><input type="button" value="OK" onclick="ie_hide(\'' + id + '\', \'' + name + '\');' + ok + '">' +
		' <input type="button" value="Cancel" onclick="ie_hide(\'' + id + '\', \'' + name + '\')"></div>');
}

function ie_show(id, name) { ie_el(id + name).style.display = 'block'; }
function ie_hide(id, name) { ie_el(id + name).style.display = 'none'; }
function ie_value(name) { return encodeURIComponent(ie_el(name).value); }

function newdlg(id, width, height)
{
	ie_dialog(id, 'newdlg', 'New image',
		'Width <input id="' + id + 'newwidth" size="5" value="' + (parseInt(width) || 400) + '"> Height <input id="' + id + 'newheight" size="5" value="' + (parseInt(height) || 300) + '">' +
		'<br><input type="button" value="Open an image..." onclick="ie_hide(\'' + id + '\', \'newdlg\'); ie_open(\'' + id + '\')">',
		'ie_send(\'' + id + '\', \'new\', \'&width=\' + ie_value(\'' + id + 'newwidth\') + \'&height=\' + ie_value(\'' + id + 'newheight\'))');
}

function resizedlg(id, width, height)
{
	ie_dialog(id, 'resizedlg', 'Resize',
		'Width <input id="' + id + 'resizewidth" size="5"> Height <input id="' + id + 'resizeheight" size="5">',
		'ie_send(\'' + id + '\', \'resize\', \'&width=\' + ie_value(\'' + id + 'resizewidth\') + \'&height=\' + ie_value(\'' + id + 'resizeheight\'))');
}

function saveasdlg(id, width, height)
{
	ie_dialog(id, 'saveasdlg', 'Save as', 'File name <input id="' + id + 'saveasname" size="30">', 'ie_save(\'' + id + '\')');
}

function opendlg(id, width, height)
{
	ie_dialog(id, 'opendlg', 'Open an image',
		'Folder <input id="' + id + 'openpath" size="20" value=""> <input type="button" value="List" onclick="ie_list(\'' + id + '\')">' +
		'<br><select id="' + id + 'files" size="8" style="width:260px"></select>',
		'ie_openfile(\'' + id + '\')');
}

function textdlg(id, width, height)
{
	ie_dialog(id, 'textdlg', 'Text', '<input id="' + id + 'text" size="30">', 'ie_text(\'' + id + '\')');
}

function rotatedlg(id, width, height)
{
	ie_dialog(id, 'rotatedlg', 'Rotate', 'Angle (degrees, clockwise) <input id="' + id + 'angle" size="5" value="90">',
		'ie_send(\'' + id + '\', \'rotate\', \'&angle=\' + ie_value(\'' + id + 'angle\'))');
}

function ie_text(id)
{
	var s = ie_editors[id];
	ie_send(id, 'text', ie_coords(id) + ie_pen(id) + '&text=' + ie_value(id + 'text') + '&fontface=' + ie_value(id + 'fontface') +
		'&fontsize=' + ie_value(id + 'fontsize') + '&bold=' + s.bold + '&italic=' + s.italic + '&under=' + s.under);
}

function ie_save(id, then)
{
	var name = ie_el(id + 'saveasname').value.replace(/^[\/\\]+/, '');
	ie_send(id, 'save', '&filename=' + encodeURIComponent(name), function (status)
	{
		if (status == 200)
			ie_editors[id].filepath = ie_dir(id) + name;
		if (then) then(status);
	});
}

function ie_open(id)
{
	ie_show(id, 'opendlg');
	ie_list(id);
}

// the open dialog's list, from ListFiles
function ie_list(id)
{
	XmlHttpGet('ImageEditor_ListFiles.aspx?path=' + ie_value(id + 'openpath') + '&idname=' + encodeURIComponent(id + 'files') + '&GID=' + window[id + 'gid'],
		function (text, status)
		{
			if (status == 200)
				eval(text);
			else
				alert('The folder cannot be listed.');
		});
}

function ClearFiles(idname)
{
	ie_el(idname).options.length = 0;
}

function AddFilesFiles(idname, name)
{
	name = name.replace(/^[\/\\]+/, '');
	ie_el(idname).options.add(new Option(name, name));
}

function ie_openfile(id)
{
	var list = ie_el(id + 'files'), folder = ie_el(id + 'openpath').value.replace(/^[\/\\]+|[\/\\]+$/g, '');
	if (list.selectedIndex < 0) return;
	ie_editors[id].filepath = ie_dir(id) + (folder ? folder + '/' : '') + list.value;
	ie_send(id, 'reload', '');
}

// the dialog's result: OK saves the image and hands it to the editor that opened the dialog, Cancel hands nothing
function ie_result(url)
{
	if (url && window.opener && window.opener.EvnoLixEditor_InsertHtml)
		window.opener.EvnoLixEditor_InsertHtml('<img src="' + url + '" />');
	window.close();
}

function do_insert()
{
	for (var id in ie_editors)
	{
		ie_el(id + 'saveasname').value = ie_name(id);
		ie_save(id, function (status)
		{
			if (status == 200)
				ie_result(ie_editors[id].filepath);
		});
		return;
	}
}

function do_cancel()
{
	ie_result(null);
}
