/*
 * Keeps one attached file as a row of the owning UploadAttachments list, and renders its icon,
 * checkbox, name, size and optional action and remove links as table cells. The file is identified
 * by a Guid plus a flag that picks either the owner's custom provider or its uploader provider.
 * Only those two values go into view state, and InitProperties reads the name, size and temp path
 * again from the provider whenever view state is loaded. An item whose file the provider no longer
 * reports takes itself out of the owner's items table. Clicks on its links go to the owner's
 * handlers, and the behavior they choose then hides the item, deletes it or leaves it.
 */
using System;
using EvnoLix;
using System.Collections.Generic;
using System.Web.UI;
using System.ComponentModel;
using System.IO;
using System.Web;
using System.Web.UI.HtmlControls;
using System.Configuration.Provider;

namespace EvnoLix
{
		/*=======================================================================*/
		[ToolboxItem(false)]
    [PersistChildren(false)]
    [ParseChildren(true)]
		public class AttachmentItem : Control, INamingContainer , IPostBackEventHandler
		{
				/// <summary>
				/// Set once by the constructor; every provider call, style and display option this
				/// item uses is reached through it.
				/// </summary>
				internal UploadAttachments Owner;
				HtmlInputCheckBox _chkbox;
				Guid _fileGuid;
				bool _isCustom;
				string _tempPath;
				string _fileName;
				/// <summary>
				/// Stays -1 until InitProperties fills it in from the provider.
				/// </summary>
				int _fileSize = -1;
				Control _template;

				/// <summary>
				/// Render formats this with the HTML-encoded name as {0}, the upload marker (empty
				/// for custom items) as {1}, the size string as {2} and the guid as {3}. With the
				/// default, an uploaded file shows as "a.txt (*)" and a custom one as "a.txt ()".
				/// </summary>
				internal string ItemFormat = "{0} ({1})";
				internal string UploadMarker = "*";

				/// <summary>
				/// The checkbox is added as the first child and is checked by default; its fixed ID
				/// stays unique per row because the item is a naming container.
				/// </summary>
				protected internal AttachmentItem(UploadAttachments parent)
				{
						Owner = parent;
						_chkbox = new HtmlInputCheckBox();
						_chkbox.ID = "_ItemCB";
						_chkbox.Checked = true;
						_chkbox.ServerChange += new EventHandler(CheckBox_ServerChange);

						Controls.Add(_chkbox);
				}

				public bool Checked
				{
						get
						{
								return _chkbox.Checked;
						}

						set
						{
								_chkbox.Checked = value;
						}
				}

				/// <summary>
				/// ASP.NET raises this when the posted checkbox state differs from the state saved
				/// in view state, and it is passed on to the owner as an event about this item.
				/// </summary>
				void CheckBox_ServerChange(object sender, EventArgs e)
				{
						Owner.RaiseAttachmentCheckChanged(new AttachmentItemEventArgs(this));
				}

				/// <summary>
				/// Returns false when the provider does not have the file, and callers then drop
				/// the item.
				/// </summary>
				internal bool SetFileInfo(Guid fileGuid, bool custom)
				{
						_fileGuid = fileGuid;
						_isCustom = custom;

						return InitProperties();
				}

				/// <summary>
				/// For custom items, a provider query is opened, existence, temp path, name and
				/// size are read through it, and the query is closed in finally, also on the early
				/// false return. For uploaded items, the file system path is read only when the
				/// provider supports the file system, so otherwise _tempPath stays null.
				/// </summary>
				protected virtual bool InitProperties() 
				{
						if (_isCustom)
						{
								Owner.EnsureCustomProviderSet();

								object query = Owner._customProvider.OpenQuery(_fileGuid);
								try
								{
										if (!Owner._customProvider.FileExists(_fileGuid, query))
												return false;
										_tempPath = Owner._customProvider.HasTempPath(_fileGuid, query);
										_fileName = Owner._customProvider.GetFileName(_fileGuid, query);
										_fileSize = Owner._customProvider.GetFileSize(_fileGuid, query);
								}
								finally
								{
										Owner._customProvider.CloseQuery(query);
								}
						}
						else
						{
								UploaderProvider provider = Owner.GetUploaderProvider();

								if (provider.SupportFS)
										_tempPath = provider.GetFSPath(FileGuid);

								bool persisted;
								if (! provider.GetInfo(FileGuid, out _fileName, out _fileSize, out persisted))
										return false;
								// A file the provider knows but reports as not persisted is treated
								// like a missing one, and the item is rejected.
								if (! persisted)
										return false;
						}
						return true;
				}

