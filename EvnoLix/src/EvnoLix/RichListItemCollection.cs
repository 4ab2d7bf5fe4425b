/*
 * Holds RichListItem entries and carries them through ASP.NET view state. After TrackViewState,
 * every insert, set, remove or clear marks the collection dirty, and inserted or replaced items
 * are also marked dirty. SaveViewState writes either a full list of every item's state or, when
 * not dirty, only the changed states keyed by position. LoadViewState reads back either form.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.Security;
using System.Collections.Generic;
using System.Security.Policy;
using System.Collections;
using System.Resources;
using System.Drawing.Design;
using System.ComponentModel.Design;
using System.Drawing.Text;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Security.Permissions;

namespace EvnoLix
{
	#region RichListItemCollection




	public class RichListItemCollection : System.Collections.CollectionBase
	{
		bool dirty=false;
		bool tracking=false;

		public void Add(RichListItem item)
		{
			this.List.Add(item);
		}

		public virtual void Add(string value)
		{
			this.Add(new RichListItem(value));
		}

		public virtual void Add(string text, string value)
		{
			this.Add(new RichListItem(text, value));
		}

		public virtual void Add(string html, string text, string value)
		{
			this.Add(new RichListItem(html,text,value));
		}


		public RichListItem this[int index]
		{
			get
			{
				return (RichListItem)this.List[index];
			}
		}

		
		protected override void OnClearComplete()
		{			
			base.OnClearComplete ();
			this.OnModifyComplete();
		}

		protected override void OnSetComplete( int index, object oldValue, object newValue )
		{

			base.OnSetComplete (index, oldValue, newValue);
			this.OnModifyComplete();
			
			if(this.tracking)
			{
				((RichListItem)newValue).SetDirty();
			}
		}

		protected override void OnInsertComplete(int index, object value)
		{			
			base.OnInsertComplete (index, value);
			this.OnModifyComplete();
			
			if(this.tracking)
			{
				((RichListItem)value).SetDirty();
			}
		}

		protected override void OnRemoveComplete(int index, object value)
		{			
			base.OnRemoveComplete (index, value);
			this.OnModifyComplete();
		}

		protected void OnModifyComplete()
		{			
			if(this.tracking)
			{
				this.dirty = true;
			}
		}

		public virtual void TrackViewState()
		{
			// Only items present now are passed to TrackViewState, while items added later are
			// instead marked dirty by the insert hook.
			this.tracking = true;
			foreach(object item in this)
			{
				((IStateManager)((RichListItem)item).StateManager).TrackViewState();
			}
		}

		public virtual object SaveViewState()
		{			
			// After a structural change, saved positions may no longer line up, so every item is
			// marked dirty and saved in collection order.
			if(dirty)
			{
				ArrayList list = new ArrayList(this.Count);
				for(int i=0;i<this.Count;i++)
				{
					this[i].SetDirty();
					list.Add(((IStateManager)this[i].StateManager).SaveViewState());
				}
				return list;
			}

			{
				//Use Triplet to save view states
				ArrayList idxlist = new ArrayList();
				ArrayList vslist = new ArrayList();
				int count=0;
				// For example, with three items where only item 1 returns state s, this yields
				// Triplet(1, [1], [s]).
				for(int i=0;i<this.Count;i++)
				{
					object state = ((IStateManager)this[i].StateManager).SaveViewState();
					if(state!=null)
					{
						idxlist.Add(i);
						vslist.Add(state);
						count ++;
					}
				}
				
				if(count==0)return null;//not dirty yet
				return new Triplet(count,idxlist,vslist);//some changed
			}

		}

		public virtual void LoadViewState(object vs)
		{
			if(vs==null)return;
			// This form indexes into existing items, so the collection must already hold the same
			// items in the same order.
			if(vs is Triplet)//some
			{
				Triplet t = (Triplet) vs;
				ArrayList idxlist = (ArrayList) t.Second;
				ArrayList vslist = (ArrayList) t.Third;
				for(int i=0;i<idxlist.Count;i++)
				{
					int idx = (int)idxlist[i];
					((IStateManager)this[idx].StateManager).LoadViewState(vslist[i]);
				}
			}
			else
			{
				ArrayList list = (ArrayList)vs;
				// The list form rebuilds from nothing, adding one placeholder item per saved state
				// and then loading that state into it.
				this.Clear();
				for(int i=0;i<list.Count;i++)
				{
					this.Add("");
					((IStateManager)this[i].StateManager).LoadViewState(list[i]);
				}
			}
		}


	}
	#endregion

}
