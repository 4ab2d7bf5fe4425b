/*
 * Holds the node type of the RTF tree together with RTFContainer, a tokenizer that RTFTree.Parse
 * calls repeatedly until it returns EOF. Each nextObject call reads one token from the shared
 * TextReader: a group brace, a control symbol, a keyword with an optional signed number, or a run
 * of text. Append links a child to its parent and to the tree's top node. RTFTree builds the
 * nesting from the token stream.
 */
using System;

namespace EvnoLix.Convertor.RTF
{
	/// <summary>
	/// TreeNode on RTF.
	/// </summary>
	public class RTFTreeNode : RTFObject
	{
		//for tree of RTF
		private RTFTreeNode _parent;
		private RTFTreeNode _root;
		private RTFNodeCollection _children= new RTFNodeCollection();
		public RTFTreeNode(RTFObjectType type ,string key, bool hasParam, int param)
		{
			this.ObjectType =type;
			this.Key =key;
			this.HasParam =hasParam;
			this.Param =param;
		}
		public RTFTreeNode(RTFObjectType type):this(type,"",false,0)
		{
		}
		/// <summary>
		/// Copies the four token fields, so a token returned by nextObject becomes a node.
		/// </summary>
		public RTFTreeNode(RTFObject rtfObject )
		{
			this.ObjectType =rtfObject.ObjectType;
			this.Key=rtfObject.Key;
			this.HasParam =rtfObject.HasParam;
			this.Param =rtfObject.Param;
		}
		public RTFTreeNode Parent
		{
			get 
			{
				return _parent;
			}
		}
		public RTFTreeNode Root
		{
			get 
			{
				return _root;
			}
		}
		public void Append(RTFTreeNode node)
		{
			node._parent =this;
			// A child takes its parent's root, or the parent itself when the parent has none. With
			// top node R, group G under R and text T under G, both G and T get R, while R's own
			// root stays null.
			node._root =this._root ?? this;
			this._children.Add(node);
		}
		public void Remove(int index)
		{
			this._children.RemoveAt (index);
		}
		public RTFNodeCollection Children
		{
			get 
			{
				return this._children;
			}
		}
		public RTFTreeNode FirstChild
		{
			get 
			{
				// Returns null for a leaf rather than throwing.
				if(this._children.Count ==0)return null;
				return this._children [0];
			}
		}

	}

	public class RTFContainer
	{

		private System.IO.TextReader tr;
		/// <summary>
		/// Matches the -1 that TextReader.Read and Peek return at end of input.
		/// </summary>
		private const int EOF=-1;
		public RTFContainer(System.IO.TextReader  rtffile)
		{
			this.tr =rtffile;
		}

		public RTFObject nextObject()
		{
			int  ch ;
			RTFObject rtfObject =new RTFObject ();
			ch =tr.Read ();
			// CR (13), LF (10), tab (9) and NUL are skipped only before a token starts. Inside a
			// text run, parseText keeps them.
			while(ch ==(int)System.Convert.ToChar (13) || 
				ch ==(int)System.Convert.ToChar (10) || 
				ch ==(int)System.Convert.ToChar (9) || 
				ch ==0 )
				ch =tr.Read ();

			if(ch !=-1)
			{
				switch (ch)
				{
					case '{':
						rtfObject.ObjectType =RTFObjectType.GroupStart ;
						break;
					case '}':
						rtfObject.ObjectType =RTFObjectType.GroupEnd ;
						break;
					case '\\':
						this.parseControlOrKeyWord(rtfObject);
						break;
					default:
						rtfObject.ObjectType =RTFObjectType.Text ;
						this.parseText(ch,rtfObject);
						break;
					
				}
			}
			else
			{
				rtfObject.ObjectType =RTFObjectType.EOF;
			}
			return rtfObject;
		}

		/// <summary>
		/// テキストの読み込み
		/// </summary>
		/// <param name="ch">最初に読みこんだ１文字</param>
		/// <param name="rtfObject">RTFObject</param>
		private void parseText(int ch,RTFObject rtfObject)
		{
			int rc;
			rc =ch;
			string buf="";
			buf =((char)rc).ToString();
			rc =tr.Peek();
			// Peek leaves the closing delimiter in the reader, so the next nextObject call reads
			// it as its own token.
			while(rc!=(int)System.Convert.ToChar ('}')
				&& rc!=(int)System.Convert.ToChar ('{')
				&& rc!=(int)System.Convert.ToChar ('\\')
				&&rc!= EOF)
			{
				tr.Read ();
				buf +=((char)rc).ToString();
				rc =tr.Peek();
			}
			rtfObject.Key =buf;
		}

		/// <summary>
		/// コントロールまたはキーワードを呼んで、RTFObjectへ格納
		/// </summary>
		/// <param name="rtfObject">RTFObject</param>
		private void parseControlOrKeyWord(RTFObject rtfObject)
		{
			string s="";
			string param="";
			int ch;
			int p=0;
			bool negParam=false;
			ch =tr.Peek ();
			//キーワードではない場合、
			if(!isLetter (ch))
			{
				tr.Read ();
				rtfObject.ObjectType =RTFObjectType.Control ;
				rtfObject.Key =((char)ch).ToString();
				if(rtfObject.Key =="'")
				{
					string buf="";
					buf +=((char)tr.Read ()).ToString();
					buf +=((char)tr.Read ()).ToString();
					rtfObject.HasParam =true;
					rtfObject.Param =Convert.ToInt32 (buf,16);

				}
				return;
			}
			else
			{
				ch =tr.Peek ();
			}
			while(isLetter (ch))
			{
				tr.Read ();
				s +=((char)ch).ToString();
				ch =tr.Peek ();
			}
			rtfObject.ObjectType =RTFObjectType.KeyWord ;
			rtfObject.Key =s;

			//数値パラメタがあるかどうかを調べ、あればそれを変数pに格納
			if(isNum (ch) || ch==(int)System.Convert.ToChar ('-'))
			{
				rtfObject.HasParam =true;
				if(ch==(int)System.Convert.ToChar ('-'))
				{
					negParam=true;
					tr.Read ();	
				}
				ch =tr.Peek();
				while(isNum (ch))
				{
					tr.Read();
					param +=((char)ch).ToString();
					ch =tr.Peek ();	
				}
				p =Convert.ToInt32 (param);
				if(negParam)p=-p;
				rtfObject.Param =p;
			}
			// One space after a keyword belongs to the keyword and is dropped, so "\b text" yields
			// the text "text". Control symbols return before this step and keep the space.
			if(ch== (int)'\x20')//1区切り（ブランク）を取り除く。
				tr.Read ();
		}
		/// <summary>
		/// 文字が小文字か
		/// </summary>
		private bool isLower(int a)
		{
			return (a>=97 && a<=122); 
		}

		/// <summary>
		/// 文字が大文字か
		/// </summary>
		private bool isUpper(int a)
		{
			return (a>=65 && a<=90); 
		}

		/// <summary>
		/// 文字が英字か
		/// </summary>
		private bool isLetter(int a)
		{
			// ASCII letters only, so any other character ends a keyword name.
			return (isLower (a) || isUpper (a));
		}

		/// <summary>
		/// 文字が数値か
		/// </summary>
		private bool isNum(int a)
		{
			return(a>=48 && a<=57);
		}

	}
}