				/// <summary>
				/// Only the guid and the custom flag are saved; LoadViewState gets name, size and
				/// path again from the provider.
				/// </summary>
				protected override object SaveViewState()
				{
						return new object[] { base.SaveViewState(), _fileGuid, _isCustom};
				}

				/// <summary>
				/// The array layout must match SaveViewState: base state at 0, guid at 1, custom
				/// flag at 2.
				/// </summary>
				protected override void LoadViewState(object savedState)
				{
						object[] state = (object[])savedState;

						base.LoadViewState(state[0]);

						_fileGuid = (Guid)state[1];
						_isCustom = (bool)state[2];

						// If the file has left the provider since the last request, the item
						// removes itself from the owner's table and the count is refreshed.
						if (! InitProperties())
						{
								Owner.itemsTable.Controls.Remove(this);
								Owner.UpdateItemCount();
								return;
							}
				}

				public Guid FileGuid
				{
						get
						{
								return _fileGuid;
						}
				}

				public bool IsCustom
				{
						get
						{
								return _isCustom;
						}
				}

				/// <summary>
				/// Asks the owner's uploader provider on every call, even for custom items.
				/// </summary>
				public bool ProviderSupportFS
				{
						get
						{
								return Owner.GetUploaderProvider().SupportFS;
						}
				}

				/// <summary>
				/// Null when InitProperties got no file system path.
				/// </summary>
				public string GetTempFilePath()
				{
						return _tempPath;
				}

				/// <summary>
				/// 文件在客户机上的原始名称
				/// </summary>
				public string FileName
				{
						get
						{
								return _fileName;
						}
				}

				public int FileSize
				{
						get
						{
								return _fileSize;
						}
				}

				/// <summary>
				/// Unchecked items and custom-provider items are both left out.
				/// </summary>
				public bool ShouldSave
				{
						get
						{
								return Checked && !IsCustom;
						}
				}

				/// <summary>
				/// 客户机端插入的一段额外的脚本代码。
				/// </summary>
				public string ClientData
				{
						get
						{
								// A missing value reads as an empty string, never null.
								object o = this.ViewState["ClientData"];
								if (o == null)
										return "";
								return (string)o;
						}
						set
						{
								this.ViewState["ClientData"] = value ;
						}
				}

				/// <summary>
				/// Values live in the item's view state under a prefixed key, so they last across
				/// postbacks; a key that was never set returns null.
				/// </summary>
				public string GetCustomData(string key)
				{
						return this.ViewState["CustomData-" + key] as string;
				}

				public void SetCustomData(string key, string value)
				{
						this.ViewState["CustomData-"  + key] = value;
				}

				/// <summary>
				/// 删除文件本身以及所有相关的资源
				/// </summary>
				public void Delete()
				{
						DeleteItem();
				}

				/// <summary>
				/// For custom items the query is closed in finally right after OpenFileStream
				/// returns, while the caller still holds the stream.
				/// </summary>
				public Stream OpenStream()
				{
						if (_isCustom)
						{
								Owner.EnsureCustomProviderSet();

								object query = Owner.CustomProvider.OpenQuery(FileGuid);
								try
								{
										return Owner.CustomProvider.OpenFileStream(FileGuid, query);
								}
								finally
								{
										Owner.CustomProvider.CloseQuery(query);
								}
						}
						else
								return Owner.GetUploaderProvider().OpenStream(FileGuid);
				}

