/*
 * A server control for a rich-text editor. CreateChildControls turns ToolbarItems into a toolbar
 * Panel of buttons, drop-downs and separators. OnPreRender registers the client script, an
 * onsubmit call and a startup call that initialises the editor with the dialogs path and query.
 * Rendering writes the toolbar, an editable div and a hidden input named by UniqueID that holds
 * Text. On postback LoadPostData reads that input, filters it through FilterPostedHtml and stores
 * it in ViewState. Labels and tooltips come from Resources, loaded once per instance for the
 * editor's culture.
 */
namespace EvnoLix
{
    using System;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Globalization;
    using System.Text;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using EvnoLix.Impl;

    /// <summary>
    /// The rich-text editor: a toolbar, an editable area and a hidden field that carries the HTML
    /// back to the server. Creating it needs a licence (EditorLicenceProvider).
    /// </summary>
    [LicenseProvider(typeof(EditorLicenceProvider))]
    [ToolboxData("<{0}:Editor runat=\"server\"></{0}:Editor>")]
    [ValidationProperty("Text")]
    [DefaultProperty("Text")]
    public class Editor : WebControl, INamingContainer, IPostBackDataHandler
    {
        /// <summary>Width in pixels of one button image in the theme's toolbar image.</summary>
        public const int ToolbarImageSize = 20;

        /// <summary>The default toolbar; "|" is a separator.</summary>
        public const string DefaultToolbarItems = "Undo,Redo,Cut,Copy,Paste,|,FormatBlock,FontName,FontSize,|,Bold,Italic,Under,Strike,Superscript,Subscript,Unformat,|,Left,Center,Right,JustifyFull,|,NumList,BulList,Indent,Outdent,|,Link,Unlink,Rule,Image,Document,Template,|,SelectAll";

        /// <summary>
        /// Obtained in the constructor and released by Dispose.
        /// </summary>
        private License _License;
        private Panel _Toolbar;
        /// <summary>
        /// Indexes the toolbar's children by command name; CreateChildControls rebuilds both.
        /// </summary>
        private ToolControlCollecton _ToolControls;
        /// <summary>
        /// Filled on first use; a later change of Language does not reload it.
        /// </summary>
        private NameValueCollection _Resources;

        public Editor()
            : base(HtmlTextWriterTag.Div)
        {
            // Validate throws when no licence is granted, so without one the control cannot be
            // constructed.
            _License = LicenseManager.Validate(typeof(Editor), this);
        }

        public override void Dispose()
        {
            // The null check and the reset make a second Dispose harmless.
            if (_License != null)
            {
                _License.Dispose();
                _License = null;
            }
            base.Dispose();
        }

        #region Properties

        /// <summary>The HTML in the editor; after a postback the posted HTML passed through HtmlFilter.</summary>
        [Bindable(true)]
        [DefaultValue("")]
        public string Text
        {
            // Properties live in ViewState, so they last across postbacks; an unset value reads as
            // its default.
            get { object o = ViewState["Text"]; return o == null ? "" : (string)o; }
            set { ViewState["Text"] = value; }
        }

        [DefaultValue(EditorThemeType.Default)]
        public EditorThemeType ThemeType
        {
            get { object o = ViewState["ThemeType"]; return o == null ? EditorThemeType.Default : (EditorThemeType)o; }
            set { ViewState["ThemeType"] = value; }
        }

        /// <summary>Culture of the toolbar and dialogs; empty means the current UI culture.</summary>
        [DefaultValue("")]
        public string Language
        {
            get { object o = ViewState["Language"]; return o == null ? "" : (string)o; }
            set { ViewState["Language"] = value; }
        }

        /// <summary>Comma-separated toolbar commands ("|" for a separator).</summary>
        [DefaultValue(DefaultToolbarItems)]
        public string ToolbarItems
        {
            get { object o = ViewState["ToolbarItems"]; return o == null ? DefaultToolbarItems : (string)o; }
            // Clearing ChildControlsCreated makes the next EnsureChildControls rebuild the toolbar
            // from the new list.
            set { ViewState["ToolbarItems"] = value; ChildControlsCreated = false; }
        }

        [Browsable(false)]
        public ToolControlCollecton ToolControls
        {
            // EnsureChildControls builds the toolbar on first access, so the collection is never
            // read before it exists.
            get { EnsureChildControls(); return _ToolControls; }
        }

        #endregion

        /// <summary>The culture of the editor: Language, or the current UI culture.</summary>
        public CultureInfo GetCulture()
        {
            if (Language.Length != 0)
            {
                // An unknown culture name is ignored and the current UI culture used instead.
                try { return new CultureInfo(Language); }
                catch (ArgumentException) { }
            }
            return CultureInfo.CurrentUICulture;
        }

