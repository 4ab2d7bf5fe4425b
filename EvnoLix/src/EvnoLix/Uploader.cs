/*
 * Renders the built-in insert button and the progress panel (progress label plus cancel button) of
 * an upload control. When no external control ID is set, it passes the IDs of these children to
 * the base class. The children are created in the constructor but are output only by Render, and
 * only outside design mode and when the browser supports the upload script. In design mode,
 * RenderDesignMode shows them instead.
 */
using EvnoLix;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Configuration.Provider;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Security.Permissions;
using EvnoLix.Design;
using System.Drawing.Design;
namespace EvnoLix
{
		/// <summary>
		/// 上传文件控件
		/// </summary>
    [Themeable(true)]
		[Designer(typeof (UploaderDesigner))]
		public class Uploader : UploaderBase, INamingContainer 
		{
				/// <summary>
				/// The constructor writes ViewState directly, so these buttons do not cause
				/// validation and share no group with page validators; ViewStateBag makes the
				/// protected bag reachable inside this assembly.
				/// </summary>
				class NoValidationButton : Button
				{
						public NoValidationButton()
						{
								ViewState["CausesValidation"] = false;
								ViewState["ValidationGroup"] = "AjaxUploaderNoValidation";
						}

						internal StateBag ViewStateBag
						{
								get
								{
										return ViewState;
								}
						}
				}

				NoValidationButton _btnInsert = new NoValidationButton();
				NoValidationButton _btnCancel = new NoValidationButton();
				Panel _pnlProgress = new Panel();
				Label _lblProgress = new Label();

				// consts

				const string _DEF_TEXT = "Upload a file";

				/// <summary>
				/// The IDs are fixed, so AddControlIDToAttribute can give them to the base class as
				/// defaults.
				/// </summary>
				public Uploader()
				{
						_btnInsert.ID = "_Insert";
						_btnCancel.ID = "_Cancel";
						_pnlProgress.ID = "_Progress";
						_lblProgress.ID = "_ProgressText";

						_btnInsert.Text = _DEF_TEXT;
						_btnCancel.Text = "Cancel";
						_lblProgress.Text  = "Uploading...";

						Controls.Add( _btnInsert );
						Controls.Add( _pnlProgress );
						_pnlProgress.Controls.Add( _lblProgress );
						_pnlProgress.Controls.Add( _btnCancel );	
				}

				// button ids

				/// <summary>
				/// 标准插入按钮。
				/// </summary>
				[Browsable(false)]
				[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
				public Button InsertButton
				{
						get
						{
								return _btnInsert;
						}
				}

				/// <summary>
				/// 标准进度Panel，实际存放了进度标签和取消按钮。
				/// </summary>
				[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
				[Browsable(false)]
				public Panel ProgressPanel
				{
						get
						{
								return _pnlProgress;
						}
				}

				[Browsable(false)]
				[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
				public Label ProgressLabel
				{
						get
						{
								return _lblProgress;
						}
				}

				[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
				[Browsable(false)]
				public Button CancelButton
				{
						get
						{
								return _btnCancel;
						}
				}

				[Category("Appearance")]
				[DefaultValue(_DEF_TEXT )]
				[Description("")]
				public override string InsertText
				{
						get
						{
								return _btnInsert.Text;
						}
						set
						{
								_btnInsert.Text = value;
						}
				}

				[DefaultValue("Cancel")]
				[Category("Appearance")]
				public string CancelText
				{
						get
						{
								return _btnCancel.Text;
						}
						set
						{
								_btnCancel.Text = value;
						}
				}

				[Category("Styles")]
				[NotifyParentProperty(true)]
				[DefaultValue((string)null)]
				[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
				[PersistenceMode(PersistenceMode.InnerProperty)]
				public Style InsertButtonStyle
				{
						get
						{
								return _btnInsert.ControlStyle;
						}
				}

				[DefaultValue((string)null)]
				[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
				[NotifyParentProperty(true)]
				[Category("Styles")]
				[PersistenceMode(PersistenceMode.InnerProperty)]
				public PanelStyle ProgressPanelStyle
				{
						get
						{
								// Relies on Panel creating a PanelStyle as its control style.
								return (PanelStyle)_pnlProgress.ControlStyle;
						}
				}

				[DefaultValue((string)null)]
				[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
				[NotifyParentProperty(true)]
				[Category("Styles")]
				[PersistenceMode(PersistenceMode.InnerProperty)]
				public Style ProgressLabelStyle
				{
						get
						{
								return _lblProgress.ControlStyle;
						}
				}

				[DefaultValue((string)null)]
				[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
				[NotifyParentProperty(true)]
				[Category("Styles")]
				[PersistenceMode(PersistenceMode.InnerProperty)]
				public Style CancelButtonStyle
				{
						get
						{
								return _btnCancel.ControlStyle;
						}
				}

				/// <summary>
				/// An empty configured ID is replaced by the ID of the built-in child; for example,
				/// no InsertButtonID gives "_Insert". A non-empty ID or an unknown name passes
				/// through unchanged.
				/// </summary>
				protected override void AddControlIDToAttribute(HtmlTextWriter writer, string buttonid, string buttonName)
				{
						if (UploadHelpers.IsNullOrEmpty(buttonid))
						{
								switch (buttonName)
								{
										case "InsertButtonID":
												buttonid = _btnInsert.ID;
												break;
										case "ProgressCtrlID":
												buttonid = _pnlProgress.ID;
												break;
										case "ProgressTextID":
												buttonid = _lblProgress.ID;
												break;
										case "CancelButtonID":
												buttonid = _btnCancel.ID;
												break;
								}
						}
						base.AddControlIDToAttribute(writer, buttonid, buttonName);
				}

				protected override void RenderDesignMode(HtmlTextWriter writer)
				{
						if (UploadHelpers.IsNullOrEmpty(InsertButtonID) )
								InsertButton.RenderControl( writer );

						if (UploadHelpers.IsNullOrEmpty(ProgressCtrlID) )
								ProgressPanel.RenderControl( writer );
				}

				/// <summary>
				/// Left empty so that default child rendering does not output the controls a second
				/// time; Render and RenderDesignMode decide which built-in children appear.
				/// </summary>
				protected override void RenderChildren(HtmlTextWriter writer)
				{
				}

				protected override void Render(HtmlTextWriter writer)
				{
						base.Render( writer );
						if (IsDesignMode)
								return ;

						// Without script support, only the output of base.Render remains.
						if (IsBrowserSupportUploadScript )
						{
														RenderInsertButton( writer );
														RenderProgressCtrl( writer );
								}
				}

				protected virtual void RenderProgressCtrl(HtmlTextWriter writer)
				{
						// The built-in panel is used only when no ProgressCtrlID is set, and it
						// starts hidden through display:none on its tag. When a separate cancel
						// button is configured, the built-in one inside the panel is hidden.
						if ( UploadHelpers.IsNullOrEmpty(ProgressCtrlID) )
						{
								writer.AddStyleAttribute( "display","none" );
								if ( !UploadHelpers.IsNullOrEmpty(CancelButtonID) )
										_btnCancel.Visible = false;
								this.ProgressPanel.RenderControl( writer );
						}
				}

				protected virtual void RenderInsertButton(HtmlTextWriter writer)
				{
						// Setting InsertButtonID to an external button stops the built-in one from
						// rendering.
						if ( UploadHelpers.IsNullOrEmpty(InsertButtonID) )
								InsertButton.RenderControl( writer );
				}
		}
}
