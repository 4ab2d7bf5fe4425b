/*
 * Keeps a list of named child controls in step with a container control's own child controls. Each
 * ToolControl pairs a name with a Control, and the collection inserts, removes and clears both
 * lists at the same index, so position i in the list is position i among the container's children.
 * That alignment holds only while the container's Controls are changed through this collection
 * alone. Names are unique without regard to case, and lookups by name scan the list in order.
 */
namespace EvnoLix
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Drawing.Design;
    using System.Web.UI.Design;
    using System.Web.UI;
    using System.Web;


    /// <summary>
    /// Name and control are both required at construction and cannot be replaced afterwards.
    /// </summary>
    [ToolboxItem(false)]
    public class ToolControl
    {
        private string _Name;
        private Control _Ctrl;

        public ToolControl(string name, Control ctrl)
        {
            if (name == null) throw new ArgumentNullException("name");
            if (ctrl == null) throw new ArgumentNullException("ctrl");
            _Name = name;
            _Ctrl = ctrl;
        }
        public string Name { get { return _Name; } }
        public Control Control { get { return _Ctrl; } }
    }

    public class ToolControlCollecton : ICollection
    {
        private ArrayList _Items = new ArrayList();
        private Control _Container;

        public ToolControlCollecton(Control container)
        {
            if (container == null) throw new ArgumentNullException("container");
            _Container = container;
        }

        public void Add(ToolControl toolctrl)
        {
            // Appending uses the current count as the index, which puts the control at the
            // container's end only while both lists have the same length.
            Insert(_Items.Count, toolctrl);
        }

        public void Insert(int index, ToolControl toolctrl)
        {
            if (toolctrl == null) throw new ArgumentNullException("toolctrl");
            // The duplicate check ignores case, so "Bold" and "bold" clash. An empty name never
            // matches in IndexOf, so any number of items with an empty name can be added.
            if (Contains(toolctrl.Name))
            {
                throw new Exception("This collection already have item named : " + toolctrl.Name);
            }
            // The item list is changed before the container; an out-of-range index throws from
            // ArrayList.Insert before the container is touched.
            _Items.Insert(index, toolctrl);
            _Container.Controls.AddAt(index, toolctrl.Control);
        }

        public void RemoveAt(int index)
        {
            _Items.RemoveAt(index);
            // Removes the container child at the same index, which is this item's control only
            // while the alignment kept by Insert holds.
            _Container.Controls.RemoveAt(index);
        }

        public void Remove(string name)
        {
            int index = IndexOf(name);
            // A name or item that is not present is a no-op, not an error.
            if (index == -1) return;
            RemoveAt(index);
        }

        public void Remove(ToolControl toolctrl)
        {
            int index = IndexOf(toolctrl);
            if (index == -1) return;
            RemoveAt(index);
        }


        public ToolControl this[int index]
        {
            get { return (ToolControl)_Items[index]; }
        }
        public ToolControl this[string name]
        {
            get
            {
                int index = IndexOf(name);
                // A missing name gives null instead of throwing, unlike the integer indexer, which
                // throws for a bad index.
                if (index == -1) return null;
                return (ToolControl)_Items[index];
            }
        }

        public void Clear()
        {
            _Items.Clear();
            // Clears every child of the container, including any that were added outside this
            // collection.
            _Container.Controls.Clear();
        }

        public int IndexOf(ToolControl toolctrl)
        {
            if (toolctrl == null) throw new ArgumentNullException("toolctrl");
            // ToolControl does not override Equals, so this finds that same instance, not another
            // item with an equal name.
            return _Items.IndexOf(toolctrl);
        }

        public int IndexOf(string name)
        {
            if (name == null) throw new ArgumentNullException("name");
            // An empty name is treated as never present, while a null name throws.
            if (name.Length == 0) return -1;
            for (int i = 0; i < _Items.Count; i++)
            {
                // Case-insensitive comparison: looking up "BOLD" finds an item named "bold".
                if (string.Compare(((ToolControl)_Items[i]).Name, name, true) == 0) return i;
            }
            return -1;
        }

        public bool Contains(ToolControl toolctrl)
        {
            if (toolctrl == null) throw new ArgumentNullException("toolctrl");
            return _Items.Contains(toolctrl);
        }

        public bool Contains(string name)
        {
            return IndexOf(name) != -1;
        }

        public bool IsSynchronized
        {
            get { return _Items.IsSynchronized; }
        }

        public int Count
        {
            get { return _Items.Count; }
        }

        public void CopyTo(Array array, int index)
        {
            _Items.CopyTo(array, index);
        }

        public object SyncRoot
        {
            get { return _Items.SyncRoot; }
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            return _Items.GetEnumerator();
        }
    }

}