				/// <summary>
				/// For custom items, an existing temp path is copied straight over newpath;
				/// otherwise the provider stream is copied in 64 KB chunks until Read returns zero
				/// or throws EndOfStreamException. Each custom path returns inside the try, so the
				/// uploader provider call at the end runs only for non-custom items.
				/// </summary>
				public void CopyTo(string newpath)
				{
						if (newpath == null)
								throw new ArgumentNullException("newpath");

						newpath = UploadHelpers.GetFullPath(newpath);

						if (_isCustom)
						{
								Owner.EnsureCustomProviderSet();

								object query = Owner.CustomProvider.OpenQuery(FileGuid);
								try
								{
										string path = Owner.CustomProvider.HasTempPath(FileGuid, query);
										if (path != null)
										{
												File.Copy(path, newpath, true );
												return;
										}
										using (Stream input = Owner.CustomProvider.OpenFileStream(FileGuid, query))
										{
												// FileMode.Create truncates any file already at
												// newpath.
												using (Stream output = new FileStream(newpath, FileMode.Create, FileAccess.Write ))
												{
														byte[] buffer = new byte[65536];
														while (true)
														{
																int count;
																try
																{
																		count = input.Read(buffer, 0, buffer.Length );
																}
																catch (EndOfStreamException)
																{
																		return;
																}
																if (count <= 0)
																		return;
																output.Write(buffer, 0, count);
														}
												}
										}
								}
								finally
								{
										Owner.CustomProvider.CloseQuery(query);
								}
						}

						Owner.GetUploaderProvider().CopyTo(FileGuid, newpath);
				}

				/// <summary>
				/// Built like CopyTo, but a custom temp file is moved with File.Move, which does
				/// not overwrite an existing target; without a temp path the stream is copied to
				/// newpath.
				/// </summary>
				public void MoveTo(string newpath)
				{
						if (newpath == null)
								throw new ArgumentNullException("newpath");


						newpath = UploadHelpers.GetFullPath(newpath);

						if (_isCustom)
						{
								Owner.EnsureCustomProviderSet();

								object query = Owner.CustomProvider.OpenQuery(FileGuid);
								try
								{
										string path = Owner.CustomProvider.HasTempPath(FileGuid, query);
										if (path != null)
										{
												File.Move(path, newpath );
												return; 
										}
										using (Stream input = Owner.CustomProvider.OpenFileStream(FileGuid, query))
										{
												using (Stream output = new FileStream(newpath, FileMode.Create, FileAccess.Write))
												{
														byte[] buffer = new byte[65536];
														while (true)
														{
																int count;
																try
																{
																		count = input.Read(buffer, 0, buffer.Length);
																}
																catch (EndOfStreamException)
																{
																		return;
																}
																if (count <= 0)
																		return;
																output.Write(buffer, 0, count);
														}
												}
										}
								}
								finally
								{
										Owner.CustomProvider.CloseQuery(query);
								}
						}

						Owner.GetUploaderProvider().MoveTo(FileGuid, newpath);
				}

				public void Remove()
				{
						RemoveItem();
				}

				/// <summary>
				/// The item stays in the table and keeps its view state, but ShouldSave becomes
				/// false.
				/// </summary>
				public void HideAndUncheck()
				{
						Checked = false;
						Visible = false;
				}

				public void ChangeToCustom(Guid newguid)
				{
						ReplaceWithCustom(newguid);
				}

				/// <summary>
				/// Deletes the stored file through the provider the custom flag selects, then
				/// removes the row; RemoveItem removes only the row and leaves the file alone.
				/// </summary>
				internal void DeleteItem()
				{
						if (_isCustom)
						{
								object query = Owner._customProvider.OpenQuery(_fileGuid);
								try
								{
										Owner._customProvider.DeleteFile(_fileGuid, query);
								}
								finally
								{
										Owner._customProvider.CloseQuery(query);
								}
						}
						else
								Owner.GetUploaderProvider().Delete(FileGuid);

						Owner.itemsTable.Controls.Remove(this);
						Owner.UpdateItemCount();
				}

