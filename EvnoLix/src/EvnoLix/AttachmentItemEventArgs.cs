/*
 * Carries the item an event is about, plus a behavior that handlers can set to tell AttachmentItem
 * what to do once the event is over.
 */
using System;
using EvnoLix;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Drawing.Design;

namespace EvnoLix
{
		/// <summary>
		/// 记录删除或者选择附件的相关信息。
		/// </summary>
		public class AttachmentItemEventArgs
		{
				AttachmentItem _item;
				AttachmentItemBehavior _behavior;

				/// <summary>
				/// 构造器
				/// </summary>
				/// <param name="item"></param>
				public AttachmentItemEventArgs(AttachmentItem item)
				{
						// Null items are rejected here, so Item is never null.
						if (item == null)
								throw new ArgumentNullException("item");
						_item = item;
				}
				/// <summary>
				/// 附件对象
				/// </summary>
				public AttachmentItem Item
				{
						get
						{
								return _item;
						}
				}

				/// <summary>
				/// 设置/获得附件删除或者选择时的行为。
				/// </summary>
				public AttachmentItemBehavior Behavior
				{
						get
						{
								return _behavior;
						}
						set
						{
								_behavior = value;
						}
				}
		}
}
