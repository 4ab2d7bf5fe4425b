/*
 * A drop-down control whose items form a tree under a hidden root TreeListItem. The root's
 * children are handed to the base class as its item list, and the root's state is saved, loaded
 * and tracked alongside the base state. On render each node becomes a span carrying val, html and
 * txt attributes: in rich mode the spans nest to mirror the tree, otherwise they come out as a
 * flat sequence in depth-first order. A node is marked while its children are written, so a node
 * met again inside its own subtree throws instead of recursing forever.
 */
namespace EvnoLix
{
    using System;
    using System.ComponentModel;
    using System.Security.Permissions;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using System.Drawing.Design;
    using System.Web.UI.Design;

    [ToolboxItem(false)]
    public class TreeDropDownList : RichDropDownList
    {
        private Editor _Editor;

        private TreeListItem _RootItem = new TreeListItem();

        public TreeDropDownList(Editor editor)
            : base(editor)
        {
            if (editor == null) throw new ArgumentNullException("editor");
            _Editor = editor;
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public TreeListItem RootItem
        {
            get { return _RootItem; }
        }

        /// <summary>
        /// Supplies the root's children as the item list the base class works on.
        /// </summary>
        protected override RichListItemCollection InternalGetItems()
        {
            return _RootItem.Items;
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public TreeListItemCollection Items
        {
            get { return _RootItem.Items; }
        }

        /// <summary>
        /// The control's own state and the tree items' state travel together as one pair.
        /// </summary>
        protected override object SaveViewState()
        {
            return new Pair(base.SaveViewState(), _RootItem.SaveViewState());
        }

        protected override void LoadViewState(object savedState)
        {
            // Null state leaves the items unchanged.
            if (savedState == null) return;
            // The state must be the Pair built by SaveViewState: First goes to the base class,
            // Second to the root item.
            Pair pair = (Pair)savedState;
            base.LoadViewState(pair.First);
            _RootItem.LoadViewState(pair.Second);
        }

        protected override void TrackViewState()
        {
            base.TrackViewState();
            // Root tracking starts after the base's, so later item changes are recorded in the
            // root's saved state.
            _RootItem.TrackViewState();
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);
            // The marker attribute is added only in rich mode, which matches the nested markup
            // that RenderContents writes in that mode.
            if (ShouldRenderRich) writer.AddAttribute("_IsTreeDropDown", "True", false);
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            // NewLine is blanked and Indent zeroed so that no whitespace is written between spans;
            // both settings are put back afterwards.
            string oldNL = writer.NewLine;
            int oldIndent = writer.Indent;
            writer.NewLine = "";
            writer.Indent = 0;
            if (ShouldRenderRich)
            {
                // The root itself renders as the outermost span, with every top-level item nested
                // inside it.
                RenderItemRich(writer, _RootItem);
            }
            else
            {
                // Flat mode: the root's span comes first, then every descendant's span in
                // depth-first preorder.
                RenderItem(writer, _RootItem);
            }
            writer.NewLine = oldNL;
            writer.Indent = oldIndent;
        }


        void RenderItem(HtmlTextWriter writer, TreeListItem node)
        {
            node.AddAttributesToRender(writer);
            // The writer is told not to encode, because each value has already passed through
            // HtmlEncodeWithLineBreak.
            writer.AddAttribute("val", HtmlEncodeWithLineBreak(node.Value), false);
            writer.AddAttribute("html", HtmlEncodeWithLineBreak(node.Html), false);
            writer.AddAttribute("txt", HtmlEncodeWithLineBreak(node.Text), false);
            writer.RenderBeginTag("span");
            // The span is closed at once, so in this mode the children follow as siblings rather
            // than nested inside it.
            writer.RenderEndTag();

            if (node.itemCollection != null)
            {
                // isRendering is set on a node while its children are written; finding it already
                // set means the node lies inside its own subtree.
                if (node.isRendering)
                {
                    throw new ArgumentException("Recursive Items!");
                }
                node.isRendering = true;
                foreach (TreeListItem childnode in node.itemCollection) RenderItem(writer, childnode);
                node.isRendering = false;
            }

        }
        void RenderItemRich(HtmlTextWriter writer, TreeListItem node)
        {
            node.AddAttributesToRender(writer);
            writer.AddAttribute("val", HtmlEncodeWithLineBreak(node.Value), false);
            writer.AddAttribute("html", HtmlEncodeWithLineBreak(node.Html), false);
            writer.AddAttribute("txt", HtmlEncodeWithLineBreak(node.Text), false);
            writer.RenderBeginTag("span");

            if (node.itemCollection != null)
            {
                if (node.isRendering)
                {
                    throw new ArgumentException("Recursive Items!");
                }
                node.isRendering = true;
                // The finally clears the flag even when a child throws, so the node can be
                // rendered again later.
                try
                {

                    foreach (TreeListItem childnode in node.itemCollection) RenderItemRich(writer, childnode);
                }
                finally
                {
                    node.isRendering = false;
                }
            }
            // Closing the span only after the children nests their spans inside this node's span.
            writer.RenderEndTag();
        }
    }

    public class TreeListItemCollection : RichListItemCollection
    {
        /// <summary>
        /// This overload and the string overloads below all store TreeListItem objects.
        /// </summary>
        public void Add(TreeListItem item)
        {
            base.Add(item);
        }

        public override void Add(string value)
        {
            Add(new TreeListItem(value));
        }

        public override void Add(string text, string value)
        {
            Add(new TreeListItem(text, value));
        }

        public override void Add(string html, string text, string value)
        {
            Add(new TreeListItem(html, text, value));
        }

        public TreeListItem this[int index]
        {
            get
            {
                return (TreeListItem)List[index];
            }
        }

        protected override void OnValidate(object value)
        {
            base.OnValidate(value);
            // Anything that is not a TreeListItem is refused here, and the indexer above casts
            // every entry to TreeListItem.
            if (value == null) throw new ArgumentNullException("value");
            if (!(value is TreeListItem)) throw new ArgumentException("must pass TreeListItem");
        }
    }

}
