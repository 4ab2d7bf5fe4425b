/*
 * Represents a list item that can hold a nested collection of child items, with view state
 * covering both its own ViewState bag and those children. It also keeps a Selectable flag that is
 * rendered as an attribute only when false. Items is created on first use and starts tracking if
 * this item's bag already tracks, so later changes to the children are recorded. SaveViewState
 * packs both parts into a Pair, and LoadViewState unpacks them in the same order.
 */
namespace EvnoLix
{
    using System;
    using System.Web.UI;
    using System.ComponentModel;
    using System.ComponentModel.Design;

    [ToolboxItem(false)]
    public class TreeListItem : RichListItem
    {
        internal bool isRendering = false;
        internal TreeListItemCollection itemCollection;

        public TreeListItemCollection Items
        {
            get
            {
                if (itemCollection == null)
                {
                    itemCollection = new TreeListItemCollection();
                    if (((IStateManager)ViewState).IsTrackingViewState)
                    {
                        itemCollection.TrackViewState();
                    }
                }
                return itemCollection;
            }
        }

        public void TrackViewState()
        {
            ((IStateManager)ViewState).TrackViewState();
            if (itemCollection != null)
            {
                itemCollection.TrackViewState();
            }
        }

        public object SaveViewState()
        {
            Pair state = new Pair();
            state.First = ((IStateManager)ViewState).SaveViewState();
            // A collection that was never accessed stays null and adds nothing to the saved state.
            state.Second = (itemCollection == null) ? null : itemCollection.SaveViewState();
            // Returning null when both halves are empty lets an unchanged item save nothing, and
            // LoadViewState then skips it.
            if (state.First == null && state.Second == null)
            {
                return null;
            }
            else
                return state;
        }

        public void LoadViewState(Object state)
        {
            if (state != null)
            {
                Pair p = (Pair)state;
                ((IStateManager)ViewState).LoadViewState(p.First);
                if (p.Second != null)
                {
                    // Going through Items rather than the field creates the collection if it is
                    // still null before the children are restored.
                    Items.LoadViewState(p.Second);
                }
            }

        }

        public TreeListItem()
            : base()
        {
        }

        public TreeListItem(string textandval)
            : base(textandval)
        {
        }

        public TreeListItem(string text, string value)
            : base(text, value)
        {
        }

        public TreeListItem(string html, string text, string value)
            : base(html, text, value)
        {
        }

        public bool Selectable
        {
            get
            {
                object selectable = ViewState["_s"];
                // A missing key counts as true, so an item is selectable unless it was set false:
                // unset gives true, and false gives false.
                return ((selectable == null) || ((bool)selectable));
            }
            set
            {
                ViewState["_s"] = value;
            }
        }

        public override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);
            // Only the false case adds the attribute, so default items render without it.
            if (!Selectable)
                writer.AddAttribute("Selectable", "False", false);
        }
    }
}