        /// <summary>The language file strings of the editor's culture, with _Theme_ and _EvnoLixResource_.</summary>
        protected NameValueCollection Resources
        {
            get
            {
                if (_Resources == null)
                {
                    // Without an HTTP context an empty collection is cached, so every GetString
                    // falls back to the name.
                    if (Context != null)
                        _Resources = Resource.LoadResources(Context, this, GetCulture());
                    else
                        _Resources = new NameValueCollection();
                }
                return _Resources;
            }
        }

        private string GetString(string name)
        {
            string s = Resources[name];
            // A missing string shows the key itself, for example "Bold" as the Bold button's
            // title.
            return s == null ? name : s;
        }

        #region Child controls

        protected override void CreateChildControls()
        {
            // Clearing first keeps a rebuild from adding a second toolbar.
            Controls.Clear();
            _Toolbar = new Panel();
            _Toolbar.ID = "Toolbar";
            _Toolbar.CssClass = "EvnoLixToolbar";
            Controls.Add(_Toolbar);
            _ToolControls = new ToolControlCollecton(_Toolbar);

            // Separators are numbered Separator1, Separator2 and so on, so each gets its own name
            // in the collection.
            int separators = 0;
            foreach (string item in ToolbarItems.Split(','))
            {
                string name = item.Trim();
                // Empty items from doubled or trailing commas are skipped.
                if (name.Length == 0) continue;
                if (name == "|")
                    _ToolControls.Add(new ToolControl("Separator" + (++separators), CreateSeparator()));
                else
                    _ToolControls.Add(new ToolControl(name, CreateToolControl(name)));
            }
        }

        /// <summary>A drop-down for FormatBlock, FontName and FontSize, otherwise a button.</summary>
        protected virtual Control CreateToolControl(string name)
        {
            // Names match ignoring case; any other name, known or not, becomes a button.
            switch (name.ToLower())
            {
                case "formatblock":
                    return CreateFormatBlockList();
                case "fontname":
                    RichDropDownList fonts = CreateDropDownList(name);
                    foreach (string font in new string[] { "Arial", "Courier New", "Georgia", "Tahoma", "Times New Roman", "Verdana" })
                        fonts.Items.Add("<span style=\"font-family:" + font + "\">" + font + "</span>", font, font);
                    return fonts;
                case "fontsize":
                    RichDropDownList sizes = CreateDropDownList(name);
                    for (int i = 1; i <= 7; i++)
                        sizes.Items.Add("<font size=\"" + i + "\">" + i + "</font>", i.ToString(), i.ToString());
                    return sizes;
            }
            return CreateButton(name);
        }

        private RichDropDownList CreateDropDownList(string name)
        {
            RichDropDownList list = new RichDropDownList(this);
            list.ID = name;
            list.Command = name;
            list.Caption = GetString(name);
            list.ToolTip = GetString(name);
            list.CssClass = "EvnoLixDropDown";
            return list;
        }

        private TreeDropDownList CreateFormatBlockList()
        {
            TreeDropDownList list = new TreeDropDownList(this);
            list.ID = "FormatBlock";
            list.Command = "FormatBlock";
            list.Caption = GetString("FormatBlock");
            list.ToolTip = GetString("FormatBlock");
            list.CssClass = "EvnoLixDropDown";
            list.RootItem.Text = GetString("FormatBlock");
            // The root and the Heading group only label the tree and are marked not selectable;
            // the leaves carry a block tag such as "<h2>".
            list.RootItem.Selectable = false;
            list.Items.Add("<p>" + GetString("Normal") + "</p>", GetString("Normal"), "<p>");
            TreeListItem headings = new TreeListItem(GetString("Heading"), "");
            headings.Selectable = false;
            for (int i = 1; i <= 6; i++)
                headings.Items.Add("<h" + i + ">" + GetString("Heading") + " " + i + "</h" + i + ">", GetString("Heading") + " " + i, "<h" + i + ">");
            list.Items.Add(headings);
            list.Items.Add("<pre>" + GetString("Formatted") + "</pre>", GetString("Formatted"), "<pre>");
            list.Items.Add("<address>" + GetString("Address") + "</address>", GetString("Address"), "<address>");
            return list;
        }

        /// <summary>A button showing its cell of the theme's toolbar image (ToolbarCommandMap gives the index).</summary>
        protected virtual Control CreateButton(string name)
        {
            HtmlGenericControl button = new HtmlGenericControl("span");
            button.Attributes["class"] = "EvnoLixToolButton";
            button.Attributes["Command"] = name;
            button.Attributes["title"] = GetString(name);
            button.Attributes["unselectable"] = "on";
            // -1 means the theme image has no cell for this command, so the button shows its text
            // instead.
            int index = ToolbarCommandMap.GetImageThemeIndex(name);
            if (index == -1)
            {
                button.InnerText = GetString(name);
            }
            else
            {
                button.Style["display"] = "inline-block";
                button.Style["width"] = ToolbarImageSize + "px";
                button.Style["height"] = ToolbarImageSize + "px";
                // The background is shifted left by index times 20 pixels, so the 20x20 button
                // shows one cell: index 3 gives -60px 0px.
                button.Style["background"] = "url(" + ToolbarImageUrl + ") -" + (index * ToolbarImageSize) + "px 0px no-repeat";
            }
            return button;
        }

