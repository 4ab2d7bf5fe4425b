using System.Web.UI.Design;

namespace EvnoLix.Design
{
	/// <summary>
	/// Design-time view of the Uploader: the control's own design-mode rendering.
	/// </summary>
	public class UploaderDesigner : ControlDesigner
	{
	}

	public class UploadPersistedFileDesigner : ControlDesigner
	{
	}

	public class UploadAttachmentsDesigner : ControlDesigner
	{
	}
}
