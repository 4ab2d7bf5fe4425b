/*
 * Builds a PDF document in memory as one list of numbered objects. The constructor adds the info
 * dictionary, the catalog and the page tree, then opens the first page. Fonts, images, link
 * annotations and the form are each appended to the same list and numbered by their 1-based
 * position in it, so the order of creation fixes the object numbers. GetFontIndex selects a font
 * into the shared GDI singleton before AddFont reads widths, metrics and font data from it, so
 * that selection must come first. Finish applies the page size to every page and completes each
 * one.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Text;
using EvnoLix.Convertor.PDF;
using System.Drawing.Drawing2D;

namespace EvnoLix.Convertor.PDF
{
	public class PDFDocument
	{
		/// <summary>
		/// Written as a literal string into the Creator, Author and Producer entries of the info
		/// dictionary.
		/// </summary>
		public const string Creator="EvnoLixV6.0";
		PDFHeader _header;
		/// <summary>
		/// Object 2 of the document; it later gets Pages and, on the first read of AcroForm, an
		/// AcroForm entry.
		/// </summary>
		PDFObject _catalog;
		PDFForm _form;
		PDFPagesObject pages;
		/// <summary>
		/// Holds every object in creation order; the object at position i has object number i+1,
		/// because each creator sets ObjectIndex to Count right after Add.
		/// </summary>
		ArrayList pdfObjects;
		/// <summary>
		/// Holds styled base names such as Arial,Bold; entry i names the font at Fonts[i], since
		/// both AddFont overloads add one entry to each list.
		/// </summary>
		ArrayList fontNames;
		ArrayList fonts;
		ArrayList images;
		ArrayList urls;
		/// <summary>
		/// Embedded TrueType streams, searched by base name so that one stream can serve several
		/// fonts.
		/// </summary>
		ArrayList fontFileObjects;
		FontStyle fontStyle;
		/// <summary>
		/// Holds the last action made by CreateLinkURLObj, which CreateLinkObj then reads.
		/// </summary>
		PDFObject linkCtxObj;
		PDFAnchors anchors;
		PDFObject linearized;
		/// <summary>
		/// These are the default page sizes, and they reach the pages only when Finish runs.
		/// </summary>
		int _pageWidth=596;
		int _pageHeight=842;
		System.Drawing.Color _bgcolor=Color.Empty;
		public PDFDocument(string title)
		{
			pdfObjects=new ArrayList();
			fontNames=new ArrayList();
			fonts=new System.Collections.ArrayList();
			_header=new PDFHeader();
			urls=new ArrayList();
			images=new ArrayList();
			fontFileObjects=new ArrayList();
			anchors=new PDFAnchors();
			fontStyle=new FontStyle();
			//文档描述
			PDFObject pdfDocInfo=new PDFObject();			
			pdfDocInfo.AddAttribute("ModDate",string.Format("({0})",PDFUtils.GetDateTime()));
			pdfDocInfo.AddAttribute("CreationDate",string.Format("({0})",PDFUtils.GetDateTime()));
			// Equals is called on title, so a null title throws here, and an empty title gets a
			// fixed text instead.
			if(title.Equals(string.Empty))
				pdfDocInfo.AddAttribute("Title","(Convert From Html)");
			else
				pdfDocInfo.AddAttribute("Title",string.Format("({0})",PDFEncoder.PDFStringEncoder(title)));
			string sCreator=string.Format("({0})",Creator);
			pdfDocInfo.AddAttribute("Creator",sCreator);
			pdfDocInfo.AddAttribute("Author",sCreator);
			pdfDocInfo.AddAttribute("Producer",sCreator);
			pdfDocInfo.AddAttribute("Company","(LorriVex)");
			// The info dictionary is added first, so it gets object number 1; the catalog below
			// gets 2.
			pdfObjects.Add(pdfDocInfo);			
			pdfDocInfo.ObjectIndex =pdfObjects.Count;

			_catalog=new PDFObject();
			// The two single-argument calls write the Type key and its Catalog value.
			_catalog.AddAttribute("Type");
			_catalog.AddAttribute("Catalog");		
			pdfObjects.Add(_catalog);		
			_catalog.ObjectIndex = pdfObjects.Count;

			// The page tree is linked to the catalog and the first page is opened at once, so
			// CurrentPage is set before any drawing.
			this.pages=new PDFPagesObject(this);
			this._catalog.AddAttribute("Pages",pages);
			//默认至少存在一页
			this.NextPage();
		}

		int AddFont(string baseFont)
		{
			// fontNames.Add returns the zero-based position, and the PDFFont gets Count, which is
			// one higher; the first font is index 0 but font number 1.
			int index=fontNames.Add(baseFont);
			PDFFont pdfFont=new PDFFont(fontNames.Count,"Type1",baseFont);	
			// Standard Type1 fonts get only WinAnsiEncoding, with no widths and no descriptor.
			pdfFont.AddAttribute("Encoding");
			pdfFont.AddAttribute("WinAnsiEncoding");			
			fonts.Add(pdfFont);
			pdfObjects.Add(pdfFont);
			pdfFont.ObjectIndex = pdfObjects.Count;
			return index;
		}
		long GetTTFFlags(long flags)
		{		
			// Keeps the low 16 bits of flags and sets bits 16, 17, 18 and 31; for example 0x1234
			// becomes 0x80071234.
			return (flags & 0X0000ffff) | 0x00070000 | 0x80000000;
		}

		
		/// <summary>
		/// This expects the font to be selected into the GDI singleton already, because the widths
		/// and the embedded file are read from that selected font. Charsets 136, 134, 128 and 129 get
		/// a Type0 font whose widths come from the descendant font, not from the /Widths array.
		/// </summary>
		int AddFont(string baseFont,OUTLINETEXTMETRIC otm)
		{					
			int index=fontNames.Add(baseFont);
			PDFFont pdfFont=null;			
			// The range of codes that the selected font covers; FirstChar, LastChar and Widths
			// must all agree on it.
			byte b=otm.otmTextMetrics.tmFirstChar;
			byte e=otm.otmTextMetrics.tmLastChar;
			if(otm.otmTextMetrics.tmCharSet!=GDI32API.CHINESEBIG5_CHARSET && otm.otmTextMetrics.tmCharSet!=GDI32API.GB2312_CHARSET
				&& otm.otmTextMetrics.tmCharSet!=GDI32API.SHIFTJIS_CHARSET
				&& otm.otmTextMetrics.tmCharSet!=GDI32API.HANGEUL_CHARSET)
			{
				pdfFont=new PDFFont(fontNames.Count,"TrueType",baseFont);					
				pdfFont.AddAttribute("FirstChar",b.ToString());
				pdfFont.AddAttribute("LastChar",e.ToString());
			
				// Makes one ABC entry per code; a font covering 32 to 255 yields 224 widths, each
				// the sum of its A, B and C spacings.
				int l=e-b+1;
				ABC[] abc=new ABC[l];
				// The widths come from whatever font the GDI singleton has selected, which
				// GetFontIndex sets just before calling here.
				GDI32API.Singleton.GetCharABCWidths(b,e,ref abc);
				string widths="";
				for(int i=0;i<abc.Length;i++)
				{				
					widths+=string.Format("{0} ",(int)(abc[i].abcA+abc[i].abcB+abc[i].abcC));
				}
				// The widths are listed in code order starting at FirstChar, separated by spaces
				// inside brackets.
				pdfFont.AddAttribute("Widths",string.Format("[{0}]",widths));
			}
			else
				pdfFont=new PDFFont(fontNames.Count,"Type0",baseFont);		
			// A charset that matches no case leaves the font without an Encoding entry.
			switch(otm.otmTextMetrics.tmCharSet)			
			{
				case GDI32API.ANSI_CHARSET:	
				case GDI32API.SYMBOL_CHARSET:	
					pdfFont.AddAttribute("Encoding");
					pdfFont.AddAttribute("WinAnsiEncoding");
					break;
				case GDI32API.RUSSIAN_CHARSET://Cyrillic
				{				
					// Builds an Encoding dictionary based on WinAnsiEncoding whose Differences
					// array reassigns the listed codes; each number starts a run of consecutive
					// codes.
					PDFSubObject pdfSubObject=new PDFSubObject();
					pdfSubObject.AddAttribute("Type");
					pdfSubObject.AddAttribute("Encoding");
				    pdfSubObject.AddAttribute("BaseEncoding");
					pdfSubObject.AddAttribute("WinAnsiEncoding");
					string diff="[129 /afii10052 /quotesinglbase /afii10100 /quotedblbase /ellipsis /dagger /daggerdbl"+ 
						"/Euro/perthousand/afii10058/guilsinglleft/afii10059/afii10061/afii10060 /afii10145"+ 
						"/afii10099/quoteleft /quoteright/quotedblleft/quotedblright/bullet/endash/emdash"+ 
						"/space/trademark/afii10106/guilsinglright/afii10107/afii10109/afii10108/afii10193"+ 
						"/space/afii10062 /afii10110/afii10057/currency/afii10050/brokenbar/section/afii10023"+ 
						"/copyright/afii10053/guillemotleft/logicalnot/hyphen/registered/afii10056/degree/plusminus "+ 
						"/afii10055/afii10103/afii10098/mu/paragraph/periodcentered/afii10071/afii61352/afii10101"+ 
						"/guillemotright/afii10105/afii10054/afii10102/afii10104/afii10017/afii10018 /afii10019/afii10020"+ 
						"/afii10021/afii10022/afii10024/afii10025/afii10026/afii10027/afii10028/afii10029/afii10030"+ 
						"/afii10031/afii10032/afii10033/afii10034/afii10035 /afii10036/afii10037/afii10038/afii10039"+ 
						"/afii10040/afii10041/afii10042/afii10043/afii10044/afii10045/afii10046/afii10047/afii10048/afii10049"+ 
						"/afii10065/afii10066 /afii10067/afii10068/afii10069/afii10070/afii10072/afii10073/afii10074/afii10075"+ 
						"/afii10076/afii10077/afii10078/afii10079/afii10080/afii10081/afii10082/afii10083 /afii10084/afii10085"+ 
						"/afii10086/afii10087/afii10088/afii10089/afii10090/afii10091/afii10092/afii10093/afii10094/afii10095"+ 
						"/afii10096/afii10097/space]";
					pdfSubObject.AddAttribute("Differences",diff);
					pdfFont.AddAttribute("Encoding",pdfSubObject);						
					break;
				}
				case GDI32API.EASTEUROPE_CHARSET://Cp1250
				{					
					// Has the same structure as the Cyrillic case, with its own Differences array.
					PDFSubObject pdfSubObject=new PDFSubObject();
					pdfSubObject.AddAttribute("Type");
					pdfSubObject.AddAttribute("Encoding");
					pdfSubObject.AddAttribute("BaseEncoding");
					pdfSubObject.AddAttribute("WinAnsiEncoding");
					string diff="[128 /Euro 140 /Sacute /Tcaron /Zcaron /Zacute "+ 
						" 156 /sacute /tcaron /zcaron /zacute 161 /caron /breve /Lslash "+ 
						" 165 /Aogonek 170 /Scedilla 175 /Zdotaccent 178 /ogonek /lslash "+ 
						" 185 /aogonek /scedilla 188 /Lcaron /hungarumlaut /lcaron /zdotaccent /Racute "+ 
						" 195 /Abreve 197 /Lacute /Cacute 200 /Ccaron 202 /Eogonek 204 /Ecaron 207 /Dcaron /Dslash "+ 
						" 209 /Nacute /Ncaron /Oacute 213 /Ohungarumlaut 216 /Rcaron /Uring 219 /Uhungarumlaut "+ 
						" 222 /Tcedilla 224 /racute 227 /abreve 229 /lacute /cacute /ccedilla /ccaron "+ 
						" 234 /eogonek 236 /ecaron 239 /dcaron /dmacron /nacute /ncaron 245 /ohungarumlaut "+ 
						" 248 /rcaron /uring 251 /uhungarumlaut 254 /tcedilla /dotaccent]";
					pdfSubObject.AddAttribute("Differences",diff);
					pdfFont.AddAttribute("Encoding",pdfSubObject);		
				}
					break;
				case GDI32API.GREEK_CHARSET:
				case GDI32API.TURKISH_CHARSET:
				case GDI32API.VIETNAMESE_CHARSET:
				case GDI32API.HEBREW_CHARSET:
				case GDI32API.ARABIC_CHARSET:
				{					
					// These five charsets share one short Differences array on top of
					// WinAnsiEncoding.
					PDFSubObject pdfSubObject=new PDFSubObject();					
					pdfSubObject.AddAttribute("Type");
					pdfSubObject.AddAttribute("Encoding");
					pdfSubObject.AddAttribute("BaseEncoding");
					pdfSubObject.AddAttribute("WinAnsiEncoding");
					string diff="[128 /Euro 142 /Zcaron 158 /zcaron]";
					pdfSubObject.AddAttribute("Differences",diff);
					pdfFont.AddAttribute("Encoding",pdfSubObject);						
					break;
				}
				case GDI32API.CHINESEBIG5_CHARSET:					
				{					
					pdfFont.AddAttribute("Encoding");
					pdfFont.AddAttribute("ETenms-B5-H");
					// The descendant CID font is created and appended first, so its object number
					// is known and can be referenced here as generation 0.
					pdfFont.AddAttribute("DescendantFonts",string.Format("[{0} 0 R]",AddTTF_CJK_BIG5(otm,baseFont).ObjectIndex));
					break;
				}
				case GDI32API.GB2312_CHARSET:
				{					
					pdfFont.AddAttribute("Encoding");
					pdfFont.AddAttribute("GB-EUC-H");
					pdfFont.AddAttribute("DescendantFonts",string.Format("[{0} 0 R]",AddTTF_CJK_GB(otm,baseFont).ObjectIndex));
					break;
				}
				case GDI32API.SHIFTJIS_CHARSET:					
				{					
					pdfFont.AddAttribute("Encoding");
					pdfFont.AddAttribute("90msp-RKSJ-H");
					pdfFont.AddAttribute("DescendantFonts",string.Format("[{0} 0 R]",AddTTF_CJK_SHIFTJIS(otm,baseFont).ObjectIndex));
					break;
				}
				case GDI32API.HANGEUL_CHARSET:
				{					
					pdfFont.AddAttribute("Encoding");
					pdfFont.AddAttribute("KSCms-UHC-H");
					pdfFont.AddAttribute("DescendantFonts",string.Format("[{0} 0 R]",AddTTF_CJK_HANGUL(otm,baseFont).ObjectIndex));
					break;
				}
			}
			// Only non-CJK fonts get a descriptor with flags 32, and that is the only case in
			// which CreateDescriptor embeds the font file.
			if(otm.otmTextMetrics.tmCharSet!=GDI32API.CHINESEBIG5_CHARSET && otm.otmTextMetrics.tmCharSet!=GDI32API.GB2312_CHARSET
				&& otm.otmTextMetrics.tmCharSet!=GDI32API.SHIFTJIS_CHARSET
				&& otm.otmTextMetrics.tmCharSet!=GDI32API.HANGEUL_CHARSET)
			{
				PDFObject descriptor=CreateDescriptor(baseFont,otm,32,"TrueType");			
				pdfFont.AddDescription(descriptor);
			}
			// The font is appended after its font file, descriptor or descendant font, so it gets
			// the highest object number of its group.
			this.fonts.Add(pdfFont);
			pdfObjects.Add(pdfFont);
			pdfFont.ObjectIndex = pdfObjects.Count;
			return index;
		}

		PDFObject AddTTF_CJK_BIG5(OUTLINETEXTMETRIC otm,string baseFont)
		{
			// Builds the CIDFontType2 descendant for the Big5 Type0 font; the three sibling
			// methods differ only in WinCharSet, Ordering, Supplement, the W array, the descriptor
			// flags and Panose.
			PDFObject pdfObject=new PDFObject();
			pdfObject.AddAttribute("Type");
			pdfObject.AddAttribute("Font");
			pdfObject.AddAttribute("Subtype");
			pdfObject.AddAttribute("CIDFontType2");
			pdfObject.AddAttribute("BaseFont");
			pdfObject.AddAttribute(PDFFont.EncodeFontName(baseFont));
			pdfObject.AddAttribute("WinCharSet","136");
			PDFSubObject pdfSub=new PDFSubObject();
			pdfSub.AddAttribute("Registry(Adobe)");
			pdfSub.AddAttribute("Ordering(CNS1)");
			pdfSub.AddAttribute("Supplement","0");						
			pdfObject.AddAttribute("CIDSystemInfo",pdfSub);
			// DW is the width for any CID that W does not list; here CIDs 1 through 95 get 500 and
			// all other CIDs get 1000.
			pdfObject.AddAttribute("DW","1000");
			pdfObject.AddAttribute("W","[1 95 500]");	
			// Flags 7 is not 32, so no font file is embedded for this font.
			PDFObject desc=CreateDescriptor(baseFont,otm,7,"Type0");
			desc.AddAttribute("Style","<< /Panose <010502020300000000000000> >>");
			pdfObject.AddAttribute("FontDescriptor",desc);
			pdfObjects.Add(pdfObject);
			pdfObject.ObjectIndex = pdfObjects.Count;
			return pdfObject;
		}

		PDFObject AddTTF_CJK_GB(OUTLINETEXTMETRIC otm,string baseFont)
		{
			PDFObject pdfObject=new PDFObject();
			pdfObject.AddAttribute("Type");
			pdfObject.AddAttribute("Font");
			pdfObject.AddAttribute("Subtype");
			pdfObject.AddAttribute("CIDFontType2");
			pdfObject.AddAttribute("BaseFont");
			pdfObject.AddAttribute(PDFFont.EncodeFontName(baseFont));
			pdfObject.AddAttribute("WinCharSet","134");
			PDFSubObject pdfSub=new PDFSubObject();
			pdfSub.AddAttribute("Registry(Adobe)");
			pdfSub.AddAttribute("Ordering(GB1)");
			pdfSub.AddAttribute("Supplement","2");						
			pdfObject.AddAttribute("CIDSystemInfo",pdfSub);
			pdfObject.AddAttribute("DW","1000");
			// W mixes ranges and single entries: 814 939 500 sets that whole range to 500, while
			// 7712 [ 500 ] sets a single CID.
			pdfObject.AddAttribute("W","[ 1 95 500 814 939 500 7712 [ 500 ] 7716 [ 500 ] ]");		
			PDFObject desc=CreateDescriptor(baseFont,otm,6,"Type0");
			desc.AddAttribute("Style","<< /Panose <010502020400000000000000> >>");
			pdfObject.AddAttribute("FontDescriptor",desc);			
			pdfObjects.Add(pdfObject);
			pdfObject.ObjectIndex = pdfObjects.Count;
			return pdfObject;
		}

		PDFObject AddTTF_CJK_SHIFTJIS(OUTLINETEXTMETRIC otm,string baseFont)
		{
			PDFObject pdfObject=new PDFObject();
			pdfObject.AddAttribute("Type");
			pdfObject.AddAttribute("Font");
			pdfObject.AddAttribute("Subtype");
			pdfObject.AddAttribute("CIDFontType2");
			pdfObject.AddAttribute("BaseFont");
			pdfObject.AddAttribute(PDFFont.EncodeFontName(baseFont));
			pdfObject.AddAttribute("WinCharSet","80");
			PDFSubObject pdfSub=new PDFSubObject();
			pdfSub.AddAttribute("Registry(Adobe)");
			pdfSub.AddAttribute("Ordering(Japan1)");
			pdfSub.AddAttribute("Supplement","2");						
			pdfObject.AddAttribute("CIDSystemInfo",pdfSub);
			pdfObject.AddAttribute("DW","1000");
			pdfObject.AddAttribute("W","[ 1 95 500 231 632 500 ]");		
			PDFObject desc=CreateDescriptor(baseFont,otm,6,"Type0");
			desc.AddAttribute("Style","<< /Panose <010502020400000000000000> >>");
			pdfObject.AddAttribute("FontDescriptor",desc);			
			pdfObjects.Add(pdfObject);
			pdfObject.ObjectIndex = pdfObjects.Count;
			return pdfObject;
		}
		PDFObject AddTTF_CJK_HANGUL(OUTLINETEXTMETRIC otm,string baseFont)
		{
			PDFObject pdfObject=new PDFObject();
			pdfObject.AddAttribute("Type");
			pdfObject.AddAttribute("Font");
			pdfObject.AddAttribute("Subtype");
			pdfObject.AddAttribute("CIDFontType2");
			pdfObject.AddAttribute("BaseFont");
			pdfObject.AddAttribute(PDFFont.EncodeFontName(baseFont));
			pdfObject.AddAttribute("WinCharSet","129");
			PDFSubObject pdfSub=new PDFSubObject();
			pdfSub.AddAttribute("Registry(Adobe)");
			pdfSub.AddAttribute("Ordering(Korea1)");
			pdfSub.AddAttribute("Supplement","1");						
			pdfObject.AddAttribute("CIDSystemInfo",pdfSub);
			pdfObject.AddAttribute("DW","1000");
			pdfObject.AddAttribute("W","[ 1 95 500 8094 8190 500 ]");		
			PDFObject desc=CreateDescriptor(baseFont,otm,6,"Type0");
			desc.AddAttribute("Style","<< /Panose <010502020400000000000000> >>");
			pdfObject.AddAttribute("FontDescriptor",desc);
			pdfObjects.Add(pdfObject);
			pdfObject.ObjectIndex = pdfObjects.Count;
			return pdfObject;
		}

		PDFObject CreateDescriptor(string baseFont,OUTLINETEXTMETRIC otm,int flags,string subType)
		{
			PDFObject pdfObject=new PDFObject();
			pdfObject.AddAttribute("Type");
			pdfObject.AddAttribute("FontDescriptor");
			pdfObject.AddAttribute("FontName");
			pdfObject.AddAttribute(PDFFont.EncodeFontName(baseFont));
			pdfObject.AddAttribute("Subtype");
			pdfObject.AddAttribute(subType);
			pdfObject.AddAttribute("Flags",flags.ToString());						
			pdfObject.AddAttribute("Ascent",otm.otmMacAscent.ToString());
			pdfObject.AddAttribute("Descent",otm.otmMacDescent.ToString());		
			pdfObject.AddAttribute("CapHeight",otm.otmTextMetrics.tmHeight.ToString());
			pdfObject.AddAttribute("ItalicAngle",otm.otmItalicAngle.ToString());
			// Weight 400 gives 50 + round(sqrt(6)) = 52, and weight 700 gives 53.
			int stemv=50+(int)Math.Round(Math.Sqrt(otm.otmTextMetrics.tmWeight/65));
			pdfObject.AddAttribute("StemV",stemv.ToString());		
			// Written as left, bottom, right, top, which is the lower-left then upper-right order
			// of a PDF rectangle.
			pdfObject.AddAttribute("FontBBox",string.Format("[{0} {1} {2} {3}]",otm.otmrcFontBox.Left,otm.otmrcFontBox.Bottom,otm.otmrcFontBox.Right,otm.otmrcFontBox.Top));
			// Only the TrueType path passes 32, so only those descriptors embed a FontFile2
			// stream; the stream is created before this descriptor and so gets a lower object
			// number.
			if(flags==32)
			{	
				pdfObject.AddAttribute("FontFile2",AddFontFileStream(baseFont));
			}
			pdfObjects.Add(pdfObject);
			pdfObject.ObjectIndex = pdfObjects.Count;
			return pdfObject;
		}

		PDFObject AddFontFileStream(string baseFont)
		{
			// Fonts whose names reduce to the same base name share one stream, and only the first
			// such call reads font data.
			string fn=PDFFont.GetFontBaseName(baseFont);
			for(int i=0;i<this.fontFileObjects.Count;i++)
			{
				if(((PDFFontFileObject)fontFileObjects[i]).BaseFontName.Equals(fn))
					return (PDFFontFileObject)fontFileObjects[i];
			}
			
			
			// Reads the font currently selected into the GDI singleton, so the font named by
			// baseFont must be the selected one.
			byte[] b=GDI32API.Singleton.GetFontData();
			PDFFontFileObject ttf=new PDFFontFileObject();
			ttf.SetContent(b);
			ttf.BaseFontName=fn;
			pdfObjects.Add(ttf);
			ttf.ObjectIndex = pdfObjects.Count;
			fontFileObjects.Add(ttf);
			return ttf;
		}

		/*
		 * 创建超链接字典及表单
		 */
		public PDFObject CreateLinkURLObj(string url)
		{
			PDFObject pdfLinkURI=new PDFObject();			
			// Stored so that the next CreateLinkObj uses this action, which means the URL object
			// must be created first.
			this.linkCtxObj=pdfLinkURI;
			pdfLinkURI.AddAttribute("S");
			pdfLinkURI.AddAttribute("URI");
			// The URL is escaped and wrapped in parentheses to form a PDF literal string.
			pdfLinkURI.AddAttribute("URI","("+PDFEncoder.PDFStringEncoder(url)+")");
			pdfObjects.Add(pdfLinkURI);
			pdfLinkURI.ObjectIndex = pdfObjects.Count;			
			return pdfLinkURI;
		}

		public PDFObject CreateLinkObj()
		{
			PDFObject pdfLink=new PDFObject();
			pdfLink.AddAttribute("Type");
			pdfLink.AddAttribute("Annot");
			pdfLink.AddAttribute("Subtype");
			pdfLink.AddAttribute("Link");
			// Uses the action from the most recent CreateLinkURLObj call; before any such call the
			// value is null.
			pdfLink.AddAttribute("A",this.linkCtxObj);
			pdfLink.AddAttribute("Border","[0 0 0]");			
			pdfLink.AddAttribute("H");
			pdfLink.AddAttribute("I");
			pdfObjects.Add(pdfLink);
			// PDFObjectList returns pdfObjects itself, so this numbering matches the numbering
			// used everywhere else.
			pdfLink.ObjectIndex = this.PDFObjectList.Count;	
			return pdfLink;
		}
		public PDFObject CreateGoToLinkObj()
		{
			// Works like CreateLinkObj but adds no A action and no highlight entry, so any target
			// must be added to the returned object.
			PDFObject pdfLink=new PDFObject();
			pdfLink.AddAttribute("Type");
			pdfLink.AddAttribute("Annot");
			pdfLink.AddAttribute("Subtype");
			pdfLink.AddAttribute("Link");			
			pdfLink.AddAttribute("Border","[0 0 0]");			
			
			pdfObjects.Add(pdfLink);
			pdfLink.ObjectIndex = this.PDFObjectList.Count;	
			return pdfLink;
		}

		public int GetFontIndex(FontStyle fontStyle)
		{	
			// Spaces are removed, so Times New Roman and TimesNewRoman resolve to the same name.
			string baseFont=fontStyle.FontName.Replace(" ","");
			OUTLINETEXTMETRIC otm=new OUTLINETEXTMETRIC();			
			bool notFind=true;
			// The five standard names are matched without regard to case and skip GDI; notFind
			// stays true for them, so they get a Type1 font.
			switch(baseFont.ToLower())
			{
				case "timesnewroman":baseFont="TimesNewRoman";break;
				case "helvetica":baseFont="Helvetica";break;
				case "courier":baseFont="Courier";break;
				case "symbol":baseFont="Symbol";break;
				case "zapfdingbats":baseFont="ZapfDingbats";break;
				default:
				{
					// Selecting the font here is what lets AddFont read widths and font data
					// later; 760 is the size passed to Font.
					Font f=new Font(fontStyle.FontName,760);		
					GDI32API.Singleton.SelectFont(f);
					if(GDI32API.Singleton.GetOutlineTextMetrics(ref otm))
					{
						// f.Name is the family that System.Drawing resolved, which can differ from
						// the requested name when it substitutes another family.
						baseFont=f.Name.Replace(" ","");
						notFind=false;
					}
					else
					{
						long err=GDI32API.GetLastError();
						err=GetTTFFlags(err);
						baseFont="TimesNewRoman";//可能发生字体超出范围，以及不是True Type字体错误
					}
					break;
				}
			}
			// Symbol and ZapfDingbats never get a style suffix; other fonts get ,BoldItalic, ,Bold
			// or ,Italic, so bold Arial becomes Arial,Bold.
			if(fontStyle.IsBold && fontStyle.IsItalic)
			{
				if(baseFont.Equals("TimesNewRoman"))
					baseFont +=",BoldItalic";
				else if(!baseFont.Equals("Symbol") && !baseFont.Equals("ZapfDingbats"))
					baseFont +=",BoldItalic";
			}
			else if(fontStyle.IsBold)
			{				
				if(!baseFont.Equals("Symbol") && !baseFont.Equals("ZapfDingbats"))
					baseFont +=",Bold";

			}
			else if(fontStyle.IsItalic)
			{				
				if(baseFont.Equals("TimesNewRoman"))
					baseFont +=",Italic";
				else if(!baseFont.Equals("Symbol") && !baseFont.Equals("ZapfDingbats"))
					baseFont +=",Italic";

			}
			int index=-1;
			// The lookup uses the styled name, so each name and style pair is created once and
			// later calls return the same index.
			index=this.fontNames.IndexOf(baseFont);
			if(index ==-1)
			{
				// notFind picks the Type1 path for standard fonts and for failed lookups, and the
				// TrueType path, using the metrics just read, for everything else.
				if(notFind)
					index=AddFont(baseFont);
				else
					index=AddFont(baseFont,otm);
			}
			// This is the zero-based position in Fonts; the font's number is one higher.
			return index;
		}
		public void Finish()
		{
			// The page size is applied here, so any PageWidth and PageHeight set before Finish
			// hold for every page.
			for(int i=0;i<this.pages.PageCount;i++)
			{
				this.pages[i].Height=_pageHeight;
				this.pages[i].Width=_pageWidth;
				this.pages[i].FinishPage();
			}
		}
		public void NextPage()
		{
			// Moves to an existing following page if there is one, and creates a new page only at
			// the end.
			if(this.pages.HasNextPage)
				this.CurrentPage=this.pages.NextPage();
			else
				this.CurrentPage=this.pages.NewPage();		
		}
		public int AddImage(PDFImageObject image)
		{
			pdfObjects.Add(image);
			image.ObjectIndex = pdfObjects.Count;
			// Returns the zero-based position in Images, while ObjectIndex holds the 1-based
			// object number.
			return this.images.Add(image);
		}

		public ArrayList PDFObjectList{get{return pdfObjects;}}
		public PDFHeader Header{get{return _header;}}
		public PDFPagesObject Pages{get{return pages;}}
		public ArrayList Fonts{get{return this.fonts;}}
		public ArrayList Images {get{return this.images;}}		
		public PDFPageObject CurrentPage
		{
			get{return this.pages.CurrentPage;}
			set{this.pages.CurrentPage=value;}
		}
		public int PageWidth{get{return _pageWidth;}set{this._pageWidth=value;}}
		public int PageHeight{get{return _pageHeight;}set{this._pageHeight=value;}}
		public int ContentHeight
		{
			// Returns the page height minus 35 units; the default height of 842 gives 807.
			get{return this._pageHeight-15-20;}
		}
		public PDFAnchors Anchors
		{
			get{return anchors;}
		}
		public bool HasLinearized
		{
			get
			{
				return this.linearized!=null;
			}
			set
			{
				// The object is created only once; setting the property to false later leaves an
				// existing object in place.
				if(value && this.linearized==null)
				{
					linearized=new PDFObject();
					linearized.AddAttribute("Linearized","1.0");
					linearized.AddAttribute("O","1000");
					linearized.AddAttribute("L","10000000000");
					linearized.AddAttribute("H","[10000000000 1000000]");
					linearized.AddAttribute("E","10000000000");
					linearized.AddAttribute("N","1000");
					linearized.AddAttribute("T","10000000000");					
					pdfObjects.Add(linearized);
					linearized.ObjectIndex = pdfObjects.Count;
				}
			}
		}
		public PDFObject Linearized{get{return this.linearized;}}

		public PDFForm AcroForm
		{
			get
			{
				// Reading this property has side effects: the first read also creates the
				// Linearized object and then the form, each appended once, with the form linked
				// from the catalog.
				this.HasLinearized=true;
				if(this._form==null)
				{					
					_form=new PDFForm(this);
					this.PDFObjectList.Add(_form);
					_form.ObjectIndex=this.PDFObjectList.Count;
					_catalog.AddAttribute("AcroForm",this._form);
				}
				return _form;
			}
		}
		public System.Drawing.Color BGColor
		{
			// Defaults to Color.Empty.
			get{return _bgcolor;}
			set{_bgcolor=value;}
		}
	}
}
