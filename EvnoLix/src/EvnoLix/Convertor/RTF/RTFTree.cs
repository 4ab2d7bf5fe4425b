using System.Text;
using System.IO;

namespace EvnoLix.Convertor.RTF
{
	/// <summary>
	/// Tree Structure on RTF
	/// </summary>
	public class RTFTree
	{
		private RTFTreeNode rootNode;
		private TextReader rtfReader;
		private RTFContainer rtfContainer;
		private RTFObject rtfObject;
		private int groupLevel;
		public RTFTree()
		{
			this.rootNode =new RTFTreeNode (RTFObjectType.Root); 
			this.groupLevel=0;
		}

		public int LoadRTFFile(string path)
		{
			rtfReader =new StringReader (Read(path));
			rtfContainer =new RTFContainer (this.rtfReader );
			return this.Parse ();
		}
		
		public int LoadRtfText(string text)
		{
			rtfReader =new StringReader (text);
			rtfContainer =new RTFContainer (this.rtfReader );
			return this.Parse ();
		}

		private string Read(string path)
		{
			// Decodes as UTF-8 unless a byte order mark names another encoding.
			using (StreamReader reader = new StreamReader(path,System.Text.Encoding.UTF8,true))
			{
				return reader.ReadToEnd();
			}
		}

		private int Parse()
		{
			int ret =0;
			// Returns 0, or -1 when a token of another type appears or groups are unbalanced; the
			// tree is built in either case. Each load starts a new tree.
			this.rootNode =new RTFTreeNode (RTFObjectType.Root);
			this.groupLevel=0;
			RTFTreeNode node =rootNode;
			RTFTreeNode newNode=null;
			rtfObject=rtfContainer.nextObject ();
			while(rtfObject.ObjectType !=RTFObjectType.EOF)
			{
				switch (rtfObject .ObjectType )
				{
					case RTFObjectType.GroupStart:
						newNode =new RTFTreeNode (RTFObjectType.Group );
						node.Append (newNode);
						node=newNode;
						// groupLevel counts open groups, so "{{}" ends at 1 and gives -1.
						this.groupLevel ++;
						break;
					case RTFObjectType.GroupEnd:
						// A "}" with no open group leaves the root as it is and gives -1.
						if(node.Parent ==null)
						{
							ret=-1;
							break;
						}
						node=node.Parent ;
						this.groupLevel--;
						break;
					case RTFObjectType.KeyWord:
					case RTFObjectType.Control:
					case RTFObjectType.Text:
						newNode =new RTFTreeNode (rtfObject );
						node.Append (newNode);
						break;
					default:
						ret =-1;
						break;
				}
				rtfObject=rtfContainer.nextObject ();
			}
			if(this.groupLevel !=0)ret=-1;
			return ret;
		}

		public RTFTreeNode RootNode
		{
			get 
			{
				return rootNode;
			}
		}
	}
}
