<%@ Page Language="C#" %>
<%@ Register TagPrefix="EvnoLix" Namespace="EvnoLix" Assembly="EvnoLix" %>
<script runat="server">
	static string Describe(string name, int size, System.IO.Stream stream)
	{
		using (stream)
		using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
			return name + "|" + size + "|" + BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
	}

	void Page_PreInit(object sender, EventArgs e)
	{
		Uploader1.SetAdvancedOption(EvnoLix.UploaderAdvancedOption.NoFlash, "true");
	}

	void Page_Load(object sender, EventArgs e)
	{
		if (Request.Form["push"] != null)
		{
			byte[] data = System.Text.Encoding.UTF8.GetBytes(Request.Form["push"]);
			Uploader1.Upload(data.Length, "pushed.txt", new System.IO.MemoryStream(data));
		}
		if (Request.Form["fetch"] != null)
		{
			EvnoLix.MvcUploadFile file = Uploader1.GetUploadedFile(new Guid(Request.Form["fetch"]));
			Result.Text += "[fetched:" + Describe(file.FileName, file.FileSize, file.OpenStream()) + "]";
		}
	}

	void Uploader1_FileValidating(object sender, EvnoLix.UploaderEventArgs args)
	{
		if (args.FileName.StartsWith("reject"))
			throw new Exception("Refused by FileValidating");
	}

	void Uploader1_FileUploaded(object sender, EvnoLix.UploaderEventArgs args)
	{
		Result.Text += "[uploaded:" + Describe(args.FileName, args.FileSize, args.OpenStream()) + "|" + args.FileGuid + "]";
	}

	void Uploader1_UploadCompleted(object sender, EvnoLix.UploaderEventArgs[] args)
	{
		Result.Text += "[completed:" + args.Length + "]";
	}
</script>
<html>
<head><title>Uploader</title></head>
<body>
<form id="form1" runat="server">
	<EvnoLix:Uploader ID="Uploader1" runat="server" OnFileValidating="Uploader1_FileValidating"
		OnFileUploaded="Uploader1_FileUploaded" OnUploadCompleted="Uploader1_UploadCompleted">
		<ValidateOption MaxSizeKB="1024" AllowedFileExtensions="txt,bin" />
	</EvnoLix:Uploader>
	<div id="result"><asp:Literal ID="Result" runat="server" EnableViewState="false" /></div>
</form>
</body>
</html>
