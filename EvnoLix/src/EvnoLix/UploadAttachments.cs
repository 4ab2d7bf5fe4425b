/*
 * Provides an upload control that keeps each uploaded file as an AttachmentItem child of an inner
 * table, and renders that table after the base uploader's output. When an upload completes,
 * OnFileUploaded asks the uploader provider whether the file exists, builds an item, adds it to
 * the table and raises AttachmentAdded. It takes the item back out if the provider then stops
 * reporting the file. The item count is saved in view state under "!ItemCount", so on the next
 * request CreateChildControls can rebuild that many items, and RenameControls gives them
 * positional IDs Item0, Item1 and so on. Display flags, texts and three lazily created styles live
 * in view state, and the nested table reads them from its parent while rendering.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Security.Permissions;
using System.Security.Principal;

namespace EvnoLix
{
    /// <summary>
    /// Attachments for AjaxUploader
    /// </summary>
    [DefaultEvent("AttachmentAdded")]
    [Themeable(true)]
    [System.ComponentModel.Designer(typeof(EvnoLix.Design.UploadAttachmentsDesigner))]
    public class UploadAttachments : UploadFileBase
    {
        /// <summary>
        /// Upload multiple files
        /// </summary>
        private const string _DefaultInsertText = "Upload multiple files";

        /// <summary>
        /// Inner table whose child controls are the attachment items themselves; the indexer, the
        /// item count, the renaming and the render loop all work on its Controls collection and
        /// cast each child to AttachmentItem.
        /// </summary>
        internal AttachmentsTable itemsTable;

        /// <summary>
        /// Default header
        /// </summary>
        private const string defaultTableHeaderTemplate = "<td nowrap='nowrap'></td><td>Files</td>";

        /// <summary>
        /// Collection built over this control in the constructor; Items hands it out only after
        /// child controls have been ensured.
        /// </summary>
        private AttachmentItemCollection _items;

        /// <summary>
        /// The header row style
        /// </summary>
        protected internal TableItemStyle _headerRowStyle;

        /// <summary>
        /// The checkbox style for attached item
        /// </summary>
        protected internal Style _itemCheckStyle;

        /// <summary>
        /// The attached item's style
        /// </summary>
        protected internal TableItemStyle _itemCellStyle;

        /// <summary>
        /// Held in a plain field, not in view state, so it has to be assigned on each request
        /// before items are created, because CreateAttachmentItem applies it to every new or
        /// rebuilt item.
        /// </summary>
        private ITemplate _itemTemplate;

        /// <summary>
        /// Occurs when a attachment item's check box is checked or unchecked
        /// </summary>
        public event AttachmentItemEventHandler AttachmentCheckChanged;

        /// <summary>
        /// Lets attachment items in the same assembly raise the event; it goes through the
        /// overridable OnAttachmentCheckChanged, so a subclass can act before or instead of the
        /// subscribers.
        /// </summary>
        internal void RaiseAttachmentCheckChanged(AttachmentItemEventArgs args)
        {
            OnAttachmentCheckChanged(args);
        }

        /// <summary>
        /// Occurs when attachment item is bound
        /// </summary>
        public event AttachmentItemEventHandler AttachmentDataBound;

        /// <summary>
        /// Same routing as RaiseAttachmentCheckChanged, here through the overridable
        /// OnAttachmentDataBound.
        /// </summary>
        internal void RaiseAttachmentDataBound(AttachmentItemEventArgs args)
        {
            OnAttachmentDataBound(args);
        }

        /// <summary>
        /// the event handler when attachment item hide its self
        /// </summary>
        public event AttachmentItemEventHandler AttachmentHided;

        /// <summary>
        /// occurs when OnAttachmentCheckChanged is called
        /// </summary>
        /// <param name="args"></param>
        protected virtual void OnAttachmentCheckChanged(AttachmentItemEventArgs args)
        {
            // The event field is null while no handler is attached, so invoking it without this
            // test would throw NullReferenceException; the other On methods use the same guard.
            if (AttachmentCheckChanged != null)
            {
                AttachmentCheckChanged(this, args);
            }
        }

        /// <summary>
        /// used by internal
        /// </summary>
        /// <param name="args"></param>
        protected internal virtual void OnAttachmentHided(AttachmentItemEventArgs args)
        {
            if (AttachmentHided != null)
            {
                AttachmentHided(this, args);
            }
        }

        /// <summary>
        /// Occurs when Action button of attachment item is clicked
        /// </summary>
        public event AttachmentItemEventHandler AttachmentActionClicked;

        /// <summary>
        /// occurs hwen OnAttachmentActionClicked is called
        /// </summary>
        /// <param name="args"></param>
        protected internal virtual void OnAttachmentActionClicked(AttachmentItemEventArgs args)
        {
            if (AttachmentActionClicked != null)
            {
                AttachmentActionClicked(this, args);
            }
        }

        /// <summary>
        /// Occurs when RemoveButton of attachment item is clicked
        /// </summary>
        public event AttachmentItemEventHandler AttachmentRemoveClicked;

        /// <summary>
        /// occurs when OnAttachmentRemoveClicked is called
        /// </summary>
        /// <param name="args"></param>
        protected internal virtual void OnAttachmentRemoveClicked(AttachmentItemEventArgs args)
        {
            if (AttachmentRemoveClicked != null)
            {
                AttachmentRemoveClicked(this, args);
            }
        }

        /// <summary>
        /// Get table from attachments
        /// </summary>
        /// <returns></returns>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public WebControl GetItemsTable()
        {
            // Forces the child items to be built first, so a caller sees the items rebuilt from
            // the saved count rather than an empty table.
            EnsureChildControls();
            return itemsTable;
        }

        /// <summary>
        /// Gets all attachment items
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public AttachmentItemCollection Items
        {
            get
            {
                // Ensuring child controls before returning means the collection reflects the items
                // recreated from view state and not an empty table.
                EnsureChildControls();
                return _items;
            }
        }

        /// <summary>
        /// ctor
        /// </summary>
		public UploadAttachments()
        {
            // The default caption goes through the overridden setter. The table is created and
            // added here, before CreateChildControls, so itemsTable is never null and properties
            // such as TableStyle can be read at any stage.
            InsertText = _DefaultInsertText;
            itemsTable = new AttachmentsTable(this);
            Controls.Add(itemsTable);
            _items = new AttachmentItemCollection(this);
        }

        #region Flags

        /// <summary>
        /// Flags to control upload multiple files
        /// </summary>
        [DefaultValue(true)]
        public override bool MultipleFilesUpload
        {
            get
            {
                // A missing entry means the value was never set, which reads as true; only an
                // explicitly stored false turns multiple-file upload off.
                object o = ViewState["MultipleFilesUpload"];
                return o == null || (bool)o;
            }
            set
            {
                ViewState["MultipleFilesUpload"] = value;
            }
        }

        #endregion

        protected override int GetUploadedFileCount()
        {
            // Only visible items are counted, so hidden items are left out; with no items the
            // result is 0.
            int count = 0;
            foreach (AttachmentItem item in Items)
                if (item.Visible)
                    count++;
            return count;
        }

        /// <summary>
        /// Upload multiple files
        /// </summary>
        [DefaultValue(_DefaultInsertText)]
        public override string InsertText
        {
            get
            {
                // The property is only redeclared so that its designer default matches the caption
                // the constructor assigns.
                return base.InsertText;
            }
            set
            {
                base.InsertText = value;
            }
        }

        #region Styles

        /// <summary>
        /// The table's style for rendering uploaded attachment.
        /// </summary>
        [Category("Styles"), DesignerSerializationVisibility(DesignerSerializationVisibility.Content), DefaultValue(null), NotifyParentProperty(true), PersistenceMode(PersistenceMode.InnerProperty)]
        public TableStyle TableStyle
        {
            get
            {
                // The cast holds because AttachmentsTable.CreateControlStyle returns a TableStyle
                // backed by the table's own view state, so these settings persist with the table.
                return (TableStyle)itemsTable.ControlStyle;
            }
        }

        /// <summary>
        /// The checkbox style for attached item
        /// </summary>
        [Category("Styles"), DesignerSerializationVisibility(DesignerSerializationVisibility.Content), DefaultValue(null), NotifyParentProperty(true), PersistenceMode(PersistenceMode.InnerProperty)]
        public Style ItemCheckStyle
        {
            get
            {
                // Created on first access. If view state tracking has already begun, the new style
                // must start tracking too, otherwise changes made to it now would not be marked
                // dirty and SaveViewState would drop them.
                if (_itemCheckStyle == null)
                {
                    _itemCheckStyle = new Style();
                    if (IsTrackingViewState)
                        ((IStateManager)_itemCheckStyle).TrackViewState();
                }

                return _itemCheckStyle;
            }
        }
        /// <summary>
        /// The Attached item's style
        /// </summary>
        [Category("Styles"), DesignerSerializationVisibility(DesignerSerializationVisibility.Content), DefaultValue(null), NotifyParentProperty(true), PersistenceMode(PersistenceMode.InnerProperty)]
        public TableItemStyle ItemCellStyle
        {
            get
            {
                if (_itemCellStyle == null)
                {
                    _itemCellStyle = new TableItemStyle();

                    if (IsTrackingViewState)
                        ((IStateManager)_itemCellStyle).TrackViewState();
                }

                return _itemCellStyle;
            }
        }

        /// <summary>
        /// The header row style
        /// </summary>
        [Category("Styles"), DesignerSerializationVisibility(DesignerSerializationVisibility.Content), DefaultValue(null), NotifyParentProperty(true), PersistenceMode(PersistenceMode.InnerProperty)]
        public TableItemStyle HeaderRowStyle
        {
            get
            {
                if (_headerRowStyle == null)
                {
                    _headerRowStyle = new TableItemStyle();

                    if (IsTrackingViewState)
                        ((IStateManager)_headerRowStyle).TrackViewState();
                }

                return _headerRowStyle;
            }
        }

        #endregion

        #region State management

        protected override void LoadViewState(object savedState)
        {
            // Expects the four-slot array built by SaveViewState: slot 0 holds the base state, and
            // slots 1 to 3 hold the check, cell and header styles in that order. A non-null slot
            // goes through the property getter, which creates the style on demand so its saved
            // settings can be restored into it.
            object[] objects = (object[])savedState;
            base.LoadViewState(objects[0]);

            if (objects[1] != null)
                ((IStateManager)ItemCheckStyle).LoadViewState(objects[1]);
            if (objects[2] != null)
                ((IStateManager)ItemCellStyle).LoadViewState(objects[2]);
            if (objects[3] != null)
                ((IStateManager)HeaderRowStyle).LoadViewState(objects[3]);
        }

        protected override object SaveViewState()
        {
            // Slots for styles that were never created stay null, so LoadViewState skips them and
            // those styles stay uncreated on the next request.
            object[] objects = new object[4];
            objects[0] = base.SaveViewState();
            if (_itemCheckStyle != null)
                objects[1] = ((IStateManager)_itemCheckStyle).SaveViewState();
            if (_itemCellStyle != null)
                objects[2] = ((IStateManager)_itemCellStyle).SaveViewState();
            if (_headerRowStyle != null)
                objects[3] = ((IStateManager)_headerRowStyle).SaveViewState();
            return objects;
        }

        protected override void TrackViewState()
        {
            // Styles created before tracking began start tracking only here, so later changes to
            // them end up in SaveViewState.
            base.TrackViewState();

            if (_itemCheckStyle != null)
                ((IStateManager)_itemCheckStyle).TrackViewState();
            if (_itemCellStyle != null)
                ((IStateManager)_itemCellStyle).TrackViewState();
            if (_headerRowStyle != null)
                ((IStateManager)_headerRowStyle).TrackViewState();
        }

        #endregion

        #region New properties

        /// <summary>
        /// A template for attachment item
        /// </summary>
        [Browsable(false), TemplateInstance(TemplateInstance.Multiple), TemplateContainer(typeof(AttachmentItem)), DefaultValue(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), PersistenceMode(PersistenceMode.InnerProperty)]
        public ITemplate ItemTemplate
        {
            get
            {
                return _itemTemplate;
            }
            set
            {
                _itemTemplate = value;
            }
        }

        /// <summary>
        /// The template position
        /// </summary>
        [DefaultValue(AttachmentItemTemplatePosition.AnotherCell)]
        public AttachmentItemTemplatePosition ItemTemplatePosition
        {
            get
            {
                // Stored as an int under the short key "ITP" and cast back to the enum; an absent
                // entry means AnotherCell.
                object o = ViewState["ITP"];

                if (o != null)
                    return (AttachmentItemTemplatePosition)((int)o);
                else
                    return AttachmentItemTemplatePosition.AnotherCell;
            }
            set
            {
                ViewState["ITP"] = (int)value;
            }
        }

        /// <summary>
        /// The text placed at the attachment's table header
        /// default is "<td nowrap='nowrap'></td><td>Files</td>"
        /// </summary>
        [DefaultValue(defaultTableHeaderTemplate)]
        public string TableHeaderTemplate
        {
            get
            {
                // Both render paths write this value into the output as raw markup, inside the
                // table row (or directly inside the table in design mode), so it is meant to hold
                // whole td elements like the default.
                object o = ViewState["TableHeaderTemplate"];

                if (o != null)
                    return (string)o;
                else
                    return defaultTableHeaderTemplate;
            }
            set
            {
                ViewState["TableHeaderTemplate"] = value;
            }
        }

        /// <summary>
        /// The text placed at header of attachment's Template
        /// This text only works on the template at AnotherCell,NextLine modes.
        /// </summary>
        [DefaultValue("")]
        public string TemplateHeaderText
        {
            get
            {
                // Emitted only when an item template is set and ItemTemplatePosition is
                // AnotherCell; an empty value yields an empty header cell.
                object o = ViewState["TemplateHeaderText"];

                if (o != null)
                    return (string)o;
                else
                    return "";
            }
            set
            {
                ViewState["TemplateHeaderText"] = value;
            }
        }

        /// <summary>
        /// The text placed at Remove Button cell's header
        /// </summary>
        [DefaultValue("")]
        public string RemoveHeaderText
        {
            get
            {
                // Used only when ShowRemoveButtons is true, as the text of the last header cell.
                object o = ViewState["RemoveHeaderText"];

                if (o != null)
                    return (string)o;
                else
                    return "";
            }
            set
            {
                ViewState["RemoveHeaderText"] = value;
            }
        }

        /// <summary>
        /// The text placed at Action Button cell's header
        /// </summary>
        [DefaultValue("")]
        public string ActionHeaderText
        {
            get
            {
                // Used only when ShowActionButtons is true, in the header cell placed before the
                // remove header.
                object o = ViewState["ActionHeaderText"];

                if (o != null)
                    return (string)o;
                else
                    return "";
            }
            set
            {
                ViewState["ActionHeaderText"] = value;
            }
        }

        /// <summary>
        /// Whether to show table header
        /// </summary>
        [DefaultValue(true)]
        public bool ShowTableHeader
        {
            get
            {
                // Defaults to true. Render reads it to decide whether an empty table may still
                // appear, and the table reads it to decide whether to emit its header row.
                object o = ViewState["ShowTableHeader"];
                return o == null || (bool)o;
            }
            set
            {
                ViewState["ShowTableHeader"] = value;
            }
        }

        /// <summary>
        /// Hide the whole table when there is no items is uploaded
        /// </summary>
        [DefaultValue(true)]
        public bool HideNoItemTable
        {
            get
            {
                object o = ViewState["HideNoItemTable"];
                // Render outputs a table that has no visible items only when this flag is false
                // and the header is shown.
                return o == null || (bool)o;
            }
            set
            {
                ViewState["HideNoItemTable"] = value;
            }
        }

        /// <summary>
        /// A flag to control whether to show the icons before a attachment item
        /// </summary>
        [DefaultValue(true)]
        public bool ShowFileIcons
        {
            get
            {
                object o = ViewState["ShowFileIcons"];
                return o == null || (bool)o;
            }
            set
            {
                ViewState["ShowFileIcons"] = value;
            }
        }

        /// <summary>
        /// A flag to control whether to show the check boxes before a attachment item
        /// </summary>
        [DefaultValue(true)]
        public bool ShowCheckBoxes
        {
            get
            {
                object o = ViewState["ShowCheckBoxes"];
                return o == null || (bool)o;
            }
            set
            {
                ViewState["ShowCheckBoxes"] = value;
            }
        }


        /// <summary>
        /// A flag to show "remove" button after each uploaded item
        /// </summary>
        [DefaultValue(true)]
        public bool ShowRemoveButtons
        {
            get
            {
                object o = ViewState["ShowRemoveButtons"];
                return o == null || (bool)o;
            }
            set
            {
                ViewState["ShowRemoveButtons"] = value;
            }
        }

        /// <summary>
        /// The text shown on remove button
        /// </summary>
        [DefaultValue("Remove")]
        public string RemoveButtonText
        {
            get
            {
                object o = ViewState["RemoveButtonText"];

                if (o != null)
                    return (string)o;
                else
                    return "Remove";
            }
            set
            {
                ViewState["RemoveButtonText"] = value;
            }
        }

        /// <summary>
        /// The behavior of remove button after it is clicked.
        /// </summary>
        [DefaultValue(AttachmentItemBehavior.AutoRemove)]
        public AttachmentItemBehavior RemoveButtonBehavior
        {
            get
            {
                // The enum value itself is boxed into view state, unlike ItemTemplatePosition,
                // which is stored as an int; an absent entry means AutoRemove.
                object o = ViewState["RemoveButtonBehavior"];
                if (o != null)
                    return (AttachmentItemBehavior)o;
                return AttachmentItemBehavior.AutoRemove;
            }
            set
            {
                ViewState["RemoveButtonBehavior"] = value;
            }
        }

        /// <summary>
        /// A flag to show Action buttons after each uploaded item
        /// </summary>
        [DefaultValue(false)]
        public bool ShowActionButtons
        {
            get
            {
                object o = ViewState["ShowActionButtons"];
                // Unlike the other flags, this one defaults to false: a missing entry and an
                // explicit false both hide the action buttons.
                return o != null && (bool)o;
            }
            set
            {
                ViewState["ShowActionButtons"] = value;
            }
        }

        /// <summary>
        /// The text shown on Action button
        /// </summary>
        [DefaultValue("Action")]
        public string ActionButtonText
        {
            get
            {
                object o = ViewState["ActionButtonText"];

                if (o != null)
                    return (string)o;
                else
                    return "Action";
            }
            set
            {
                ViewState["ActionButtonText"] = value;
            }
        }


        /// <summary>
        /// The behavior of Action button after it is clicked.
        /// </summary>
        [DefaultValue(AttachmentItemBehavior.None)]
        public AttachmentItemBehavior ActionButtonBehavior
        {
            get
            {
                object o = ViewState["ActionButtonBehavior"];
                if (o != null)
                    return (AttachmentItemBehavior)o;
                return AttachmentItemBehavior.None;
            }
            set
            {
                ViewState["ActionButtonBehavior"] = value;
            }
        }
        /// <summary>
        /// The CSS rule of the attachments' Table
        /// </summary>
        [DefaultValue("background-color:#ededed;margin-top:10px;margin-top:10px;font:normal 11px verdana;"), Category("Appearance")]
        public string AttachmentTableStyle
        {
            get
            {
                // AttachmentsTable.AddAttributesToRender emits this string as the table's style
                // attribute.
                object o = ViewState["AttachmentTableStyle"];

                if (o != null)
                    return (string)o;
                else
                    return "background-color:#ededed;margin-top:10px;margin-top:10px;font:normal 11px verdana;";
            }
            set
            {
                ViewState["AttachmentTableStyle"] = value;
            }
        }
        /// <summary>
        /// The CSS rule of attachments' Table's TR
        /// </summary>
        [DefaultValue("background-color:#ffffff;"), Category("Appearance")]
        public string AttachmentTRStyle
        {
            get
            {
                // Applied as the style attribute of the header row and of every visible item row.
                object o = ViewState["AttachmentTRStyle"];

                if (o != null)
                    return (string)o;
                else
                    return "background-color:#ffffff;";
            }
            set
            {
                ViewState["AttachmentTRStyle"] = value;
            }
        }
		
        #endregion
		
		/// <summary>
		/// Draws a static preview for the designer. It renders the insert button and the progress
		/// panel unless InsertButtonID or ProgressCtrlID names an external control, then a
		/// bordered, collapsed table with the header template and three sample rows.
		/// </summary>
		protected override void RenderDesignMode(HtmlTextWriter writer)
        {
            writer.Write("<br />");
			
            if (UploadHelpers.IsNullOrEmpty(InsertButtonID))
                InsertButton.RenderControl(writer);
            
            if (UploadHelpers.IsNullOrEmpty(ProgressCtrlID))
                ProgressPanel.RenderControl(writer);

            TableStyle.AddAttributesToRender(writer);
            writer.AddStyleAttribute("border-collapse", "collapse");
            writer.AddAttribute(HtmlTextWriterAttribute.Border, "1");
            writer.RenderBeginTag(HtmlTextWriterTag.Table);
            
			writer.Write(TableHeaderTemplate);

            // Three fake rows are drawn. Their names run from File1.rar to File3.rar, and their
            // sizes are 12345 times 3, 4 and 5, that is 37035, 49380 and 61725, which are passed
            // to GetSizeString.
            for (int i = 0; i < 3; i++)
            {
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                // Attributes added after the cell has opened are queued for the next tag, so the
                // check style, type and checked attributes land on the input and not on the td.
                ItemCheckStyle.AddAttributesToRender(writer);
                writer.AddAttribute(HtmlTextWriterAttribute.Type, "checkbox");
                writer.AddAttribute(HtmlTextWriterAttribute.Checked, "checked");
                writer.RenderBeginTag(HtmlTextWriterTag.Input);
                writer.RenderEndTag();
                writer.RenderEndTag();

                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                ItemLabelStyle.AddAttributesToRender(writer);
                writer.RenderBeginTag(HtmlTextWriterTag.Span);
                // ItemTextTemplate is filled with the file name as {0}, DirtyText as {1}, the size
                // string as {2} and a fresh Guid as {3}; a template that uses a higher index would
                // make string.Format throw FormatException.
                string str = string.Format(ItemTextTemplate, "File" + (i + 1) + ".rar", DirtyText, UploadHelpers.GetSizeString(12345 * (i + 3)), Guid.NewGuid());
                writer.Write(str);
                writer.RenderEndTag();
                writer.RenderEndTag();
                writer.RenderEndTag();
            }

            writer.RenderEndTag();
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // The base output comes first, so the attachments table always follows the uploader's
            // own markup; in design mode the method stops after that base output.
            base.Render(writer);

            if (IsDesignMode)
                return;

            // The table is written at most once, either because an empty table is allowed
            // (HideNoItemTable false and ShowTableHeader true) or because the loop finds a visible
            // item. For example, with HideNoItemTable true and two items that are both hidden,
            // nothing is rendered.
            if (itemsTable.Visible)
            {
                if (!HideNoItemTable && ShowTableHeader)
                {
                    itemsTable.RenderControl(writer);
                    return;
                }

                foreach (AttachmentItem item in Items)
                {
                    if (item.Visible)
                    {
                        itemsTable.RenderControl(writer);
                        return;
                    }
                }
            }
        }

        #region Events

        /// <summary>
        /// Raises the FileUploaded event.
        /// Create a Attachment item and add it into  "Items" properties
        /// </summary>
        /// <param name="args"></param>
        protected override void OnFileUploaded(UploaderEventArgs args)
        {
            // Children are ensured before anything is appended, so the items rebuilt from the
            // saved count come first and the new item goes after them. The base handler runs next,
            // then the provider is asked about args.FileGuid; when it reports no such file, no
            // item is created at all.
            EnsureChildControls();
            base.OnFileUploaded(args);
            string fileName; int fileSize; bool persisted;
            bool exists = GetUploaderProvider().GetInfo(args.FileGuid, out fileName, out fileSize, out persisted);

            if (!exists)
                return;

            AttachmentItem item = CreateAttachmentItem();

            // When SetFileInfo returns false, the item is never added, counted or announced.
            if (item.SetFileInfo(args.FileGuid, false))
            {
                itemsTable.Controls.Add(item);
                item.ClientData = args.ClientData;
                // Saving the count at once keeps view state in step, so the item is rebuilt on the
                // next request; the renaming gives it the ID for its position, for example Item2
                // when two items already exist.
                UpdateItemCount();

                AttachmentItemEventArgs itemArgs = new AttachmentItemEventArgs(item);

                // The finally block runs even if an AttachmentAdded handler throws. The provider
                // is asked again about the item's FileGuid, and if a handler left the file gone,
                // the item is removed from the table and the count is saved again.
                try
                {
                    OnAttachmentAdded(itemArgs);
                }
                finally
                {
                    exists = GetUploaderProvider().GetInfo(itemArgs.Item.FileGuid, out fileName, out fileSize, out persisted);
                    if (!exists)
                    {
                        itemsTable.Controls.Remove(item);
                        UpdateItemCount();
                    }
                }

                // The item is bound only when its file is still known; if a handler threw, the
                // exception has already left the method before this point.
                if (exists)
                    item.DataBind();
            }
        }

        /// <summary>
        /// Create a attachment item, but not added into Items
        /// </summary>
        /// <returns></returns>
        protected virtual AttachmentItem CreateAttachmentItem()
        {
            // Every item, whether new or rebuilt from view state, is created here, so the template
            // and the AttachmentCreated event apply to both; the item is not yet in the table when
            // the event fires.
            AttachmentItem item = new AttachmentItem(this);
            if (_itemTemplate != null)
                item.ApplyTemplate(_itemTemplate);
            OnAttachmentCreated(new AttachmentItemEventArgs(item));
            return item;
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // GetAttachmentCount reads the saved count from view state here, while
            // ChildControlsCreated is still false. That many blank items are appended in order, so
            // each lines up with the item at the same position on the previous request; a saved
            // count of 3 produces Item0, Item1 and Item2.
            int count = GetAttachmentCount();

            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    AttachmentItem item = CreateAttachmentItem();
                    itemsTable.Controls.Add(item);
                }
                RenameControls();
            }
        }

        /// <summary>
        /// Occurs when a attachment is created, but not added to Items
        /// </summary>
        public event AttachmentItemEventHandler AttachmentCreated;

        /// <summary>
        /// occurs when OnAttachmentCreated is called
        /// </summary>
        /// <param name="args"></param>
        protected virtual void OnAttachmentCreated(AttachmentItemEventArgs args)
        {
            if (AttachmentCreated != null)
            {
                AttachmentCreated(this, args);
            }
        }

        /// <summary>
        /// occurs when OnAttachmentDataBound is called
        /// </summary>
        /// <param name="args"></param>
        protected virtual void OnAttachmentDataBound(AttachmentItemEventArgs args)
        {
            if (AttachmentDataBound != null)
            {
                AttachmentDataBound(this, args);
            }
        }

        /// <summary>
        /// Occurs when a attachment item is added to Items
        /// </summary>
        public event AttachmentItemEventHandler AttachmentAdded;

        /// <summary>
        /// occurs when OnAttachmentAdded is called
        /// </summary>
        /// <param name="args"></param>
        protected virtual void OnAttachmentAdded(AttachmentItemEventArgs args)
        {
            if (AttachmentAdded != null)
            {
                AttachmentAdded(this, args);
            }
        }

        #endregion

        #region Providers

        /// <summary>
        /// The provider for custom attachments. 
        /// When you load attachments not uploaded by client, you can create any custom provider to get attachments' length and server path.
        /// </summary>
        [TypeConverter(typeof(System.ComponentModel.ReferenceConverter)), Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public IAttachmentProvider CustomProvider
        {
            get
            {
                return _customProvider;
            }
            set
            {
                _customProvider = value;
            }
        }

        /// <summary>
        /// Guards AddCustomAttachment: adding an item by Guid without a custom provider fails at
        /// once with a plain Exception.
        /// </summary>
        internal void EnsureCustomProviderSet()
        {
            if (_customProvider == null)
                throw new Exception("Missing CustomProvider");
        }

        /// <summary>
        /// Not kept in view state, so it has to be assigned on each request before
        /// AddCustomAttachment runs.
        /// </summary>
        internal protected IAttachmentProvider _customProvider;

        #endregion

        #region public help functions

        /// <summary>
        /// Add a attachment item with newly added file
        /// </summary>
        /// <param name="fileguid">fileguid</param>
        public void AddCustomAttachment(Guid fileguid)
        {
            // Follows the same sequence as an upload, but passes true as SetFileInfo's second
            // argument and raises no AttachmentAdded event; the item is counted, renamed and bound
            // immediately.
            EnsureChildControls();
            EnsureCustomProviderSet();

            AttachmentItem item = CreateAttachmentItem();
            item.SetFileInfo(fileguid, true);
            itemsTable.Controls.Add(item);
            UpdateItemCount();
            item.DataBind();
        }

        /// <summary>
        /// Update the inner table's control count
        /// </summary>
        protected internal void UpdateItemCount()
        {
            // The count stored here is what CreateChildControls rebuilds from on the next request.
            // Renaming afterwards makes IDs follow position, so removing the second of three items
            // turns the old Item2 into Item1.
            ViewState["!ItemCount"] = itemsTable.Controls.Count;
            RenameControls();
        }

        protected internal void RenameControls()
        {
            for (int i = 0; i < itemsTable.Controls.Count; i++)
            {
                itemsTable.Controls[i].ID = "Item" + i;
            }
        }

        /// <summary>
        /// Return the attachment's item count after OnLoad event
        /// </summary>
        /// <returns></returns>
        public int GetAttachmentCount()
        {
            // Once children exist, the table's live count is returned. Before that, the saved view
            // state count is used, and 0 when none was saved.
            if (ChildControlsCreated)
                return itemsTable.Controls.Count;
            object o = ViewState["!ItemCount"];
            if (o != null)
                return (int)o;
            return 0;
        }

        /// <summary>
        /// Delete a attachment
        /// </summary>
        /// <param name="index"></param>
        public void DeleteAttachment(int index)
        {
            EnsureChildControls();
            // The table indexer checks bounds and throws ArgumentOutOfRangeException for a
            // negative index or one at or past the item count.
            itemsTable[index].DeleteItem();
        }

        /// <summary>
        /// delete all unchecked attachments
        /// </summary>
        public void DeleteUncheckedAttachments()
        {
            EnsureChildControls();
            // Walks from the last index down, so if DeleteItem takes an item out of the table, the
            // positions still to be visited do not shift; the count is saved and the IDs
            // renumbered once, at the end.
            for (int i = GetAttachmentCount() - 1; i >= 0; i--)
            {

                if (!itemsTable[i].Checked)
                    itemsTable[i].DeleteItem();
            }
            UpdateItemCount();
        }

        /// <summary>
        /// Delete all attachments
        /// </summary>
        public void DeleteAllAttachments()
        {
            EnsureChildControls();
            // Same backward walk as DeleteUncheckedAttachments, but with no Checked test, followed
            // by one save of the count.
            for (int i = GetAttachmentCount() - 1; i >= 0; i--)
            {
                itemsTable[i].DeleteItem();
            }
            UpdateItemCount();
        }

        #endregion

        /// <summary>
        /// the table controls in attachments
        /// </summary>
        internal class AttachmentsTable : WebControl
        {
            /// <summary>
            /// The owning control supplies every display setting this table reads while rendering.
            /// </summary>
            private UploadAttachments _parent;

            public AttachmentsTable(UploadAttachments parent)
                : base(HtmlTextWriterTag.Table)
            {
				this._parent = parent;
                // A fixed ID gives the table the same naming path on every request, and the item
                // IDs sit under it.
                this.ID = "_Table";
            }


            protected override Style CreateControlStyle()
            {
                // Backing the style with the table's ViewState makes its settings persist with the
                // table; UploadAttachments.TableStyle casts the result to TableStyle.
                return new TableStyle(ViewState);
            }

            /// <summary>
            /// Get a attachment by index
            /// </summary>
            public AttachmentItem this[int index]
            {
                get
                {
                    // Checks bounds itself so that callers get ArgumentOutOfRangeException
                    // carrying the index; the cast then assumes the child is an AttachmentItem.
                    if (index < 0)
                        throw new ArgumentOutOfRangeException("index", index, "Index must large or equals to zero");
                    if (index >= Controls.Count)
                        throw new ArgumentOutOfRangeException("index", index, "Index out of range");
                    return (AttachmentItem)Controls[index];
                }
            }

            /// <summary>
            /// Get a copy of attachment items.
            /// </summary>
            public AttachmentItem[] GetItems()
            {
                // Builds the parent's children first; the returned array is a snapshot, so later
                // adds or removals do not change it.
                _parent.EnsureChildControls();
                AttachmentItem[] items = new AttachmentItem[Controls.Count];
                Controls.CopyTo(items, 0);
                return items;
            }

            protected override void AddAttributesToRender(HtmlTextWriter writer)
            {
                base.AddAttributesToRender(writer);
                writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "1");
                writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "2");
                // The style attribute carries AttachmentTableStyle, and min-width is 20 less than
                // the progress panel width, so a width of 300 gives 280px. The default class is
                // added only when no CssClass is set.
                writer.AddAttribute("style", _parent.AttachmentTableStyle);
                writer.AddStyleAttribute("min-width", (_parent.ProgressPanelWidth - 20).ToString() + "px");
                if (UploadHelpers.IsNullOrEmpty(CssClass))
                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "AjaxUploaderAttachmentsTable");
            }

            protected override void RenderContents(HtmlTextWriter writer)
            {
                // The header row uses the header style if one was ever created, adding the default
                // row class unless that style names its own; without a header style, only the
                // default class is applied.
                if (_parent.ShowTableHeader)
                {
                    if (_parent._headerRowStyle != null)
                    {
                        _parent._headerRowStyle.AddAttributesToRender(writer);
                        if (UploadHelpers.IsNullOrEmpty(_parent._headerRowStyle.CssClass))
                            writer.AddAttribute(HtmlTextWriterAttribute.Class, "AjaxUploaderAttachmentsTableRow", false);
                    }
                    else
                        writer.AddAttribute(HtmlTextWriterAttribute.Class, "AjaxUploaderAttachmentsTableRow", false);

                    writer.AddAttribute("style", _parent.AttachmentTRStyle);
                     writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                    // The raw header template comes first, followed by optional cells in the order
                    // template, action, remove, each emitted only when its feature is on.
                    writer.Write(_parent.TableHeaderTemplate);
                    if (_parent.ItemTemplate != null && _parent.ItemTemplatePosition == AttachmentItemTemplatePosition.AnotherCell)
                    {
                        writer.Write("<td nowrap='nowrap'>" + _parent.TemplateHeaderText + "</td>");
                    }
                    if (_parent.ShowActionButtons)
                    {
                        writer.Write("<td nowrap='nowrap'>" + _parent.ActionHeaderText + "</td>");
                    }
                    if (_parent.ShowRemoveButtons)
                    {
                        writer.Write("<td nowrap='nowrap'>" + _parent.RemoveHeaderText + "</td>");
                    }
                    writer.RenderEndTag();
                }

                // Read once before the loop and pushed into each item just before it renders, so
                // every row uses the parent's current format and marker.
                string itemFormat = _parent.ItemTextTemplate;
                string uploadMarker = _parent.DirtyText;

                foreach (AttachmentItem item in Controls)
                {
                    // Hidden items get no row at all; each visible item renders inside a row that
                    // is opened and closed here.
                    if (item.Visible)
                    {
                        writer.AddAttribute("style", _parent.AttachmentTRStyle);
                        writer.AddAttribute(HtmlTextWriterAttribute.Class, "AjaxUploaderAttachmentsTableRow", false);
                        writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                        item.ItemFormat = itemFormat;
                        item.UploadMarker = uploadMarker;
                        item.RenderControl(writer);
                        writer.RenderEndTag();
                    }
                }

                return;
            }

        }
    }
}
