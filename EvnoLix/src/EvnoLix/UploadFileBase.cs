/*
 * Adds to the uploader control a label style for items and two text settings that shape each
 * item's display text, all kept in view state. The label style is created only when first read,
 * and its state is saved as the second half of a Pair whose first half holds the base control's
 * state. For that reason SaveViewState and LoadViewState must keep the same Pair shape. The style
 * begins tracking changes as soon as it is created if the control is already tracking, and
 * otherwise when TrackViewState runs.
 */
#region Using directives

using System;
using System.Design;
using System.Drawing.Design;
using System.ComponentModel;
using System.ComponentModel.Design;

using System.Web;
using System.Web.UI;
using System.Web.UI.Design;
using System.Web.SessionState;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Security;

#endregion

namespace EvnoLix {
	[System.Web.UI.Themeable(true)]
	public abstract class UploadFileBase : Uploader {
		#region ItemLabelStyle
		protected internal System.Web.UI.WebControls.Style _itemLabelStyle;
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content), DefaultValue(null),PersistenceMode(PersistenceMode.InnerProperty), NotifyParentProperty(true), Category("Styles")]
		public System.Web.UI.WebControls.Style  ItemLabelStyle{
			get{
				// The style starts tracking at once if the control already tracks view state, so
				// changes made after it is created are recorded and saved.
				if(_itemLabelStyle==null){
					_itemLabelStyle=new Style();
					if (IsTrackingViewState) { ((IStateManager)_itemLabelStyle).TrackViewState(); }
				}
				return _itemLabelStyle;
			}
		}
		protected override void LoadViewState(object savedState) {
			// Expects the Pair built by SaveViewState. Second is null when no style existed at
			// save time, and then no style is created here.
			Pair pair=(Pair)savedState;
			base.LoadViewState(pair.First);
			if(pair.Second!=null)((IStateManager)ItemLabelStyle).LoadViewState(pair.Second);
		}

		protected override object SaveViewState() {
			Pair pair=new Pair();
			pair.First=base.SaveViewState();
			// Second stays null when the style was never read, so an unused style is neither
			// created nor saved.
			if(_itemLabelStyle!=null)pair.Second= ((IStateManager)_itemLabelStyle).SaveViewState();
			return pair;
		}

		protected override void TrackViewState() {
			base.TrackViewState();
			if(_itemLabelStyle!=null) { ((IStateManager)_itemLabelStyle).TrackViewState(); }
		}
		#endregion ItemLabelStyle

		[Description("Use for property ItemTextTemplate. If an item is not created by AddCustomAttachment, the DirtyText will apply to ItemTextTemplate as {1}"),DefaultValue(" ")]
		public string DirtyText{
			get{
				object o=ViewState["DirtyText"];
				if(o!=null)return (string)o;
				return " ";
			}
			set{ViewState["DirtyText"]=value;}
		}

		private const string DefaultItemTextTemplate="{0} {1} ({2})";
		[Description("make the item text be a link to blank page. {0}=filename,{1}=DirtyText ,{2}=size,{3}=file-guid \r\n for example <a target=_blank href='DownloadAttachment.Ashx?Guid={3}'>{0} {1} ({2})</a>"),DefaultValue(DefaultItemTextTemplate)]
		public string ItemTextTemplate{
			get{
				object o=ViewState["ItemTextTemplate"];
				if(o!=null)return (string)o;
				// Example: file name "a.txt", DirtyText " " and size text "3 KB" give "a.txt"
				// followed by three spaces and "(3 KB)", because the default DirtyText adds a
				// space between the two template spaces.
				return DefaultItemTextTemplate;
			}
			set{ViewState["ItemTextTemplate"]=value;}
		}
	}
}