				internal void RemoveItem()
				{
						Owner.itemsTable.Controls.Remove(this);
						Owner.UpdateItemCount();
				}

				/// <summary>
				/// An uploaded file is deleted first, because the item is about to point at the
				/// custom guid; a custom file is left where it is.
				/// </summary>
				internal void ReplaceWithCustom(Guid newguid)
				{
						if (!_isCustom)
								Owner.GetUploaderProvider().Delete(FileGuid);

						// A guid the custom provider does not have leaves nothing to list.
						if (!SetFileInfo(newguid, true))
								RemoveItem();
				}

				// DataItem support

				public AttachmentItem DataItem
				{
						get
						{
								return this;
						}
				}

				/// <summary>
				/// Lets the owner's handlers read this item, which is also exposed as DataItem,
				/// while data binding runs.
				/// </summary>
				protected override void OnDataBinding(EventArgs e)
				{
						base.OnDataBinding(e);
						Owner.RaiseAttachmentDataBound( new AttachmentItemEventArgs(this));
				}

				/// <summary>
				/// Template content goes into a new container control, so Render can place it as
				/// one unit at the chosen position.
				/// </summary>
				internal void ApplyTemplate(ITemplate template)
				{
						_template = new Control();
						Controls.Add(_template);

						template.InstantiateIn(_template);
				}

				void BeginCell(HtmlTextWriter writer)
				{
						if (Owner._itemCellStyle != null)
								Owner._itemCellStyle.AddAttributesToRender(writer);
						writer.RenderBeginTag(HtmlTextWriterTag.Td);
				}

				/// <summary>
				/// Renders the template only when the configured position matches this slot, so it
				/// appears in at most one slot.
				/// </summary>
				void RenderTemplateAt(HtmlTextWriter writer, AttachmentItemTemplatePosition current, AttachmentItemTemplatePosition wanted)
				{
						if (_template != null && current == wanted)
								_template.RenderControl(writer);
				}

				void RenderCheckBox(HtmlTextWriter writer)
				{
						if (Owner._itemCheckStyle != null)
								Owner._itemCheckStyle.AddAttributesToRender(writer);
						_chkbox.RenderControl(writer);
				}

				/// <summary>
				/// The href is a postback to this control that carries the argument, and
				/// RaisePostBackEvent receives it; without a Page no href is written.
				/// </summary>
				void RenderLinkCell(HtmlTextWriter writer, string argument, string cssClass, string text)
				{
						writer.RenderBeginTag(HtmlTextWriterTag.Td);
						if (Page != null)
								writer.AddAttribute(HtmlTextWriterAttribute.Href, Page.ClientScript.GetPostBackClientHyperlink(this, argument));
						writer.AddAttribute(HtmlTextWriterAttribute.Class, cssClass);
						writer.RenderBeginTag(HtmlTextWriterTag.A);
						writer.Write(text);
						writer.RenderEndTag();
						writer.RenderEndTag();
				}

