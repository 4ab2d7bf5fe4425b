/*
 * Supplies the uploader's temp directory and resource handler path, both from EditorClientFiles
 * unless UploadModule claims the current request.
 */
using System.Web;
using EvnoLix;

internal class ResourceHelper
{
	public const string Namespace = "EvnoLix";
	public static string GetTempDirectoryFromSetting()
	{
		return  EditorClientFiles.GetEditorTempPath();
	}
	public static void CheckGeneralLicense()
	{
	
	}
	public static string GetResourceHandler(HttpContext context)
	{
		// Requests claimed by UploadModule get a fixed app-relative handler path instead.
		if(UploadModule.IsUploadModuleRequest(context))
		{					
			return "~/EvnoLix_Uploader_Resource.axd";
		}
		else
		return EditorClientFiles.ResolveResource(context, "Uploader.ashx");
	}
}
