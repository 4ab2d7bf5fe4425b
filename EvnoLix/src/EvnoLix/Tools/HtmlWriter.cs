/*
 * Writes XML from a reader but lower-cases each attribute's local name, leaving prefix, namespace
 * and values as read.
 */
using System;
using System.IO;
using System.Xml;

namespace EvnoLix.Tools
{
	/// <summary>
	/// An XmlTextWriter that writes attribute names in lower case.
	/// </summary>
	public class HtmlWriter:XmlTextWriter
	{
		public HtmlWriter(TextWriter writer):base(writer)
		{
		}

		public override void WriteAttributes(XmlReader reader, bool defattr)
		{
			if(reader==null)
			{
				throw new ArgumentNullException("reader");
			}

			// On an element or declaration, steps onto its attributes, writes them through the
			// attribute branch below, then returns the reader to the element; with no attributes
			// nothing is written.
			if(reader.NodeType==XmlNodeType.Element || reader.NodeType==XmlNodeType.XmlDeclaration)
			{
				if(reader.MoveToFirstAttribute())
				{
					this.WriteAttributes(reader,defattr);
					reader.MoveToElement();
				}
				return;
			}

			if(reader.NodeType!=XmlNodeType.Attribute)
			{
				throw new XmlException("Xml_InvalidPosition");
			}

			do
			{
				if(defattr || !reader.IsDefault)
				{
					// ToLower uses the current culture; for example HREF becomes href.
					string name=reader.LocalName.ToLower();
					this.WriteStartAttribute(reader.Prefix,name,reader.NamespaceURI);
					while(reader.ReadAttributeValue())
					{
						if(reader.NodeType==XmlNodeType.EntityReference)
						{
							this.WriteEntityRef(reader.Name);
						}
						else
						{
							this.WriteString(reader.Value);
						}
					}
					this.WriteEndAttribute();
				}
			}
			while(reader.MoveToNextAttribute());
		}
	}
}
