/* EvnoLix AJAX uploader: the client half of the protocol of UploaderBase and UploadModule.
   The control renders a hidden input (id ClientID, name UniqueID) and a hidden img (id
   ClientID + "Image") whose attributes carry the settings; the img's onload calls
   EvnoLix_AjaxUploader_Initialize. A chosen file is posted through a hidden iframe to the page
   with the upload query values; the answer calls window.CurrentUpload.UploadOK / UploadError /
   UploadNoFile. The GUIDs of uploaded files are kept in the hidden input for the postback. */
(function () {
	if (window.EvnoLix_AjaxUploader_Initialize) return;

	var counter = 0;

	function attr(img, name) {
		var v = img.getAttribute(name);
		return v == null ? "" : v;
	}

	function byId(id) {
		return id ? document.getElementById(id) : null;
	}

	function show(el, visible) {
		if (el) el.style.display = visible ? "" : "none";
	}

	function shortName(path) {
		var i = Math.max(path.lastIndexOf("\\"), path.lastIndexOf("/"));
		return i == -1 ? path : path.substring(i + 1);
	}

	function sizeText(bytes) {
		if (bytes < 1024) return bytes + " bytes";
		if (bytes < 1024 * 1024) return (bytes / 1024).toFixed(1) + " KB";
		return (bytes / 1024 / 1024).toFixed(2) + " MB";
	}

	function format(msg) {
		var args = arguments;
		return msg.replace(/\{(\d+)\}/g, function (m, n) { return args[+n + 1]; });
	}

	function pageUrl() {
		return window.location.href.split("#")[0];
	}

	/* The upload values go last: the module cuts the query at UseUploadModule= to find the page. */
	function uploadUrl(up, extra) {
		var url = pageUrl();
		return url + (url.indexOf("?") == -1 ? "?" : "&") + "UseUploadModule=Dynamic&_Namespace="
			+ encodeURIComponent(attr(up.img, "Namespace")) + "&_UploadID=" + encodeURIComponent(up.id) + extra;
	}

	function Uploader(id, img) {
		this.id = id;
		this.img = img;
		this.input = document.getElementById(id);
		this.insertButton = byId(attr(img, "InsertButtonID"));
		this.cancelButton = byId(attr(img, "CancelButtonID"));
		this.progressCtrl = byId(attr(img, "ProgressCtrlID"));
		this.progressText = byId(attr(img, "ProgressTextID"));
		this.uploadedCount = parseInt(attr(img, "UploadedFileCount") || "0", 10);
		var self = this;
		if (this.insertButton) {
			this.insertButton.onclick = function () {
				self.Browse();
				return false;
			};
		}
		if (this.cancelButton) {
			this.cancelButton.onclick = function () {
				self.Cancel();
				return false;
			};
		}
	}

	Uploader.prototype.Browse = function () {
		if (this.frame) return;
		var script = attr(this.img, "ButtonOnClickScript");
		if (script && new Function(script).call(this.insertButton) === false) return;
		var limit = parseInt(attr(this.img, "MaxFilesLimit") || "-1", 10);
		if (limit >= 0 && this.uploadedCount >= limit) {
			alert(format(attr(this.img, "MaxFilesLimitMsg"), limit));
			return;
		}
		this.CreateForm();
		this.file.click();
	};

	/* A form of its own outside the page's form, posting into a hidden iframe. */
	Uploader.prototype.CreateForm = function () {
		if (this.form) this.form.parentNode.removeChild(this.form);
		var self = this;
		var form = document.createElement("form");
		form.method = "post";
		form.enctype = "multipart/form-data";
		form.style.display = "none";
		var file = document.createElement("input");
		file.type = "file";
		file.name = "_AjaxUploaderFile_";
		var accept = attr(this.img, "DialogAccept");
		if (accept) file.accept = accept;
		file.onchange = function () {
			if (file.value) self.Start();
		};
		var name = document.createElement("input");
		name.type = "hidden";
		name.name = "_AjaxUploaderFileName_";
		form.appendChild(file);
		form.appendChild(name);
		document.body.appendChild(form);
		this.form = form;
		this.file = file;
		this.fileName = name;
	};

	Uploader.prototype.Check = function (name, size) {
		var exts = attr(this.img, "Extensions");
		if (exts) {
			var ext = name.lastIndexOf(".") == -1 ? "" : name.substring(name.lastIndexOf(".") + 1).toLowerCase();
			var list = exts.toLowerCase().replace(/[\s\*\.]/g, "").split(/[,;]/);
			var ok = false;
			for (var i = 0; i < list.length; i++) {
				if (list[i] == ext) ok = true;
			}
			if (!ok) return format(attr(this.img, "FileTypeNotSupportMsg") || "{0} cannot be uploaded!\n\nThe file type is not allowed. Allowed types: {1}.", name, exts);
		}
		var max = parseInt(attr(this.img, "MaxSizeKB") || "0", 10);
		if (max > 0 && size != null && size > max * 1024) {
			return format(attr(this.img, "FileTooLargeMsg"), name, sizeText(size), sizeText(max * 1024));
		}
		return null;
	};

	Uploader.prototype.Start = function () {
		var name = shortName(this.file.value);
		var size = this.file.files && this.file.files.length ? this.file.files[0].size : null;
		var error = this.Check(name, size);
		if (error) {
			alert(error);
			return;
		}
		this.fileName.value = name;
		var frameName = "EvnoLixUploadFrame" + (++counter);
		var frame = document.createElement("iframe");
		frame.name = frameName;
		frame.id = frameName;
		frame.style.display = "none";
		frame.src = "about:blank";
		document.body.appendChild(frame);
		this.frame = frame;
		this.form.target = frameName;
		this.form.action = uploadUrl(this, "&_UploadControlID=" + encodeURIComponent(attr(this.img, "UniqueID"))
			+ "&ContextValue=" + encodeURIComponent(attr(this.img, "ContextValue")));
		window.CurrentUpload = this;
		this.ShowProgress(true, (attr(this.img, "UploadingMsg") || "Uploading..") + " " + name);
		this.form.submit();
		if (!attr(this.img, "UploadModuleNotInstall")) this.Poll();
	};

	/* Asks the module how far the upload is: "JSON:{ContentLength:..,UploadedLength:..,...}". */
	Uploader.prototype.Poll = function () {
		var self = this;
		var frame = this.frame;
		setTimeout(function () {
			if (self.frame != frame) return;
			var xhr = new XMLHttpRequest();
			xhr.open("POST", uploadUrl(self, "&CheckUploadStatus=True"), true);
			xhr.onreadystatechange = function () {
				if (xhr.readyState != 4 || self.frame != frame) return;
				var text = xhr.responseText || "";
				if (text.indexOf("JSON:") == 0) {
					var status = new Function("return " + text.substring(5))();
					if (status && status.ContentLength > 0) {
						var percent = Math.floor(status.UploadedLength * 100 / status.ContentLength);
						self.ShowProgress(true, (attr(self.img, "UploadingMsg") || "Uploading..") + " "
							+ percent + "% (" + sizeText(status.UploadedLength) + " / " + sizeText(status.ContentLength) + ")");
					}
				}
				self.Poll();
			};
			xhr.send("");
		}, 500);
	};

	Uploader.prototype.ShowProgress = function (visible, text) {
		show(this.progressCtrl, visible);
		show(this.cancelButton, visible);
		if (this.progressText && text != null) this.progressText.innerHTML = text.replace(/&/g, "&amp;").replace(/</g, "&lt;");
	};

	Uploader.prototype.Finish = function () {
		var frame = this.frame;
		this.frame = null;
		if (window.CurrentUpload == this) window.CurrentUpload = null;
		this.ShowProgress(false, null);
		if (frame) setTimeout(function () { if (frame.parentNode) frame.parentNode.removeChild(frame); }, 0);
		if (this.form) {
			this.form.parentNode.removeChild(this.form);
			this.form = null;
		}
	};

	Uploader.prototype.Cancel = function () {
		this.Finish();
	};

	Uploader.prototype.UploadOK = function (uploadId, guid, params) {
		this.Finish();
		this.input.value = this.input.value ? this.input.value + "/" + guid : guid;
		this.uploadedCount++;
		if (!attr(this.img, "ManualStartUpload")) {
			new Function(attr(this.img, "PostBackEventReference"))();
		}
	};

	/* Server codes: Error:TOOLARGE:<size>, Error:INVALIDEXT; anything else is shown as it came. */
	Uploader.prototype.UploadError = function (uploadId, error, params) {
		var name = this.fileName ? this.fileName.value : "";
		this.Finish();
		var msg = error;
		if (error.indexOf("Error:TOOLARGE:") == 0) {
			var max = parseInt(attr(this.img, "MaxSizeKB") || "0", 10);
			msg = format(attr(this.img, "FileTooLargeMsg"), name, sizeText(parseInt(error.substring(15), 10)), sizeText(max * 1024));
		} else if (error == "Error:INVALIDEXT") {
			msg = format(attr(this.img, "FileTypeNotSupportMsg") || "{0} cannot be uploaded!\n\nThe file type is not allowed. Allowed types: {1}.", name, attr(this.img, "Extensions"));
		}
		alert(msg);
	};

	Uploader.prototype.UploadNoFile = function (uploadId) {
		this.Finish();
	};

	window.EvnoLix_AjaxUploader_Initialize = function (imgId) {
		var img = document.getElementById(imgId);
		if (!img || img.EvnoLixUploader) return;
		var id = imgId.substring(0, imgId.length - "Image".length);
		img.EvnoLixUploader = new Uploader(id, img);
	};
})();
