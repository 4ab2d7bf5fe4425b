<%@ WebHandler Language="C#" Class="EvnoLixDialogLoad" %>
using System;
using System.Web;

// Icons of the dialogs: Load.ashx?type=image&file=<name>.gif answers a blank 16x16 GIF
// placeholder for every icon name.
public class EvnoLixDialogLoad : IHttpHandler
{
	static readonly byte[] BlankGif = {
		71, 73, 70, 56, 57, 97, 16, 0, 16, 0, 128, 0, 0, 255, 255, 255, 0, 0, 0, 33, 249, 4, 1, 0, 0, 0, 0, 
		44, 0, 0, 0, 0, 16, 0, 16, 0, 0, 2, 145, 4, 8, 16, 32, 64, 128, 0, 1, 2, 4, 8, 16, 32, 64, 128, 0, 
		1, 2, 4, 8, 16, 32, 64, 128, 0, 1, 2, 4, 8, 16, 32, 64, 128, 0, 1, 2, 4, 8, 16, 32, 64, 128, 0, 1, 
		2, 4, 8, 16, 32, 64, 128, 0, 1, 2, 4, 8, 16, 32, 64, 128, 0, 1, 2, 4, 8, 16, 32, 64, 128, 0, 1, 2, 
		4, 8, 16, 32, 64, 128, 0, 1, 2, 4, 8, 16, 32, 64, 128, 0, 1, 2, 4, 8, 16, 32, 64, 128, 0, 1, 2, 4, 
		8, 16, 32, 64, 128, 0, 1, 2, 4, 8, 16, 32, 64, 128, 0, 1, 2, 4, 8, 16, 32, 64, 128, 0, 1, 2, 4, 8, 
		16, 32, 64, 128, 0, 1, 2, 4, 8, 16, 32, 64, 128, 0, 1, 2, 5, 0, 59
	};

	public void ProcessRequest(HttpContext context)
	{
		if (context.Request.QueryString["type"] != "image")
		{
			context.Response.StatusCode = 404;
			return;
		}
		context.Response.ContentType = "image/gif";
		context.Response.Cache.SetCacheability(HttpCacheability.Public);
		context.Response.Cache.SetExpires(DateTime.Now.AddDays(1));
		context.Response.OutputStream.Write(BlankGif, 0, BlankGif.Length);
	}

	public bool IsReusable
	{
		get { return true; }
	}
}