        private Control CreateSeparator()
        {
            HtmlGenericControl sep = new HtmlGenericControl("span");
            sep.Attributes["class"] = "EvnoLixToolSeparator";
            sep.InnerHtml = "|";
            return sep;
        }

        /// <summary>URL of the toolbar image of the current theme.</summary>
        public string ToolbarImageUrl
        {
            get { return EditorClientFiles.FilesAbsolutePath + "/Themes/" + ThemeType.ToString() + "/toolbar.gif"; }
        }

        #endregion

        #region Postback

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // LoadPostData is then called on each postback whether or not the hidden input was
            // posted; its null check covers the missing case.
            if (Page != null) Page.RegisterRequiresPostBack(this);
        }

        bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            string posted = postCollection[postDataKey];
            // Without a posted field, Text stays as it was and no change is reported.
            if (posted == null) return false;
            string text = FilterPostedHtml(posted);
            // The filtered value is compared, so input that filters to the stored Text reports no
            // change.
            if (text == Text) return false;
            Text = text;
            return true;
        }

        /// <summary>
        /// No event is raised, so a true result from LoadPostData has no further effect.
        /// </summary>
        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
        }

        /// <summary>
        /// The posted HTML as the editor keeps it: script, event attributes and script URLs
        /// removed, the document parts (html, head, body) dropped, URLs left as they are.
        /// </summary>
        internal static string FilterPostedHtml(string html)
        {
            HtmlFilter filter = new HtmlFilter();
            filter.AllowScriptCode = false;
            filter.EditCompleteDocument = false;
            filter.URLType = RTEURLType.NoChange;
            return filter.Apply(html);
        }

        #endregion

        #region Rendering

        /// <summary>The dialog query: setting (the editor's culture) and Theme.</summary>
        protected string GetDialogQuery()
        {
            // Both values are URL-encoded before they are joined into the query string.
            return "setting=" + HttpUtility.UrlEncode(GetCulture().Name) + "&Theme=" + HttpUtility.UrlEncode(ThemeType.ToString());
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // Client script needs a Page; without one no script is registered.
            if (Page == null) return;
            ClientScriptManager cs = Page.ClientScript;
            // The include is keyed by type, so several editors on a page load editor.js once,
            // while the submit and startup scripts are keyed by ClientID, one per editor.
            cs.RegisterClientScriptInclude(typeof(Editor), "EvnoLixEditor", EditorClientFiles.FilesAbsolutePath + "/Scripts/editor.js");
            cs.RegisterOnSubmitStatement(typeof(Editor), ClientID, "EvnoLixEditor_Save('" + ClientID + "');");
            StringBuilder init = new StringBuilder();
            init.Append("EvnoLixEditor_Init('").Append(ClientID).Append("',{");
            init.Append("dialogs:'").Append(EditorClientFiles.FilesAbsolutePath).Append("/Dialogs/',");
            init.Append("query:'").Append(GetDialogQuery()).Append("',");
            // The prompt text comes from the language file, so it is escaped for a single-quoted
            // JavaScript string.
            init.Append("promptUrl:'").Append(JsEncode(GetString("InsertLink"))).Append("'});");
            cs.RegisterStartupScript(typeof(Editor), ClientID, init.ToString(), true);
        }

        private static string JsEncode(string text)
        {
            // Backslashes are escaped first so those added for quotes and line breaks are not
            // doubled; "<" becomes \x3c so the text cannot close the script element.
            return text.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n").Replace("<", "\\x3c");
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);
            // Defaults apply only when unset: the EvnoLixEditor class and a width of 680px.
            if (CssClass.Length == 0) writer.AddAttribute(HtmlTextWriterAttribute.Class, "EvnoLixEditor");
            if (Width.IsEmpty) writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "680px");
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            _Toolbar.RenderControl(writer);

            writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID + "_Area");
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "EvnoLixEditArea");
            // The edit area takes the control's Height, or 320px when none is set.
            writer.AddStyleAttribute(HtmlTextWriterStyle.Height, Height.IsEmpty ? "320px" : Height.ToString());
            writer.AddStyleAttribute(HtmlTextWriterStyle.OverflowY, "auto");
            writer.AddStyleAttribute("border", "1px solid #ccc");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            // Text goes into the editable div as markup, while AddAttribute encodes it for the
            // hidden input's value below.
            writer.Write(Text);
            writer.RenderEndTag();

            writer.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID + "_Html");
            // The input's name is UniqueID, the postDataKey that LoadPostData reads.
            writer.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
            writer.AddAttribute(HtmlTextWriterAttribute.Value, Text);
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // Builds the toolbar if it hasn't been built yet, since RenderContents uses _Toolbar
            // directly.
            EnsureChildControls();
            base.Render(writer);
        }

        #endregion
    }
}
