/*
 * Renders and runs an ASP.NET file upload control. Its settings live mostly in ViewState and are
 * written as attributes on an img whose onload starts the client upload script; browsers without
 * script support get a plain file input and submit button instead. A separate upload request aimed
 * at this control is handled in OnLoad: the file is checked, saved through a lazily created
 * UploaderProvider under a new Guid, FileValidating is raised, and the response ends with a result
 * script. A later ordinary postback sends the Guids back in the hidden field, and FileUploaded and
 * UploadCompleted are raised for each Guid not handled before. The _eventType field makes that
 * postback handling run once per request, whichever entry point reaches it first, and Cleanup
 * disposes the provider on unload, dispose or page error.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.IO;
using System.Security;
using System.Collections.Specialized;


namespace EvnoLix
{
	[ParseChildren(true)]
	[Themeable(true)]	
	[ToolboxItem(false)]
    [DefaultEvent("UploadCompleted")]
    [PersistChildren(false)]
	public class UploaderBase : Control,IPostBackEventHandler,IPostBackDataHandler,IAjaxUploader
	{
		
		public const string UPLOAD_EXTENSION="resx";
		/// <summary>
		/// App-relative default for TempDirectory; IsDirectoryWritable maps it through
		/// Server.MapPath because it is not a physical path.
		/// </summary>
		const string DefaultTempDirectory="~/UploaderTemp";

		/// <summary>
		/// Created on first use by GetUploaderProvider and reused for the rest of the request;
		/// Cleanup disposes it and sets it to null, so a later call builds a fresh provider.
		/// </summary>
		UploaderProvider _uploaderProvider;

		/// <summary>
		/// Hidden-field value captured in LoadPostData and consumed later in
		/// RaisePostDataChangedEvent.
		/// </summary>
		string _postBackData;
		/// <summary>
		/// Name of the entry point that claimed postback handling ("LoadPostData",
		/// "CheckPostBackData" or "OnPreRender"); once it is non-null, every other entry point
		/// returns without doing anything.
		/// </summary>
		string _eventType;

		/// <summary>
		/// Kept in a field rather than ViewState, so it is filled from markup or code on every
		/// request and does not round-trip.
		/// </summary>
		UploaderValidateOption _validateOption=new UploaderValidateOption();
		/// <summary>
		/// Set through SetValidationServerData and passed to the success or exception script
		/// written at the end of an upload request.
		/// </summary>
		string _clientData;

		#region Properties

		
		/// <summary>
		/// The appSettings extension list is applied at construction, so anything assigned to
		/// ValidateOption.AllowedFileExtensions later, in markup or code, replaces it.
		/// </summary>
		public UploaderBase()
		{
			string exts=UploadHelpers.AppSettings["EvnoLix.AjaxUploader.DefaultExtensions"];
			if(exts!=null)
			{
				ValidateOption.AllowedFileExtensions = exts;
			}
		}

		/// <summary>
		/// Only the exact string "False" turns impersonation off; any other value, including
		/// "false" or a missing key, leaves it on. The new provider is registered with UploadModule
		/// for the current context before it is cached and returned.
		/// </summary>
		public UploaderProvider GetUploaderProvider()
		{  
			if(_uploaderProvider != null) return _uploaderProvider;

			bool impersonate=true;
			if(UploadHelpers.AppSettings["EvnoLix.AjaxUploader.ImpersonateControl"]=="False")
			{
				impersonate=false;
			}
			

			_uploaderProvider=UploaderProvider.CreateProvider(Context,this,impersonate);
			
			UploadModule.RegisterProvider(Context,_uploaderProvider);

			return _uploaderProvider;

		}

		/// <summary>
		/// Callers wrap provider and file-system work in a using block on the returned scope, so
		/// the impersonation ends when the block exits.
		/// </summary>
		public IDisposable Impersonate()
		{
			return ImpersonationScope.Impersonate();
			
		}

		
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]            
		[PersistenceMode(PersistenceMode.InnerProperty)]        
		public UploaderValidateOption ValidateOption
		{
			get
			{
				return _validateOption;
			}
		}


		[DefaultValue("")]
		public string ButtonOnClickScript
		{
			// Like the other ViewState-backed properties here, a missing or null entry makes the
			// getter return the default, so assigning null restores the default.
			get
			{
				object obj=ViewState["ButtonOnClickScript"];
				if(obj!=null)
				{
					return (string)obj;
				}
				return "";
			}
			set
			{
				ViewState["ButtonOnClickScript"]=value;
			}
		}

		/// <summary>
		/// Sent to the client as the CancelAllMsg attribute only when it is non-empty, like the
		/// other message properties.
		/// </summary>
		[DefaultValue("Cancel all Uploads")]
		[Category("Localize")]
		public string CancelAllMsg
		{
			get
			{
				object obj=ViewState["CancelAllMsg"];
				if(obj!=null)
				{
					return (string)obj;
				}
				return "Cancel all Uploads";
			}
			set
			{
				ViewState["CancelAllMsg"]=value;
			}
		}

		[DefaultValue("Cancel upload")]
		[Category("Localize")]
		public string CancelUploadMsg
		{

			get
			{
				object obj=ViewState["CancelUploadMsg"];
				if(obj!=null)
				{
					return (string)obj;
				}
				return "Cancel upload";
			}
			set
			{
				ViewState["CancelUploadMsg"]=value;
			}
		}

		[DefaultValue("")]
		[Category("Localize")]
		public string UploadProcessingMsg
		{
			get
			{
				object obj=ViewState["UploadProcessingMsg"];
				if(obj!=null)
				{
					return (string)obj;
				}
				return "";
			}
			set
			{
				ViewState["UploadProcessingMsg"]=value;
			}
		}


		/// <summary>
		/// The server never formats this string; the {0}, {1} and {2} placeholders go to the client
		/// as written.
		/// </summary>
		[DefaultValue("{0} cannot be uploaded!\n\nFile size ({1}) is too large. The maximum file size allowed is set to: {2}.")]
		[Category("Localize")]
		public string FileTooLargeMsg
		{

			get
			{
				object obj=ViewState["FileTooLargeMsg"];
				if(obj!=null)
				{
					return (string)obj;
				}
				return "{0} cannot be uploaded!\n\nFile size ({1}) is too large. The maximum file size allowed is set to: {2}.";
			}
			set
			{
				ViewState["FileTooLargeMsg"]=value;
			}
		}


		[DefaultValue("The maximum number of files allowed to be uploaded is set to {0}.")]
		[Category("Localize")]
		public string MaxFilesLimitMsg
		{
			get
			{
				object obj=ViewState["MaxFilesLimitMsg"];
				if(obj!=null)
				{
					return (string)obj;
				}
				return "The maximum number of files allowed to be uploaded is set to {0}.";
			}
			set
			{
				ViewState["MaxFilesLimitMsg"]=value;
			}
		}


		[DefaultValue("Unable to select so many files at once. The total file name length cannot exceed 32kb.")]
		[Category("Localize")]
		public string WindowsDialogLimitMsg
		{
			get
			{
				object obj=ViewState["WindowsDialogLimitMsg"];
				if(obj!=null)
				{
					return (string)obj;
				}
				return "Unable to select so many files at once. The total file name length cannot exceed 32kb.";
			}
			set
			{
				ViewState["WindowsDialogLimitMsg"]=value;
			}
		}

		[DefaultValue("")]	
		[Category("Localize")]
		public string FileTypeNotSupportMsg
		{

			get
			{
				object obj=ViewState["FileTypeNotSupportMsg"];
				if(obj!=null)
				{
					return (string)obj;
				}
				return "";
			}
			set
			{
				ViewState["FileTypeNotSupportMsg"]=value;
			}
		}

		
		[DefaultValue("Uploading..")]
		[Category("Localize")]
		public string UploadingMsg
		{
			get
			{
				object obj=ViewState["UploadingMsg"];
				if(obj!=null)
				{
					return (string)obj;
				}
				return "Uploading..";
			}
			set
			{
				ViewState["UploadingMsg"]=value;
			}
		}

		/// <summary>
		/// Reads and writes the same ViewState entry as UploadAddonWarningImage, so both names
		/// always show the same value.
		/// </summary>
		[DefaultValue("")]	
		[Category("Localize")]
		[Browsable(false)]
		[Obsolete("Please use UploadAddonWarningImage", false)]
		public string FlashWarningImage
		{
			get{
				return this.UploadAddonWarningImage;
			}
			set{
				UploadAddonWarningImage=value;
			}
		}

		public string UploadAddonWarningImage
		{
			get{
				object obj=this.ViewState["UploadAddonWarningImage"];
				if(obj!=null)
				{
					return (string)obj;
				}
				return "";
			}
			set{
				this.ViewState["UploadAddonWarningImage"]=value;
			}
		}


		public string UploadAddonButtonImage
		{
			get{
				object obj=this.ViewState["UploadAddonButtonImage"];
				if(obj!=null)
				{
					return (string)obj;
				}
				return "";
			}
			set{
				this.ViewState["UploadAddonButtonImage"]=value;
			}

		}

		/// <summary>
		/// Always written as an attribute through ToString, even when it is left at Auto.
		/// </summary>
		[DefaultValue(UploadAddonButtonMode.Auto)]
		public EvnoLix.UploadAddonButtonMode UploadAddonButtonMode
		{
			get
			{
				object obj=this.ViewState["UploadAddonButtonMode"];
				if(obj!=null)
				{
					return (EvnoLix.UploadAddonButtonMode)obj;
				}
				return EvnoLix.UploadAddonButtonMode.Auto;
			}
			set
			{
				this.ViewState["UploadAddonButtonMode"]=value;
			}
		}


		/// <summary>
		/// An unset entry counts as true, and only false produces an attribute ("0"), so the client
		/// sees nothing when text is shown.
		/// </summary>
		[DefaultValue(true)]
		public bool UploadAddonButtonShowText
		{
			get{
				object obj=ViewState["UploadAddonButtonShowText"];
				return obj==null||(bool)obj;
			}
			set{
				ViewState["UploadAddonButtonShowText"]=value;
			}
		}

		/// <summary>
		/// OnInit falls back to an appSettings value when this is empty, and rendering passes it
		/// through ResolveUrl, so "~/" paths are accepted.
		/// </summary>
		[DefaultValue("")]
		public string FlashUploadPage
		{
			get{
				object obj=ViewState["FlashUploadPage"];
				if(obj!=null)
				{
					return (string)obj;
				}
				return "";
			}
			set{
				ViewState["FlashUploadPage"]=value;
			}
		}


		[DefaultValue(false)]
		public bool FlashLoadMode
		{
			get
			{
				object obj=ViewState["FlashLoadMode"];
				return obj!=null&&(bool)obj;
			}
			set
			{
				ViewState["FlashLoadMode"]=value;
			}
		}

		[DefaultValue("")]
		public string DialogFilter
		{
			get
			{
				object obj=ViewState["DialogFilter"];
				if(obj!=null)
				{
					return (string)obj;
				}
				return "";
			}
			set{
				ViewState["DialogFilter"]=value;
			}
		}

		[DefaultValue("")]
		public string DialogAccept
		{
			get
			{
				object obj=ViewState["DialogAccept"];
				if(obj!=null)
				{
					return (string)obj;
				}
				return "";
			}
			set{
				ViewState["DialogAccept"]=value;
			}
		}


		/// <summary>
		/// Rendered only when ShowProgressInfo is true; with the progress info off, the template
		/// never reaches the client.
		/// </summary>
		[DefaultValue("")]	
		[Description("%P% = percent,%T% = seconds remain,%F% = filename. %SEND% = uploaded size , %SIZE% = file size , %KBPS% means KB/s , %KBPS% = B/s \r\n For example : \"%F%.. %P% %SEND%/%SIZE% , %KBPS% , %T% seconds left.\"")]
		[Category("Localize")]
		public string ProgressTextTemplate
		{
			get{
				object obj=ViewState["ProgressTextTemplate"];
				if(obj!=null)
				{
					return (string)obj;
				}
				return "";
			}
			set{
				ViewState["ProgressTextTemplate"]=value;
			}
		}


		/// <summary>
		/// An unset entry counts as true; the attribute "1" is written only while the value is
		/// true.
		/// </summary>
		[DefaultValue(true)]
        [Description("The UploadModule must be installed to use this feature.")]
		public bool ShowProgressBar
		{
			get
			{
				object obj=ViewState["ShowProgressBar"];
				return obj==null|| (bool)obj;
			}
			set
			{
				ViewState["ShowProgressBar"]=value;
			}
		}

		[DefaultValue(true)]
        [Description("The UploadModule must be installed to use this feature.")]
		public bool ShowProgressInfo
		{
			get
			{
				object obj=ViewState["ShowProgressInfo"];
				return obj==null|| (bool)obj;
			}
			set
			{
				ViewState["ShowProgressInfo"]=value;
			}
		}
		
		/// <summary>
		/// Always rendered through ToString as the UploadType attribute.
		/// </summary>
		[DefaultValue(UploadType.Auto)]
		public UploadType UploadType
		{
			get
			{
				object obj=ViewState["UploadType"];
				if(obj!=null)
				{
					return (UploadType)obj;
				}
				return UploadType.Auto;
			}
			set
			{
				ViewState["UploadType"]=value;
			}

		}

		[DefaultValue("")]
		public string UploadTypePriority
		{
			get
			{
				object obj=ViewState["UploadTypePriority"];
				if(obj!=null)
				{
					return (string)obj;
				}
				return "";
			}
			set
			{
				ViewState["UploadTypePriority"]=value;
			}
		}

		[DefaultValue("")]
		public string UploaderDebug
		{
			get
			{
				object obj=ViewState["UploaderDebug"];
				if(obj!=null)
				{
					return (string)obj;
				}
				return "";
			}
			set
			{
				ViewState["UploaderDebug"]=value;
			}
		}

	
		
		[DefaultValue(UploadCursor.Auto)]
		public virtual UploadCursor UploadCursor
		{
			get
			{
				object obj=ViewState["UploadCursor"];
				if(obj!=null)
				{
					return (UploadCursor)obj;
				}
				return UploadCursor.Auto;
			}
			set
			{
				ViewState["UploadCursor"]=value;
			}
		}
	
		
		
		[DefaultValue(false)]
		public virtual bool ManualStartUpload
		{
			get
			{
				object obj=ViewState["ManualStartUpload"];
				return obj!=null&&(bool)obj;
			}
			set
			{
				ViewState["ManualStartUpload"]=value;
			}
		}


		[DefaultValue(false)]
		public virtual bool ShowFrameBrowseButton
		{
			get
			{
				object obj=ViewState["ShowFrameBrowseButton"];
				return obj!=null&&(bool)obj;
			}
			set
			{
				ViewState["ShowFrameBrowseButton"]=value;
			}
		}


		[DefaultValue(false)]
		public virtual bool MultipleFilesUpload
		{

			get
			{
				object obj=ViewState["MultipleFilesUpload"];
				return obj!=null&&(bool)obj;
			}
			set
			{
				ViewState["MultipleFilesUpload"]=value;
			}

		}



		/// <summary>
		/// The setter turns 0 and anything below -1 into -1, which means no limit: 0 and -5 both
		/// become -1, while 3 stays 3. Any value other than -1 also causes the current
		/// uploaded-file count to be rendered.
		/// </summary>
		[DefaultValue(-1)]
		public virtual int MaxFilesLimit
		{

			get
			{
				object obj=ViewState["MaxFilesLimit"];
				if(obj!=null)
				{
					return (int)obj;
				}
				return -1;
			}
			set
			{
				if(value<-1 || value==0)
				{
					value=-1;
				}
				ViewState["MaxFilesLimit"]=value;
			}
		}

		/// <summary>
		/// The base control always reports 0; an override supplies the count that is rendered next
		/// to MaxFilesLimit.
		/// </summary>
		protected virtual int GetUploadedFileCount()
		{
			return 0;
		}
		
		/// <summary>
		/// The attribute is written only when the value differs from 2, so a value of 2 produces no
		/// attribute.
		/// </summary>
		[DefaultValue(2)]
		public int NumFilesShowQueueUI
		{
			get
			{
				object obj=ViewState["NumFilesShowQueueUI"];
				if(obj!=null)
				{
					return (int)obj;
				}
				return 2;
			}
			set{
				ViewState["NumFilesShowQueueUI"]=value;
			}
		}



		/// <summary>
		/// As with NumFilesShowQueueUI, the attribute is skipped when the value is 2.
		/// </summary>
		[DefaultValue(2)]
		public int NumFilesShowCancelAll
		{
			get
			{
				object obj=ViewState["NumFilesShowCancelAll"];
				if(obj!=null)
				{
					return (int)obj;
				}
				return 2;
			}
			set
			{
				ViewState["NumFilesShowCancelAll"]=value;
			}
		}


		/// <summary>
		/// Always written, as the PanelWidth attribute.
		/// </summary>
		[DefaultValue(360)]
		[Bindable(true)]
		[Category("Appearance")]
		public int ProgressPanelWidth
		{
			get
			{
				object obj=ViewState["ProgressPanelWidth"];
				if(obj!=null)
				{
					return (int)obj;
				}
				return 360;
			}
			set
			{
				ViewState["ProgressPanelWidth"]=value;
			}
		}

		[DefaultValue(20)]
		[Bindable(true)]
		[Category("Appearance")]
		public int ProgressBarHeight
		{
			get
			{
				object obj=ViewState["ProgressBarHeight"];
				if(obj!=null)
				{
					return (int)obj;
				}
				return 20;
			}
			set
			{
				ViewState["ProgressBarHeight"]=value;
			}
		}



		/// <summary>
		/// Written as the InfoStyle attribute without encoding changes beyond the writer's default.
		/// </summary>
		[DefaultValue("padding-left:3px;font:normal 12px Tahoma;")]
		[Bindable(true)]
		[Category("Appearance")]
		public string ProgressInfoStyle
		{
			get
			{
				object obj=ViewState["ProgressInfoStyle"];
				if(obj!=null)
				{
					return (string)obj;
				}
				return "padding-left:3px;font:normal 12px Tahoma;";
			}
			set
			{
				ViewState["ProgressInfoStyle"]=value;
			}
		}


		[DefaultValue(ProgressBarType.Continuous)]
		[Category("Appearance")]
		public ProgressBarType ProgressBarStyle
		{
			get
			{
				object obj=ViewState["ProgressBarStyle"];
				if(obj!=null)
				{
					return (ProgressBarType)obj;
				}
				return ProgressBarType.Continuous;
			}
			set
			{
				ViewState["ProgressBarStyle"]=value;
			}
		}

		/// <summary>
		/// Resolved with ResolveUrl and written as BgImage only when it is non-empty.
		/// </summary>
		[DefaultValue("")]
		[Category("Appearance")]
		public string ProgressBarBackgroundImage
		{
			set
			{
				ViewState["ProgressBarBackgroundImage"]=value;
			}
			get
			{
				object obj=ViewState["ProgressBarBackgroundImage"];
				if(obj!=null)
				{
					return (string)obj;
				}
				return "";
			}
		}

		[DefaultValue("border:1px solid #444444;")]
		[Category("Appearance")]
		public string ProgressBarBorderStyle
		{
			get
			{
				object obj=ViewState["ProgressBarBorderStyle"];
				if(obj!=null)
				{
					return (string)obj;
				}
				return "border:1px solid #444444;";

			}
			set
			{
				ViewState["ProgressBarBorderStyle"]=value;
			}
		}

		[DefaultValue("")]
		[Category("Appearance")]
		public string ProgressPicture
		{
			get
			{
				object obj=ViewState["ProgressPicture"];
				if(obj!=null)
				{
					return (string)obj;
				}
				return "";

			}
			set
			{
				ViewState["ProgressPicture"]=value;
			}
		}
		
		/// <summary>
		/// Used both as the InsertText attribute for the script control and as the caption of the
		/// submit button in the fallback rendering.
		/// </summary>
		[DefaultValue("Upload a file")]
		[Description("")]
		public virtual string InsertText
		{
			get
			{
				object obj=ViewState["InsertText"];
				if(obj!=null)
				{
					return (string)obj;
				}
				return "Upload a file";
			}
			set
			{
				ViewState["InsertText"]=value;
			}
		}

		[DefaultValue("")]
		[Description("")]
		public virtual string InputboxCSSText
		{
			get
			{
				object obj=ViewState["InputboxCSSText"];
				if(obj!=null)
				{
					return (string)obj;
				}
				return "";

			}
			set
			{
				ViewState["InputboxCSSText"]=value;
			}
		}

		
		/// <summary>
		/// Resolved to a ClientID by AddControlIDToAttribute and hidden or removed by
		/// SetCtrlInvisible during OnPreRender.
		/// </summary>
		[DefaultValue("")]
		[Category("Control")]
		[Description("If the server control can not be found,the Uploader will find the element in DHTML.")]
		public string InsertButtonID
		{
			get
			{
				object obj=ViewState["InsertButtonID"];
				if(obj!=null)
				{
					return (string)obj;
				}
				return "";

			}
			set
			{
				ViewState["InsertButtonID"]=value;
			}
		}

		[DefaultValue("")]
		[Category("Control")]
		[Description("If the server control can not be found,the Uploader will find the element in DHTML.")]
		public string CancelButtonID
		{
			get
			{
				object obj=ViewState["CancelButtonID"];
				if(obj!=null)
				{
					return (string)obj;
				}
				return "";
			}
			set
			{
				ViewState["CancelButtonID"]=value;
			}
		}

		[DefaultValue("")]
		[Category("Control")]
		[Description("If the server control can not be found,the Uploader will find the element in DHTML.")]
		public string ProgressTextID
		{
			get
			{
				object obj=ViewState["ProgressTextID"];
				if(obj!=null)
				{
					return (string)obj;
				}
				return "";
			}
			set
			{
				ViewState["ProgressTextID"]=value;
			}
		}


		[DefaultValue("")]
		[Category("Control")]
		[Description("If the server control can not be found,the Uploader will find the element in DHTML.")]
		public string ProgressCtrlID
		{
			get
			{
				object obj=ViewState["ProgressCtrlID"];
				if(obj!=null)
				{
					return (string)obj;
				}
				return "";
			}
			set
			{
				ViewState["ProgressCtrlID"]=value;
			}
		}


		/// <summary>
		/// False on the first GET, and also on a postback whose form carries UploadLib_Uploader_js
		/// set to "1"; true only for other postbacks. It decides whether the script include is
		/// registered and whether the onload code gets the extra encode script.
		/// </summary>
		private bool NotFirstRequest
		{
			get
			{
				if(this.Page.IsPostBack==false)
					return false;
				
				if(this.Context.Request.Form["UploadLib_Uploader_js"]=="1")
					return false;
				

				return true;
			}
		}

		/// <summary>
		/// The img hides itself and then calls the initializer with its own id. On later postbacks
		/// the encode script from UploadHelpers is placed between the two. The quotes are written
		/// as &amp;quot; because RenderMain adds this value with encoding turned off.
		/// </summary>
		private string GetScriptForOnLoad()
		{
			string hideScript="this.style.display=&quot;none&quot; ; ";
			string initScript="EvnoLix_AjaxUploader_Initialize(this.id);";
			if(NotFirstRequest)
			{
				return hideScript + UploadHelpers.GetEncodeScriptCode() + initScript;
			}
			return hideScript + initScript;
		}

		
		/// <summary>
		/// For a ClientID of "Uploader1" this gives "Uploader1Image"; the img takes this id because
		/// the hidden input already uses ClientID.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]		
		private string ImageElementID
		{
			get
			{
				return ClientID + "Image";
			}
		}


		#endregion


		#region Render


		/// <summary>
		/// At run time Page and Context are both set, so the check returns false at once. Without
		/// them, the parent chain is walked until a control whose Site reports DesignMode is found.
		/// </summary>
		protected bool IsDesignMode
		{
			get
			{
				if(Page!=null && Context!=null)
				{
					return false;
				}

				Control parent =this;
				while(parent!=null)
				{
					if(parent.Site!=null && parent.Site.DesignMode)
					{
						return true;
					}
					parent=parent.Parent;
				}
				
				return false;
			}

		}

		/// <summary>
		/// Three outcomes: a design-time placeholder, the hidden input plus img for script-capable
		/// browsers, or the plain file input plus submit button for all other browsers.
		/// </summary>
		protected override void Render(HtmlTextWriter writer)
		{

			if(IsDesignMode)
			{
				RenderDesignMode(writer);
				return;
			}

			if(IsBrowserSupportUploadScript)
			{
				RenderMain(writer);
			}
			else
			{
				RenderAlternative(writer);
			}
		}

        internal void WriteDesignMode(HtmlTextWriter writer)
        {
            RenderDesignMode(writer);
        }


		/// <summary>
		/// Draws only a grey span labelled with the control ID; no settings are rendered at design
		/// time.
		/// </summary>
		protected virtual void RenderDesignMode(HtmlTextWriter writer)
		{
			writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor,"#eeeeee");
			writer.RenderBeginTag("span");
			writer.Write("UploaderBase#" + this.ID);
			writer.RenderEndTag();
		}

		/// <summary>
		/// The hidden input is named with UniqueID, so its value posts back as the slash-separated
		/// Guid list read by LoadPostData and CheckPostBackDataInternal. Every attribute added
		/// after it waits for the next RenderBeginTag, so they all land on the img.
		/// </summary>
		private void RenderMain(HtmlTextWriter writer)
		{

			writer.AddAttribute(HtmlTextWriterAttribute.Id,this.ClientID,true);
			writer.AddAttribute(HtmlTextWriterAttribute.Name,this.UniqueID,true);
			writer.AddAttribute(HtmlTextWriterAttribute.Type,"hidden",false);
			writer.AddAttribute("autocomplete","off",false);

			writer.RenderBeginTag("input");
			writer.RenderEndTag();

			// Opera is the only browser that gets the img without display:none.
			if(Context.Request.Browser.Browser!="Opera")
			{
			writer.AddStyleAttribute("display","none");
			}

			writer.AddAttribute("UniqueID",this.UniqueID,true);
			writer.AddAttribute("Namespace",typeof(EvnoLix.UploaderBase).Namespace);
			writer.AddAttribute("Root",ResolveUrl("~/"));
			
			// The assembly file time in ticks is sent so the client can tell builds apart; the
			// same ticks are used in the script include URL.
			writer.AddAttribute("VerTicks",UploadHelpers.AssemblyFileTime.Ticks.ToString());



			#region add attributes from property

			
		
			string str;
			str=FileTypeNotSupportMsg;
			if(!UploadHelpers.IsNullOrEmpty(str))
			{
				writer.AddAttribute("FileTypeNotSupportMsg",str);
			}

			str=FileTooLargeMsg;
			if(!UploadHelpers.IsNullOrEmpty(str))
			{
				writer.AddAttribute("FileTooLargeMsg",str);
			}
			
			str=MaxFilesLimitMsg;
			if(!UploadHelpers.IsNullOrEmpty(str))
			{
				writer.AddAttribute("MaxFilesLimitMsg",str);
			}

			str=WindowsDialogLimitMsg;
			if(!UploadHelpers.IsNullOrEmpty(str))
			{
				writer.AddAttribute("WindowsDialogLimitMsg",str);
			}

			str=this.CancelUploadMsg;
			if(!UploadHelpers.IsNullOrEmpty(str))
			{
				writer.AddAttribute("CancelUploadMsg",str);
			}

			str=this.CancelAllMsg;
			if(!UploadHelpers.IsNullOrEmpty(str))
			{
				writer.AddAttribute("CancelAllMsg",str);
			}

			str=this.UploadingMsg;
			if(!UploadHelpers.IsNullOrEmpty(str))
			{
				writer.AddAttribute("UploadingMsg",str);
			}

			str=this.UploadProcessingMsg;
			if(!UploadHelpers.IsNullOrEmpty(str))
			{
				writer.AddAttribute("UploadProcessingMsg",str);
			}

			writer.AddAttribute("UploadAddonButtonMode",this.UploadAddonButtonMode.ToString(),false);

			if(!this.UploadAddonButtonShowText)
			{
				writer.AddAttribute("UploadAddonButtonShowText","0",false);
			}

			
			str=this.UploadAddonButtonImage;
			if(!UploadHelpers.IsNullOrEmpty(str))
			{
				writer.AddAttribute("UploadAddonButtonImage",str);
			}

			str=this.UploadAddonWarningImage;
			if(!UploadHelpers.IsNullOrEmpty(str))
			{
				writer.AddAttribute("UploadAddonWarningImage",str);
			}

			
			str=this.FlashUploadPage;
			if(!UploadHelpers.IsNullOrEmpty(str))
			{
				writer.AddAttribute("FlashUploadPage",this.ResolveUrl(str));
			}

			str=this.DialogFilter;
			if(!UploadHelpers.IsNullOrEmpty(str))
			{
				writer.AddAttribute("DialogFilter",str);
			}

			str=this.DialogAccept;
			if(!UploadHelpers.IsNullOrEmpty(str))
			{
				writer.AddAttribute("DialogAccept",str);
			}


			str=this.ButtonOnClickScript;
			if(!UploadHelpers.IsNullOrEmpty(str))
			{
				writer.AddAttribute("ButtonOnClickScript",str);
			}


			// Advanced options are stored under "AO-" keys by SetAdvancedOption and rendered with
			// the prefix replaced, so "AO-NoFlash" becomes the attribute "AdvancedOptionNoFlash".
			// Entries whose value is not a string, including null, are skipped.
			foreach(string key in ViewState.Keys)
			{
				if(key.StartsWith("AO-"))
				{
					string value=ViewState[key] as string;
					if(value!=null)
					{
						writer.AddAttribute("AdvancedOption"+key.Substring(3),value,true);
					}
				}
			}

			
			writer.AddAttribute("UploadType",this.UploadType.ToString(),false);
			writer.AddAttribute("UploadCursor",this.UploadCursor.ToString(),false);

			if(!UploadHelpers.IsNullOrEmpty(this.UploadTypePriority))
			{
				writer.AddAttribute("UploadTypePriority",this.UploadTypePriority,false);
			}

			if(!UploadHelpers.IsNullOrEmpty(this.UploaderDebug))
			{
				writer.AddAttribute("UploaderDebug",this.UploaderDebug,false);
			}

			if(this.FlashLoadMode)
			{
				writer.AddAttribute("FlashLoadMode","1",false);
			}
			if(this.ManualStartUpload)
			{
				writer.AddAttribute("ManualStartUpload","1",false);
			}

			if(this.ShowFrameBrowseButton)
			{
				writer.AddAttribute("ShowFrameBrowseButton","1",false);
			}

			if(this.MultipleFilesUpload)
			{
				writer.AddAttribute("MultipleFilesUpload","1",false);
			}


			// The count is needed only when a limit is set, because the client compares it with
			// MaxFilesLimit.
			if(this.MaxFilesLimit!=-1)
			{
				writer.AddAttribute("MaxFilesLimit",MaxFilesLimit.ToString(),false);


				writer.AddAttribute("UploadedFileCount",this.GetUploadedFileCount().ToString(),false);	


			}


			if(this.NumFilesShowQueueUI!=2)
			{
				writer.AddAttribute("NumFilesShowQueueUI",this.NumFilesShowQueueUI.ToString(),false);					
			}

			if(this.NumFilesShowCancelAll!=2)
			{
				writer.AddAttribute("NumFilesShowCancelAll",this.NumFilesShowCancelAll.ToString(),false);
			}

			if(this.ShowProgressBar)
			{
				writer.AddAttribute("ShowProgressBar","1",false);
			}


			if(this.ShowProgressInfo)
			{
				writer.AddAttribute("ShowProgressInfo","1",false);

				str=this.ProgressTextTemplate;
				if(!UploadHelpers.IsNullOrEmpty(str))
				{
					writer.AddAttribute("ProgressTextTemplate",str);
				}
			}

			


			writer.AddAttribute("PanelWidth",this.ProgressPanelWidth.ToString() );
			writer.AddAttribute("BarHeight",this.ProgressBarHeight.ToString() );
			writer.AddAttribute("InfoStyle",this.ProgressInfoStyle );
			writer.AddAttribute("BarStyle",this.ProgressBarStyle.ToString() );

			if(this.ProgressBarBackgroundImage!=null && this.ProgressBarBackgroundImage!="")
			{
				writer.AddAttribute("BgImage",ResolveUrl(this.ProgressBarBackgroundImage) );
			}

			if(this.ProgressPicture!=null && this.ProgressPicture!="")
			{
				writer.AddAttribute("ProgressPicture",ResolveUrl(this.ProgressPicture) );
			}

			writer.AddAttribute("BorderStyle",this.ProgressBarBorderStyle );


			// The postback reference and the control-ID lookups need a Page, so without one these
			// attributes are left out.
			if(this.Page!=null)
			{
				writer.AddAttribute("PostBackEventReference",this.Page.ClientScript.GetPostBackEventReference(this,"",false),true);
			
				AddControlIDToAttribute(writer,this.InsertButtonID,"InsertButtonID");
				AddControlIDToAttribute(writer,this.CancelButtonID,"CancelButtonID");
				AddControlIDToAttribute(writer,this.ProgressTextID,"ProgressTextID");
				AddControlIDToAttribute(writer,this.ProgressCtrlID,"ProgressCtrlID");
			
			}

			// A size of zero or below means no limit, and no attribute is written for it.
			int size=this.ValidateOption.GetMaxSizeKBWithConfig();
			if(size>0)
			{
				writer.AddAttribute("MaxSizeKB",size.ToString(),false);
			}

			if(!UploadHelpers.IsNullOrEmpty(this.ValidateOption.AllowedFileExtensions))
			{
				writer.AddAttribute("Extensions",this.ValidateOption.AllowedFileExtensions,true);
			}

			
			writer.AddAttribute("InsertText",this.InsertText,true);
			writer.AddAttribute("InputboxCSSText",this.InputboxCSSText,true);
			
			// CreateSetting resolves the temp folder during rendering, so an unwritable folder
			// throws an ArgumentException here and stops the render.
			writer.AddAttribute("ContextValue",CreateSetting().ToSerialized());


			// The attribute tells the client that the current request did not pass through
			// UploadModule.
			if(!UploadModule.IsUploadModuleRequest(Context))
			{
				writer.AddAttribute("UploadModuleNotInstall","1");
			}

			writer.AddAttribute("ServerLang","AspNet");


			#endregion

			writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ImageElementID,true);

			if(Context!=null)
			{
				// The result of this lookup is thrown away; the call only probes whether the
				// worker request can be reached. Any exception marks the page with NoEnoughTrust.
				try
				{
					((IServiceProvider) Context).GetService(typeof(HttpWorkerRequest));
				
				}
				catch(Exception)
				{
					writer.AddAttribute("NoEnoughTrust","1");
				}

				// Integrated Windows authentication is recognised by an Authorization header that
				// begins with NTLM or Negotiate.
				if(Context!=null && Context.User!=null)
				{
					string auth=Context.Request.Headers["Authorization"];
					if(auth!=null)
					{
						if(auth.StartsWith("NTLM") || auth.StartsWith("Negotiate"))
						{
							writer.AddAttribute("ForNTLM","1");
						}
					}

				}
				writer.AddAttribute("ResourceHandler",this.ResolveUrl( ResourceHelper.GetResourceHandler(Context) ));

				// Written without encoding because GetScriptForOnLoad already encodes its quotes.
				// onerror calls onload, so initialisation also runs when the image fails to load.
				writer.AddAttribute("onload",this.GetScriptForOnLoad(),false);
				writer.AddAttribute("onerror","this.onload()");

				// The img source is the resource handler's continuous.gif, and loading it is what
				// fires the onload initialiser.
				writer.AddAttribute("src",this.ResolveUrl(ResourceHelper.GetResourceHandler(Context)) + "?type=file&file=continuous.gif",true);
			}

			writer.RenderBeginTag(HtmlTextWriterTag.Img);

			writer.RenderEndTag();
		}

		/// <summary>
		/// The ID is looked up first in this control's naming scope and then in its
		/// NamingContainer. If a control is found, its ClientID is written; otherwise the raw ID is
		/// written unchanged, for the client to look up in the page.
		/// </summary>
		protected virtual void AddControlIDToAttribute(HtmlTextWriter writer, string buttonid, string buttonName)
		{
			if(!UploadHelpers.IsNullOrEmpty(buttonid))
			{
				Control ctrl=this.FindControl(buttonid);

				if(ctrl==null)
				{
					ctrl=this.NamingContainer.FindControl(buttonid);
				}
				if(ctrl!=null)
				{	
					writer.AddAttribute(buttonName,ctrl.ClientID,true);
				}
				else
				{
					writer.AddAttribute(buttonName,buttonid,true);
				}
			}
		}

		#endregion

		
		#region Implements IAjaxUploader		

		/// <summary>
		/// The stored data goes into the success or exception script for the current upload
		/// request, so a FileValidating handler can call this to send data back.
		/// </summary>
		public void SetValidationServerData(string data)
		{
			this._clientData=data;
		}

		
		#endregion






		[Description("attach custom code to validate the uploading file")]
		public event UploaderEventHandler FileValidating;
		[Description("Fires after each file is uploaded and validated")]
		public event UploaderEventHandler FileUploaded;
		[Description("fired when all files are uploaded and validated")]
        public event UploaderBatchEventHandler UploadCompleted;
		
		/// <summary>
		/// The client data is read from the plain _AjaxUploaderClientData_ field, while the
		/// postback path reads a field with the Guid appended to the name.
		/// </summary>
		protected virtual void OnFileValidating(UploaderEventArgs args)
		{
			args.ClientData=Context.Request.Form["_AjaxUploaderClientData_"];
			if(FileValidating!=null)
				FileValidating(this, args); 
		}

		protected virtual void OnFileUploaded(UploaderEventArgs args)
		{
			if(FileUploaded!=null)
				FileUploaded(this, args);
		}

        /// <summary>
        /// True only when a handler is attached, which lets ResolvePostBackClientData skip building
        /// the batch array.
        /// </summary>
        protected virtual bool RequireUploadCompleted
        {
            get
            {
                if (UploadCompleted != null)
                    return true;
                return false;
            }

        }


        protected virtual void OnUploadCompleted(UploaderEventArgs[] args)
        {
            if (UploadCompleted != null)
                UploadCompleted(this, args);
        }


		private string tempDirectory=DefaultTempDirectory;

		/// <summary>
		/// A null value resets to the default and clears the explicit flag. Any non-null value,
		/// even the default string itself, counts as explicit and turns off the system temp folder
		/// fallback in ResolveTempDirectory.
		/// </summary>
		[DefaultValue(DefaultTempDirectory)]
		public string TempDirectory
		{
			get{
				return tempDirectory;
			}
			set{
				if(value==null)
				{
					tempDirectory=DefaultTempDirectory;
					_isSettingTempDir=false;
					return;
				}
				tempDirectory=value;
				_isSettingTempDir=true;
			}
		}

		/// <summary>
		/// Held in a field rather than ViewState, so it has to be set again on every request.
		/// </summary>
		private bool _autoUseSystemTempFolder=true;
		[DefaultValue(true)]
		public bool AutoUseSystemTempFolder
		{
			get
			{
				return _autoUseSystemTempFolder;
			}
			set
			{
				_autoUseSystemTempFolder=value;
			}
		}

		private bool _isSettingTempDir=false;

	
		/// <summary>
		/// Virtual paths are mapped to physical ones first. A missing folder is created, and a
		/// failed create returns false instead of throwing; an existing or newly created folder
		/// still has to pass the write-permission check.
		/// </summary>
		private bool IsDirectoryWritable(string path)
		{
			if(!UploadHelpers.IsPhysicalPath(path))
			{
				path=this.Context.Server.MapPath(path);
			}

			if(!Directory.Exists(path))
			{
				try
				{
					Directory.CreateDirectory(path);
				}
				catch(Exception )
				{
					return false;
				}
			}
			
			if(!UploadHelpers.CheckWritePermission(path))
			{
				return false;
			}

			return true;

		}

		/// <summary>
		/// The folder is chosen in this order: the configured setting (an exception if it is not
		/// writable), then, when TempDirectory was not set explicitly and AutoUseSystemTempFolder
		/// is on, the system temp path and then WINDIR\TEMP, each with AjaxUploaderTemp appended,
		/// and finally TempDirectory. All checks run under impersonation.
		/// </summary>
		internal string ResolveTempDirectory()
		{
			using(this.Impersonate())
			{

				string path=ResourceHelper.GetTempDirectoryFromSetting();
				if(!UploadHelpers.IsNullOrEmpty(path))
				{
					if(IsDirectoryWritable(path))
					{
						return path;
					}
					else
					{
						throw new ArgumentException("Unable to write to folder:" + path + ".  Please change the permissions of this folder or specify a temporary folder using TempDirectory property or setting temporary file location in web.config.");
					}
				}


				// For example, with TempDirectory never set and the system temp path writable, the
				// method returns that path plus AjaxUploaderTemp and never looks at
				// ~/UploaderTemp.
				if(!_isSettingTempDir && this.AutoUseSystemTempFolder)
				{
					try
					{
						path=Path.Combine(Path.GetTempPath(),"AjaxUploaderTemp");
					
						if(IsDirectoryWritable(path))
						{
							return path;
						}
					}
					catch(SecurityException)
					{

					}

					// A SecurityException in either system-folder attempt is swallowed, so the
					// search moves on to the next candidate.
					try
					{
						string winDir=null;
						try
						{
							winDir=Environment.GetEnvironmentVariable("WINDIR");
						}
						catch{
					
						}

						if(winDir!=null)
						{	 
							path=Path.Combine(winDir,"TEMP\\AjaxUploaderTemp");
							if(IsDirectoryWritable(path))
							{
								return path;
							}
						}
					}
					catch(SecurityException)
					{

					}

				}

				// The last resort. Failing here throws the same error message as an unwritable
				// configured folder.
				path=TempDirectory;

				if(IsDirectoryWritable(path))
				{
					return path;
				}

				throw new ArgumentException("Unable to write to folder:" + path + ".  Please change the permissions of this folder or specify a temporary folder using TempDirectory property or setting temporary file location in web.config.");

				
			}

		}

		/// <summary>
		/// Only the temp folder is copied over, and a non-null value marks TempDirectory as set
		/// explicitly.
		/// </summary>
		internal void ApplySetting(UploadState setting,HttpContext context)
		{
			if(setting==null)
				throw new ArgumentNullException("setting");

			if(setting.TempDirectory!=null)
			{
				TempDirectory=setting.TempDirectory;
			}
		}

		/// <summary>
		/// Building the setting always resolves the temp folder, so it runs the directory checks
		/// and can throw.
		/// </summary>
		internal UploadState CreateSetting()
		{
			UploadState obj=new UploadState();
			obj.TempDirectory=ResolveTempDirectory();
			return obj;
		}



		/// <summary>
		/// Every advanced option lives in ViewState under "AO-" plus its name, and that is the
		/// prefix RenderMain scans for; a null name throws.
		/// </summary>
		protected void SetAdvancedOption(string name,string value)
		{  
			if(name==null)
			{
				throw new ArgumentNullException("name");
			}

			ViewState["AO-" + name]=value;
		}

		protected string GetAdvancedOption(string name)
		{
			if(name==null)
			{
				throw new ArgumentNullException("name");
			}

			return ViewState["AO-" + name] as string;
		}

		/// <summary>
		/// Uses the enum name as the key, so it shares entries with the string overload that OnInit
		/// calls with the same names.
		/// </summary>
		public void SetAdvancedOption(UploaderAdvancedOption name,string value)
		{
			ViewState["AO-" + name.ToString()]=value;
		}

		public string GetAdvancedOption(UploaderAdvancedOption name)
		{
			return ViewState["AO-" + name.ToString()] as string;
		}

		/// <summary>
		/// Static, so one subscription receives every UploaderBase instance as it initialises.
		/// </summary>
		public static event EventHandler OnInstanceInit;


		/// <summary>
		/// Any appSettings key that is non-empty overwrites the advanced option already stored
		/// under that name.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			string flashUploadPage;
			// Every UploaderAdvancedOption name is copied from appSettings. An unset key leaves
			// the option as set in markup or code.
			foreach(string enumName in System.Enum.GetNames(typeof(UploaderAdvancedOption)))
			{					
				string value=UploadHelpers.AppSettings["EvnoLix.AjaxUploader." + enumName];
				if(UploadHelpers.IsNullOrEmpty(value))continue;

				SetAdvancedOption(enumName,value);
				
			}

			// This runs after the loop, so once a Flash upload page is found, NoFlash is forced to
			// "false" even if appSettings set it otherwise.
			flashUploadPage=FlashUploadPage;
			if(UploadHelpers.IsNullOrEmpty(flashUploadPage))
			{
				flashUploadPage=UploadHelpers.AppSettings["EvnoLix.AjaxUploader.FlashUploadPage"];
			}
			if(!UploadHelpers.IsNullOrEmpty(flashUploadPage))
			{
				FlashUploadPage=flashUploadPage;
				SetAdvancedOption(UploaderAdvancedOption.NoFlash,"false");
			}
			

			
			// Cleanup removes these handlers with new delegates; that works because delegates with
			// the same target and method compare equal.
			Page.Load += new EventHandler(Page_Load);
            Page.PreRender += new EventHandler(Page_PreRender);
		    Page.Error += new EventHandler(Page_Error);

			if(OnInstanceInit!=null)
			{
				OnInstanceInit(this,e);
			}
			
			base.OnInit(e);
		}

		/// <summary>
		/// Reached from Dispose, OnUnload and Page_Error, so it can run more than once per request;
		/// the IsDisposed check and the null reset stop a second dispose.
		/// </summary>
		private void Cleanup()
		{
			Page.Load -= new EventHandler(Page_Load);
			Page.Error -= new EventHandler(Page_Error);
			Page.PreRender -= new EventHandler(Page_PreRender);

			if(_uploaderProvider!=null)
			{
				if(!_uploaderProvider.IsDisposed)
				{
					_uploaderProvider.Dispose();				
				}
				_uploaderProvider=null;
			}

		}

		public override void Dispose()
		{
			Cleanup();
			base.Dispose ();
		}
	
		protected override void OnUnload(EventArgs e)
		{
			Cleanup();
			base.OnUnload (e);
		}

		/// <summary>
		/// Only POST upload requests marked with UseUploadModule are rewritten. For these the
		/// normal error page is replaced by a 200 response carrying the reported exception, and the
		/// response is ended.
		/// </summary>
		private void Page_Error(object sender,EventArgs e)
		{
			Cleanup();

			if(Context.Request.HttpMethod!="POST") return;

			if(UploadHelpers.GetUploadParam(Context,"UseUploadModule") ==null)
				return;

			Context.Response.Clear();
			Context.Response.StatusCode=200;

			UploadModule.ReportException(Context,Context.Error,null);
			Context.Response.End();

		}


		/// <summary>
		/// Only the upload request aimed at this control is handled: the UseUploadModule parameter
		/// must be present and _UploadControlID must equal this UniqueID, so other uploaders on the
		/// same page ignore it. Both branches end the response.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad (e);
			
			
			
			if(UploadHelpers.IsNullOrEmpty(UploadHelpers.GetUploadParam(Context,"UseUploadModule")))
				return;

			if(UniqueID!=UploadHelpers.GetUploadParam(Context,"_UploadControlID"))
				return;
				

			// A short name sent by the client replaces the posted file name when it is not empty.
			string fn=Context.Request.Form["_AjaxUploaderFileName_"];

			// The value "verify" marks a file that was already stored by the browser add-on; every
			// other value goes down the normal form-post path.
			string addon=UploadHelpers.GetUploadParam(Context,"_Addon");
			if(addon=="verify")
			{
				this.BrowserAddonVerifyUploadComplete(fn);
			}
			else
			{
				this.OnFormPostFinish(fn);
			}
			
		}
		

		/// <summary>
		/// FileUploaded is not raised here; it is raised on the later postback, once
		/// ResolvePostBackClientData sees the Guid written by the success script.
		/// </summary>
		private void OnFormPostFinish(string shortName)
		{
			int filesize=0;

			string filename=null;
			string contentType=null;
			string tempfilepath=null;
			Stream inputstream=null;

			HttpPostedFile file=null;
			// A posted file with a non-empty name is read as a stream. Otherwise the
			// RequestUploadReader stored in Context.Items supplies a temp file path, and if
			// neither has a file, an error script is written.
			if(Context.Request.Files.Count>0)
			{
				file=Context.Request.Files[0];
			}


            

			if(file!=null && !UploadHelpers.IsNullOrEmpty(file.FileName))
			{
				filesize=file.ContentLength;
				filename=file.FileName;

				contentType=file.ContentType;

				inputstream=file.InputStream;
			}
			else
			{
				RequestUploadReader sm=(RequestUploadReader)Context.Items[typeof(RequestUploadReader)];
				if(sm!=null && sm.HasFile)
				{
					filesize=sm.FileLength;
					filename=sm.FileName;
					contentType=sm.FileType;
					tempfilepath=sm.TempFilePath;				
				}
				else
				{
					if(sm!=null)
					{
						UploadModule.WriteUploadErrorScript(Context,"Unable to find the uploaded file from StreamManager(sm!=null).",null);
					}
					else
					{
						UploadModule.WriteUploadErrorScript(Context,"Unable to find the uploaded file from StreamManager(sm==null).",null);
					}

					Context.Response.End();
					return;
				}
			}


			if(!UploadHelpers.IsNullOrEmpty(shortName))
			{
				// Only the name part of the client short name is kept.
				filename=UploadHelpers.GetFileName(shortName);
			}


			UploaderEventArgs args;
			try
			{
				args=this.DoCustomUpload(filesize,filename,contentType,tempfilepath,inputstream);
			}
			catch(Exception exp)
			{
				UploadModule.ReportException(Context,exp,_clientData);
				Context.Response.End();
				return;
			}
			finally
			{
				if(inputstream!=null)
					inputstream.Close();
			}

			UploadModule.WriteUploadSuccessScript(Context,args.FileGuid,this._clientData);
			Context.Response.End();
			
		}

		#region public Upload methods

        

		/// <summary>
		/// A server-side entry point. Unlike the form-post path, it raises FileUploaded straight
		/// away in the same call, and any validation or save exception reaches the caller. A null
		/// content type goes into the MIME check.
		/// </summary>
		public void Upload(int filesize, string filename, Stream stream)
		{ 
			if(UploadHelpers.IsNullOrEmpty(filename))
				throw new ArgumentNullException("filename");				

			if(stream==null)
                throw new ArgumentNullException("stream");

			

			UploaderEventArgs args=this.DoCustomUpload(filesize,filename,null,null,stream);

			// EnsurePersisted is called before FileUploaded, the same order DoClientDone uses.
			args.EnsurePersisted();
			this.OnFileUploaded(args);

		}

		/// <summary>
		/// Checks that the file exists before any validation runs, and throws a plain Exception if
		/// it does not.
		/// </summary>
		public void Upload(int filesize, string filename, string temppath)
		{
			
			if(UploadHelpers.IsNullOrEmpty(filename))
				throw new ArgumentNullException("filename");				

			if(temppath==null)
				throw new ArgumentNullException("temppath");
			
			if(!File.Exists(temppath))
                throw new Exception("File not exists : parameter temppath");

			
			UploaderEventArgs args=this.DoCustomUpload(filesize,filename,null,temppath,null);

			args.EnsurePersisted();
            this.OnFileUploaded(args);
			
		}

		#endregion
		

		
		

		/// <summary>
		/// Checks run in this order: size, extension, MIME type, short name. With maxSizeKB = 100
		/// the limit is 102400 bytes, so a size of 102401 throws "Error:TOOLARGE:102401". A limit
		/// of zero or below skips the size check, and extension and MIME failures share the
		/// INVALIDEXT code.
		/// </summary>
		private void CheckNewFile(int filesize,string filename,string contentType)
		{
			int maxSizeKB=this.ValidateOption.GetMaxSizeKBWithConfig();
            if (maxSizeKB > 0 && filesize > maxSizeKB * 1024)
                throw new Exception("Error:TOOLARGE:" + filesize);


			if(!this.ValidateOption.MatchExtension(filename))
				throw new Exception("Error:INVALIDEXT");

			if(!this.ValidateOption.MatchMimeType(filename,contentType))
				throw new Exception("Error:INVALIDEXT");

			UploadHelpers.ValidateShortName(filename);
		}

		private void BrowserAddonVerifyUploadComplete(string shortName)
		{
			// The add-on stored the file beforehand under this Guid; a missing or malformed
			// _AddonGuid makes the Guid constructor throw.
			Guid guid=new Guid(UploadHelpers.GetUploadParam(Context,"_AddonGuid"));

			UploaderProvider provider= this.GetUploaderProvider();

			using(this.Impersonate())
			{
                int origFilesize;
				string origFilename;
                bool verified;

                if (!provider.GetInfo(guid, out origFilename, out origFilesize, out verified))
                {

                    // When the add-on reports an empty file, a zero-byte entry is saved under the
                    // client's file name, so the validation below still runs on it.
                    if (UploadHelpers.GetUploadParam(Context, "_AddonEmpty") == "1")
                    {
                        origFilename = UploadHelpers.GetUploadParam(Context, "_AddonFileName");
                        origFilename = UploadHelpers.GetFileName(origFilename);
                        origFilesize = 0;
                        verified = false;

                        provider.Save(guid, origFilename, new MemoryStream());
                    }
                    else
                    {
                        // Without an empty-file flag, any error the add-on left in the cache under
                        // this Guid is reported; if there is none, the file is reported missing.
                        string error = (string)Context.Cache["UploaderError:" + guid.ToString()];
                        if (!UploadHelpers.IsNullOrEmpty(error))
                        {
                            UploadModule.WriteUploadErrorScript(Context, error, null);
                        }
                        else
                        {
                            UploadModule.ReportMissingFile(Context, provider);
                        }

                        Context.Response.End();
                        return;
                    }
                }

                try
                {
                    origFilename = UploadHelpers.GetFileName(origFilename);

                    // A short name from the client that differs from the stored name is applied
                    // only when the provider supports renaming; otherwise the stored name is kept.
                    if (!UploadHelpers.IsNullOrEmpty(shortName))
                    {
                        string str = UploadHelpers.GetFileName(shortName);
                        if (str != origFilename)
                        {
                            IUploaderRenameProvider renameProvider = provider as IUploaderRenameProvider;
                            if (renameProvider != null)
                            {
                                renameProvider.Rename(guid, str);
                                origFilename = str;
                            }
                        }
                    }

                    // No content type is available for add-on uploads, so the MIME check receives
                    // null.
                    this.CheckNewFile(origFilesize, origFilename, null);

                    ValidateOption.ValidateFileData(provider, guid);

                    UploaderEventArgs customArgs = new UploaderEventArgs(this, guid, origFilename);

                    OnFileValidating(customArgs);
                    customArgs.PersistFile();
                }
                catch (Exception exp)
                {
                    // Any failure removes the stored file, and errors from that delete are ignored
                    // so the original exception is the one reported.
                    try
                    {
                        provider.Delete(guid);
                    }
                    catch
                    {
                    }
                    UploadModule.ReportException(Context, exp, _clientData);

                    Context.Response.End();
                    return;
                }

				UploadModule.WriteUploadSuccessScript(Context,guid,this._clientData);
				Context.Response.End();
			}

		}


        /// <summary>
        /// The name is stripped to its file part and checked before anything is saved, so a
        /// rejected file is never stored. The file is saved from the temp path when one is given
        /// and from the stream otherwise; if the content check or a FileValidating handler throws,
        /// the saved file is deleted and the exception rethrown.
        /// </summary>
        private UploaderEventArgs DoCustomUpload(int filesize, string filename, string contentType, string tempfilepath, Stream inputstream)
        {
            filename = UploadHelpers.GetFileName(filename);

            this.CheckNewFile(filesize, filename, contentType);

            Guid fileGuid;

            fileGuid = Guid.NewGuid();


            UploaderProvider provider = this.GetUploaderProvider();

            using (this.Impersonate())
            {
                if (tempfilepath != null)
                {
                    provider.Save(fileGuid, filename, tempfilepath);
                }
                else
                {
                    provider.Save(fileGuid, filename, inputstream);
                }

                try
                {
                    ValidateOption.ValidateFileData(provider, fileGuid);

                    UploaderEventArgs args=new UploaderEventArgs(this,fileGuid,filename);
                    
                    OnFileValidating(args);
                    args.PersistFile();

                    return args;
                }
                catch
                {
                    provider.Delete(fileGuid);
                    throw;
                }
                
            }
       }

        

		/// <summary>
		/// Left empty; the work on a postback is done through the post-data handling below.
		/// </summary>
		void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
		{
		}

		/// <summary>
		/// Claims _eventType only for script-capable browsers, and returns true only when the
		/// hidden field holds data, so that the framework goes on to call
		/// RaisePostDataChangedEvent.
		/// </summary>
		bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
		{
			
			if(_eventType!=null)
				return false;

			if(!IsBrowserSupportUploadScript)
				return false;
			
			_eventType="LoadPostData";
			_postBackData=postCollection[postDataKey];
            
			if(UploadHelpers.IsNullOrEmpty(_postBackData))
				return false;

			return true;

		}

		/// <summary>
		/// Runs only if LoadPostData claimed the request, and processes the value that LoadPostData
		/// stored.
		/// </summary>
		void IPostBackDataHandler.RaisePostDataChangedEvent()
		{
			
			if(_eventType!="LoadPostData")
				return;

			if(!IsBrowserSupportUploadScript)
			{
				this.RaisePostBackMultiUploadEvent();
				return;
			}

			ResolvePostBackClientData(_postBackData);

		}


		/// <summary>
		/// Lets page code start postback handling early, for example before it reads upload
		/// results. Once any entry point has claimed the request, calling this does nothing.
		/// </summary>
		public void CheckPostBackData()
		{
			CheckPostBackDataInternal("CheckPostBackData");
		}

		private void CheckPostBackDataInternal(string eventType)
		{
			
			if(_eventType!=null)
				return;

			_eventType=eventType;

			
			
			// Browsers on the fallback rendering post a real file input, which is handled in the
			// same request.
			if(!IsBrowserSupportUploadScript)
			{
				this.RaisePostBackMultiUploadEvent();
				return;
			}

			
			string postData=Context.Request.Form[this.UniqueID];

			if(UploadHelpers.IsNullOrEmpty(postData))
				return;
			
			
			this.ResolvePostBackClientData(postData);




			
		}

        /// <summary>
        /// Data looks like "guidA/guidB". Guids already in ViewState "processeditems" from earlier
        /// postbacks are skipped: with A recorded, "A/B" leaves only B, and if nothing is left the
        /// method returns. A malformed segment makes the Guid constructor throw.
        /// </summary>
        private void ResolvePostBackClientData(string data)
        {
            if (UploadHelpers.IsNullOrEmpty(data))
                return;

            // if the item has been handled before,then do not raise event again
            string[] ids = data.Split('/');
            int len = ids.Length;

            System.Collections.ArrayList processedItems;

            processedItems = (System.Collections.ArrayList)ViewState["processeditems"];
            if (processedItems != null)
            {
                for (int i = 0; i < ids.Length; i++)
                {
                    if (processedItems.Contains(new Guid(ids[i])))
                    {
                        ids[i] = null;
                        len--;
                    }
                }
            }
            else
            {
                processedItems = new System.Collections.ArrayList();
            }



            if (len == 0)
                return;



            Guid[] guids = new Guid[len];
            int guidIndex = 0;
            for (int i = 0; i < ids.Length; i++)
            {
                if (ids[i] != null)
                {
                    guids[guidIndex] = new Guid(ids[i]);
                    guidIndex++;
                }
            }

            // New Guids are recorded before any event is raised, so they count as handled even if
            // a handler throws later.
            foreach (Guid guid in guids)
            {
                processedItems.Add(guid);
            }

            ViewState["processeditems"] = processedItems;


            UploaderProvider provider = this.GetUploaderProvider();

            using (this.Impersonate())
            {
                bool callCompleteEvent = this.RequireUploadCompleted;

                System.Collections.ArrayList batchArray = null;

                
                for (int i = 0; i < guids.Length; i++)
                {
                    Guid guid = guids[i];

                    string filename;
                    int filesize;
                    bool verified;

                    // A Guid the provider has no record of is skipped silently, and no event is
                    // raised for it.
                    if (!provider.GetInfo(guid, out filename, out filesize, out verified))
                        continue;

                    UploaderEventArgs args = new UploaderEventArgs(this, guid, filename);
                    // Each file's client data comes from a form field whose name ends with that
                    // file's Guid.
                    args.ClientData = Context.Request.Form["_AjaxUploaderClientData_" + guid.ToString()];

                    this.DoClientDone(provider, args);

                    if (callCompleteEvent)
                    {
                        if (batchArray == null)
                            batchArray = new System.Collections.ArrayList();

                        batchArray.Add(args);

                    }

                }


                
                // UploadCompleted fires once, with every file handled in this request, and only if
                // at least one file was found.
                if (callCompleteEvent && batchArray != null && batchArray.Count > 0)
                {
                    UploaderEventArgs[] batchArgs = (UploaderEventArgs[])batchArray.ToArray(typeof(UploaderEventArgs));
                    OnUploadCompleted(batchArgs);
                }

			}
		
        }


		/// <summary>
		/// The licence check and persistence happen before FileUploaded, so handlers see a
		/// persisted file.
		/// </summary>
		private void DoClientDone(UploaderProvider provider,UploaderEventArgs args)
		{
			
			UploadHelpers.EnsureLicensed(Context);

			args.EnsurePersisted();				
			OnFileUploaded(args);
		}


		/// <summary>
		/// The user agent is parsed on every call. Windows IE needs version 5.5 or later, so 5.0
		/// gives false and 6.0 gives true; unknown browsers and Mac IE give false.
		/// </summary>
		protected bool IsBrowserSupportUploadScript
		{
			get
			{
				BrowserInfo helper = new BrowserInfo(Context.Request.UserAgent);

				switch(helper.Type)
				{
					case BrowserInfo.BrowserType.WinIE :
						return helper.Version>=5.5M;
					case BrowserInfo.BrowserType.Firefox :
					case BrowserInfo.BrowserType.Opera :
					case BrowserInfo.BrowserType.Safari :
                    case BrowserInfo.BrowserType.Chrome:
						return true;
					case BrowserInfo.BrowserType.Unknown :
					case BrowserInfo.BrowserType.MacIE :
						return false;
				}

				return false;


			}
		}

		/// <summary>
		/// Known types get fixed names; any other enum value falls back to its ToString name.
		/// </summary>
		public string GetBrowserType()
		{
			BrowserInfo.BrowserType type=new BrowserInfo(Context.Request.UserAgent).Type;

			switch(type)
			{
                case BrowserInfo.BrowserType.WinIE :
                    return "WinIE";
				case BrowserInfo.BrowserType.Firefox :
                    return "Firefox";
                case BrowserInfo.BrowserType.Chrome:
                    return "Chrome";
                case BrowserInfo.BrowserType.Safari :
					return "Safari";
				case BrowserInfo.BrowserType.Opera :
					return "Opera";
				case BrowserInfo.BrowserType.MacIE :
					return "MacIE";
				case BrowserInfo.BrowserType.Unknown :
					return "Unknown";
			}
			return type.ToString();
		}

		public decimal GetBrowserVersion()
		{
			return new BrowserInfo(Context.Request.UserAgent).Version;
		}


		/// <summary>
		/// Subscribed in OnInit and removed in Cleanup; it does nothing.
		/// </summary>
		private void Page_Load(object sender, EventArgs e)
		{

		
		}


		/// <summary>
		/// This and OnPreRender both try to claim handling; _eventType makes whichever runs second
		/// a no-op.
		/// </summary>
		private void Page_PreRender(object sender, EventArgs e)
		{
            CheckPostBackDataInternal("OnPreRender");
		}

		protected override void OnPreRender(EventArgs e)
		{
			EnsureChildControls();

            CheckPostBackDataInternal("OnPreRender");

            base.OnPreRender(e);

			// Expired-file maintenance runs under impersonation. A failure here does not stop the
			// page; its text is written into the output as an HTML comment block.
			try
			{
				using(this.Impersonate())
				{
					this.GetUploaderProvider().MaintainIfDue();
					
				}
			}
			catch(Exception exp)
			{
                Page.RegisterClientScriptBlock("uploadermaintainexception", "<!--Uploader Maintain Exception:\r\n" + exp.ToString() + "\r\n-->");					

			}
            // For the fallback rendering, the form gets a multipart enctype if it has none, so the
            // file input is posted. RegisterRequiresPostBack makes LoadPostData run, and the
            // companion controls are removed because nothing on the client drives them.
            if (!IsBrowserSupportUploadScript)
            {
                HtmlForm form = null;

                form = Page.Form;

                if (form != null && UploadHelpers.IsNullOrEmpty(form.Enctype))
                {
                    form.Enctype = "multipart/form-data";
                }
                Page.RegisterRequiresPostBack(this); // let the control get the PostBackData


                SetCtrlInvisible(InsertButtonID, false);
                SetCtrlInvisible(CancelButtonID, false);
                SetCtrlInvisible(ProgressCtrlID, false);
                SetCtrlInvisible(ProgressTextID, false);


                return;
            }

            

            // The script include is registered only when NotFirstRequest is false; the version
            // ticks in the URL change whenever the assembly file changes.
            if (!this.NotFirstRequest)
            {
                string src = this.ResolveUrl(ResourceHelper.GetResourceHandler(Context) + "?type=script&_ver=" + UploadHelpers.AssemblyFileTime.Ticks.ToString());
                Page.ClientScript.RegisterClientScriptInclude("EvnoLix_Uploader_js",src);
            }

            // These controls stay rendered but hidden, so the client script can show them; the
            // insert button is left visible.
            SetCtrlInvisible(CancelButtonID, true);
            SetCtrlInvisible(ProgressCtrlID, true);
            SetCtrlInvisible(ProgressTextID, true);


		}


        /// <summary>
        /// A keepRendered value of true hides the control with CSS so client script can still find it. A
        /// value of false removes it from rendering entirely.
        /// </summary>
        private void SetCtrlInvisible(string ctrlID, bool keepRendered)
        {
            // The control is looked up first in this control's scope and then in its
            // NamingContainer. With keepRendered true, a control that is neither an HtmlControl
            // nor a WebControl is left unchanged.
            if (UploadHelpers.IsNullOrEmpty(ctrlID))
                return;


            Control ctrl=this.FindControl(ctrlID);
            if (ctrl == null)
            {
                ctrl = this.NamingContainer.FindControl(ctrlID);
            }
            if (ctrl != null)
            {
                if (keepRendered)
                {
                    HtmlControl htmlCtrl = ctrl as HtmlControl;
                    if (htmlCtrl != null)
                    {
                        htmlCtrl.Style["display"] = "none";
                        return;
                    }
                    WebControl webCtrl = ctrl as WebControl;
                    if (webCtrl != null)
                    {
                        webCtrl.Style["display"] = "none";
                        return;
                    }
                }
                else
                {
                    ctrl.Visible = false;
                }
            }

        }

		#region RenderAlternative

        

		/// <summary>
		/// The file input is named UniqueID plus "$File", which is the key
		/// RaisePostBackMultiUploadEvent reads from Request.Files. The submit button takes this
		/// control's id and name.
		/// </summary>
		private void RenderAlternative(HtmlTextWriter writer)
		{
			writer.AddAttribute(HtmlTextWriterAttribute.Name,this.UniqueID + "$File");
			writer.AddAttribute(HtmlTextWriterAttribute.Type,"file");
			writer.RenderBeginTag("input");
			writer.RenderEndTag();

			writer.AddAttribute(HtmlTextWriterAttribute.Id,this.ClientID);
            writer.AddAttribute(HtmlTextWriterAttribute.Name, this.UniqueID);
			writer.AddAttribute(HtmlTextWriterAttribute.Type,"submit");
			writer.AddAttribute(HtmlTextWriterAttribute.Value,this.InsertText);            
			writer.RenderBeginTag("input");

			writer.RenderEndTag();
		}

        
        /// <summary>
        /// using the old and easy way,no ajax,simple submit the post form
        /// </summary>
		private void RaisePostBackMultiUploadEvent()
		{  
			HttpPostedFile file=Context.Request.Files[this.UniqueID + "$File"];
			if(file==null)
                return;

			if(UploadHelpers.IsNullOrEmpty(file.FileName))
				return;
			
			

			if(file.InputStream==null)
				return;

		
            UploaderEventArgs args = this.DoCustomUpload(file.ContentLength, file.FileName, file.ContentType, null, file.InputStream);

			UploaderProvider provider= this.GetUploaderProvider();

			using(this.Impersonate())
			{
				this.DoClientDone(provider,args);

                if (this.RequireUploadCompleted)
                {
                    this.OnUploadCompleted(new UploaderEventArgs[] { args });
                }
			}
		      
		}

		
		#endregion


        string IAjaxUploader.GetTempDirectory()
        {
            return this.ResolveTempDirectory();
        }

        //get files after AjaxUploader upload complete
        public MvcUploadFile GetUploadedFile(Guid guid)
        {
            return this.GetUploadedFileInfo(guid, true);
        }

        /// <summary>
        /// With bCheckValidate false, both the licence check and the verified check are skipped,
        /// and the record is returned as stored.
        /// </summary>
        internal MvcUploadFile GetUploadedFileInfo(Guid guid, bool bCheckValidate)
        {

            string shortName;
            int filesize;
            bool verified;

            if (!GetUploaderProvider().GetInfo(guid, out shortName, out filesize, out verified))
            {
                return null;
            }

            if (bCheckValidate)
            {
                UploadHelpers.EnsureLicensed(Context);

                if (!verified)
                {
                    throw new Exception("This file is not validated!");
                }
            }


            MvcUploadFile file = new MvcUploadFile();
            file.uploader = this;
            file.filename = shortName;
            file.filesize = filesize;
            file.guid = guid;

            return file;
        }

	}
}
