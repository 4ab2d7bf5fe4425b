// XMLHttpRequest helpers of the image editor.

// GET url; callback(responseText, status) when it is answered
function XmlHttpGet(url, callback)
{
	var xhr = new XMLHttpRequest();
	xhr.open('GET', url, true);
	xhr.onreadystatechange = function ()
	{
		if (xhr.readyState == 4)
			callback(xhr.responseText, xhr.status);
	};
	xhr.send(null);
}

// GET url; callback(blob, status) with the answered bytes
function XmlHttpGetBlob(url, callback)
{
	var xhr = new XMLHttpRequest();
	xhr.open('GET', url, true);
	xhr.responseType = 'blob';
	xhr.onload = function () { callback(xhr.response, xhr.status); };
	xhr.onerror = function () { callback(null, 0); };
	xhr.send(null);
}