				/// <summary>
				/// Writes the icon and checkbox cell, then the label cell, then a template cell
				/// when the position is AnotherCell, then the optional action and remove link
				/// cells. Without a template the position stays AnotherCell, but nothing is
				/// rendered for it.
				/// </summary>
				protected override void Render(HtmlTextWriter writer)
				{
						AttachmentItemTemplatePosition position = AttachmentItemTemplatePosition.AnotherCell;
						if (_template != null)
								position = Owner.ItemTemplatePosition;

						// 第一格：图标和复选框
						BeginCell(writer);

						if (Owner.ShowFileIcons)
						{
								writer.AddAttribute(HtmlTextWriterAttribute.Src, ResolveUrl(ResourceHelper.GetResourceHandler(Context) + "?type=file&file=circle.png"));
								writer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
								writer.AddAttribute(HtmlTextWriterAttribute.Width, "16");
								writer.AddAttribute(HtmlTextWriterAttribute.Height, "16");
								writer.RenderBeginTag(HtmlTextWriterTag.Img);
								writer.RenderEndTag();
						}

						RenderTemplateAt(writer, position, AttachmentItemTemplatePosition.BeforeCheckBox);

						if (Owner.ShowCheckBoxes)
						{
								RenderCheckBox(writer);
						}
						else
						{
								// When checkboxes are hidden, the checkbox is still rendered
								// inside a hidden span, so its input still takes part in form
								// posts.
								writer.AddStyleAttribute("display", "none");
								writer.RenderBeginTag(HtmlTextWriterTag.Span);
								RenderCheckBox(writer);
								writer.RenderEndTag();
						}

						RenderTemplateAt(writer, position, AttachmentItemTemplatePosition.AfterCheckBox);

						writer.RenderEndTag();

						// 第二格：文件名称和大小
						BeginCell(writer);

						RenderTemplateAt(writer, position, AttachmentItemTemplatePosition.BeforeText);

						if (Owner._itemLabelStyle != null)
								Owner._itemLabelStyle.AddAttributesToRender(writer);
						writer.RenderBeginTag(HtmlTextWriterTag.Span);
						if (_template != null && position == AttachmentItemTemplatePosition.ReplaceText)
						{
								_template.RenderControl(writer);
						}
						else
						{
								// The file name is HTML-encoded before formatting, and the size
								// string comes from UploadHelpers.GetSizeString.
								string text = string.Format(ItemFormat, HttpUtility.HtmlEncode(FileName), _isCustom ? "" : UploadMarker, UploadHelpers.GetSizeString(FileSize), FileGuid);
								writer.Write(text);
						}
						writer.RenderEndTag();

						RenderTemplateAt(writer, position, AttachmentItemTemplatePosition.AfterText);

						writer.RenderEndTag();

						if (_template != null && position == AttachmentItemTemplatePosition.AnotherCell)
						{
								BeginCell(writer);
								_template.RenderControl(writer);
								writer.RenderEndTag();
						}

						if (Owner.ShowActionButtons)
								RenderLinkCell(writer, "ACTION", "UploaderActionButton", Owner.ActionButtonText);

						if (Owner.ShowRemoveButtons)
								RenderLinkCell(writer, "REMOVE", "UploaderRemoveButton", Owner.RemoveButtonText);
				}

				#region IPostBackEventHandler Members

				/// <summary>
				/// The owner's handler gets args with the configured behavior and may change it.
				/// AutoRemove then becomes HideAndUncheck for custom items and Delete for uploaded
				/// ones, so removing an uploaded file deletes it and removing a custom one hides
				/// it.
				/// </summary>
				void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
				{
						AttachmentItemEventArgs args = new AttachmentItemEventArgs(this);

						if (eventArgument == "REMOVE")
						{
								// The owner's handler may overwrite args.Behavior before it is acted
								// on below.
								args.Behavior = Owner.RemoveButtonBehavior;
								Owner.OnAttachmentRemoveClicked(args);
						}
						if (eventArgument == "ACTION")
						{
								args.Behavior = Owner.ActionButtonBehavior;
								Owner.OnAttachmentActionClicked(args);
						}

						// 这里上传文件控件自己特有的内部处理 - 文件删除，还是隐藏。

						if (args.Behavior == AttachmentItemBehavior.AutoRemove)
						{
								if (IsCustom)
										args.Behavior = AttachmentItemBehavior.HideAndUncheck;
								else
										args.Behavior = AttachmentItemBehavior.Delete;
						}

						if (args.Behavior == AttachmentItemBehavior.HideAndUncheck)
						{
								// The earlier state decides whether a check-changed event is due;
								// an item that was already unchecked raises only the hidden event.
								bool ischecked = Checked;

								HideAndUncheck();

								if (ischecked)
										Owner.RaiseAttachmentCheckChanged( args );

								Owner.OnAttachmentHided(args);
								}

						if (args.Behavior == AttachmentItemBehavior.Delete)
						{
								Delete();
						}

				}
				#endregion

		}
}
