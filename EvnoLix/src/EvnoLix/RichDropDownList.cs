namespace EvnoLix
{
    using System;
    using System.ComponentModel;
    using System.Text;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;

    /// <summary>
    /// A drop-down of the editor's toolbar. It renders a span holding one span per item (attributes
    /// val, html and txt); the editor script turns it into the list and runs the command named by
    /// the Command attribute with the chosen value.
    /// </summary>
    [ToolboxItem(false)]
    public class RichDropDownList : WebControl
    {
        private Editor _Editor;
        private RichListItemCollection _Items;

        public RichDropDownList(Editor editor)
            : base(HtmlTextWriterTag.Span)
        {
            _Editor = editor;
        }

        public Editor Editor
        {
            get { return _Editor; }
        }

        /// <summary>The editor command the chosen value is passed to, e.g. FontName.</summary>
        public string Command
        {
            get { object o = ViewState["Command"]; return o == null ? "" : (string)o; }
            set { ViewState["Command"] = value; }
        }

        /// <summary>The text shown before a value is chosen.</summary>
        public string Caption
        {
            get { object o = ViewState["Caption"]; return o == null ? "" : (string)o; }
            set { ViewState["Caption"] = value; }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public RichListItemCollection Items
        {
            get { return InternalGetItems(); }
        }

        protected virtual RichListItemCollection InternalGetItems()
        {
            if (_Items == null)
            {
                _Items = new RichListItemCollection();
                if (IsTrackingViewState) _Items.TrackViewState();
            }
            return _Items;
        }

        /// <summary>
        /// True when the browser is one the editor script knows: items are then nested in their
        /// parent's span, otherwise written one after another.
        /// </summary>
        protected bool ShouldRenderRich
        {
            get
            {
                if (Context == null) return false;
                return new BrowserInfo(Context.Request.UserAgent).Type != BrowserInfo.BrowserType.Unknown;
            }
        }

        /// <summary>HTML-encodes text for an attribute, keeping line breaks as character references.</summary>
        protected static string HtmlEncodeWithLineBreak(string text)
        {
            if (text == null) return "";
            StringBuilder sb = new StringBuilder(HttpUtility.HtmlAttributeEncode(text));
            sb.Replace("\r", "&#13;").Replace("\n", "&#10;");
            return sb.ToString();
        }

        protected override object SaveViewState()
        {
            object b = base.SaveViewState();
            object i = _Items == null ? null : _Items.SaveViewState();
            if (b == null && i == null) return null;
            return new Pair(b, i);
        }

        protected override void LoadViewState(object savedState)
        {
            if (savedState == null) return;
            Pair pair = (Pair)savedState;
            base.LoadViewState(pair.First);
            if (pair.Second != null)
            {
                if (_Items == null) _Items = new RichListItemCollection();
                _Items.LoadViewState(pair.Second);
            }
        }

        protected override void TrackViewState()
        {
            base.TrackViewState();
            if (_Items != null) _Items.TrackViewState();
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);
            writer.AddAttribute("_IsRichDropDown", "True", false);
            writer.AddAttribute("Command", HtmlEncodeWithLineBreak(Command), false);
            writer.AddAttribute("Caption", HtmlEncodeWithLineBreak(Caption), false);
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            foreach (RichListItem item in InternalGetItems())
            {
                item.AddAttributesToRender(writer);
                writer.AddAttribute("val", HtmlEncodeWithLineBreak(item.Value), false);
                writer.AddAttribute("html", HtmlEncodeWithLineBreak(item.Html), false);
                writer.AddAttribute("txt", HtmlEncodeWithLineBreak(item.Text), false);
                writer.RenderBeginTag("span");
                writer.RenderEndTag();
            }
        }
    }

    /// <summary>
    /// An item of a RichDropDownList: the value passed to the command, the text shown and the HTML
    /// shown in the list (defaults to the text). Its state lives in a StateBag.
    /// </summary>
    public class RichListItem
    {
        private StateBag _ViewState = new StateBag();

        public RichListItem()
        {
        }

        public RichListItem(string textandval)
            : this(null, textandval, textandval)
        {
        }

        public RichListItem(string text, string value)
            : this(null, text, value)
        {
        }

        public RichListItem(string html, string text, string value)
        {
            if (html != null) Html = html;
            if (text != null) Text = text;
            if (value != null) Value = value;
        }

        public string Value
        {
            get { object o = ViewState["v"]; return o == null ? Text : (string)o; }
            set { ViewState["v"] = value; }
        }

        public string Text
        {
            get { object o = ViewState["t"]; return o == null ? "" : (string)o; }
            set { ViewState["t"] = value; }
        }

        public string Html
        {
            get { object o = ViewState["h"]; return o == null ? HttpUtility.HtmlEncode(Text) : (string)o; }
            set { ViewState["h"] = value; }
        }

        protected StateBag ViewState
        {
            get { return _ViewState; }
        }

        /// <summary>
        /// The item's view state handling: a TreeListItem's own methods (which also carry its
        /// child items), otherwise the StateBag's.
        /// </summary>
        internal object StateManager
        {
            get { return new ItemStateManager(this); }
        }

        internal void SetDirty()
        {
            _ViewState.SetDirty(true);
        }

        public virtual void AddAttributesToRender(HtmlTextWriter writer)
        {
        }

        private class ItemStateManager : IStateManager
        {
            private RichListItem _Item;

            public ItemStateManager(RichListItem item)
            {
                _Item = item;
            }

            public bool IsTrackingViewState
            {
                get { return ((IStateManager)_Item._ViewState).IsTrackingViewState; }
            }

            public void TrackViewState()
            {
                TreeListItem tree = _Item as TreeListItem;
                if (tree != null) tree.TrackViewState();
                else ((IStateManager)_Item._ViewState).TrackViewState();
            }

            public object SaveViewState()
            {
                TreeListItem tree = _Item as TreeListItem;
                if (tree != null) return tree.SaveViewState();
                return ((IStateManager)_Item._ViewState).SaveViewState();
            }

            public void LoadViewState(object state)
            {
                TreeListItem tree = _Item as TreeListItem;
                if (tree != null) tree.LoadViewState(state);
                else ((IStateManager)_Item._ViewState).LoadViewState(state);
            }
        }
    }
}
