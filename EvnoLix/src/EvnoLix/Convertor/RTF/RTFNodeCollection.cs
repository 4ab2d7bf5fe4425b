/*
 * A typed list of RTFTreeNode children: Add appends a node, and the indexer casts each stored item
 * back.
 */
using System.Collections;

namespace EvnoLix.Convertor.RTF
{
	/// <summary>
	/// Children of an RTFTreeNode.
	/// </summary>
	public class RTFNodeCollection : CollectionBase
	{
		public void Add(RTFTreeNode node)
		{
			this.List.Add(node);
		}

		public RTFTreeNode this[int index]
		{
			get
			{
				return (RTFTreeNode)this.List[index];
			}
		}
	}
}
