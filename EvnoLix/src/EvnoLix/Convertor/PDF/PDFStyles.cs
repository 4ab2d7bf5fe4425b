using System;
using System.Drawing;

namespace EvnoLix.Convertor.PDF
{
	public enum Alignment
	{
		Default,
		Left,
		Center,
		Right
	}

	public enum RaiseType
	{
		None,
		Sub,
		Sup
	}

	public enum RectBorderType
	{
		None = 0,
		Solid
	}

	public enum ImageLoadType
	{
		File,
		Url
	}

	public enum ContentType
	{
		Text,
		Command,
		Image,
		Line,
		Rect,
		Form
	}

	/// <summary>
	/// The font of a text run. A value type: HTML2PDF copies the parent's style and changes the copy
	/// for each node.
	/// </summary>
	public struct FontStyle
	{
		private string _fontName;
		private uint _fontSize;
		private Color _fontColor;
		private Color _bgColor;
		private bool _isBold;
		private bool _isItalic;
		private bool _isUnderLine;
		private Alignment _align;
		private string _link;
		private RaiseType _raise;

		public FontStyle(string fontName, uint fontSize, Color fontColor, Color bgColor)
		{
			_fontName = fontName;
			_fontSize = fontSize;
			_fontColor = fontColor;
			_bgColor = bgColor;
			_isBold = false;
			_isItalic = false;
			_isUnderLine = false;
			_align = Alignment.Default;
			_link = "";
			_raise = RaiseType.None;
		}

		public string FontName
		{
			get { return _fontName == null ? "" : _fontName; }
			set { _fontName = value; }
		}

		public uint FontSize
		{
			get { return _fontSize; }
			set { _fontSize = value; }
		}

		public Color FontColor
		{
			get { return _fontColor; }
			set { _fontColor = value; }
		}

		public Color BgColor
		{
			get { return _bgColor; }
			set { _bgColor = value; }
		}

		public bool IsBold
		{
			get { return _isBold; }
			set { _isBold = value; }
		}

		public bool IsItalic
		{
			get { return _isItalic; }
			set { _isItalic = value; }
		}

		public bool IsUnderLine
		{
			get { return _isUnderLine; }
			set { _isUnderLine = value; }
		}

		public Alignment Align
		{
			get { return _align; }
			set { _align = value; }
		}

		// The target of the link the text sits in; "" when there is none.
		public string Link
		{
			get { return _link == null ? "" : _link; }
			set { _link = value; }
		}

		public RaiseType Raise
		{
			get { return _raise; }
			set { _raise = value; }
		}
	}

	/// <summary>
	/// One side of a rect: the space inside it (Margin) and the line drawn on it.
	/// </summary>
	public class RectBorder
	{
		private int _margin;
		private RectBorderType _type = RectBorderType.None;
		private int _width;
		private Color _borderColor = Color.Black;

		public int Margin
		{
			get { return _margin; }
			set { _margin = value; }
		}

		public RectBorderType Type
		{
			get { return _type; }
			set { _type = value; }
		}

		public int Width
		{
			get { return _width; }
			set { _width = value; }
		}

		public Color BorderColor
		{
			get { return _borderColor; }
			set { _borderColor = value; }
		}

		public void AssignTo(RectBorder target)
		{
			target._margin = _margin;
			target._type = _type;
			target._width = _width;
			target._borderColor = _borderColor;
		}
	}

	/// <summary>
	/// Size, alignment, borders and background of a box (table, row, cell). -1 marks an unset size.
	/// </summary>
	public class RectStyle
	{
		private int _width = -1;
		private int _height = -1;
		private int _originWidth = -1;
		private Alignment _align = Alignment.Default;
		private RectBorder _left = new RectBorder();
		private RectBorder _right = new RectBorder();
		private RectBorder _top = new RectBorder();
		private RectBorder _bottom = new RectBorder();
		private Color _bgColor = Color.Empty;

		public int Width
		{
			get { return _width; }
			set { _width = value; }
		}

		public int Height
		{
			get { return _height; }
			set { _height = value; }
		}

		// The width the HTML asked for, -1 when it asked for none.
		public int OriginWidth
		{
			get { return _originWidth; }
			set { _originWidth = value; }
		}

		public Alignment Align
		{
			get { return _align; }
			set { _align = value; }
		}

		public RectBorder LeftBorder
		{
			get { return _left; }
		}

		public RectBorder RightBorder
		{
			get { return _right; }
		}

		public RectBorder TopBorder
		{
			get { return _top; }
		}

		public RectBorder BottomBorder
		{
			get { return _bottom; }
		}

		public bool HasBgColor
		{
			get { return _bgColor != Color.Empty; }
		}

		public Color BGColor
		{
			get { return _bgColor; }
			set { _bgColor = value; }
		}

		public void AssignTo(RectStyle target)
		{
			target._width = _width;
			target._height = _height;
			target._originWidth = _originWidth;
			target._align = _align;
			target._bgColor = _bgColor;
			_left.AssignTo(target._left);
			_right.AssignTo(target._right);
			_top.AssignTo(target._top);
			_bottom.AssignTo(target._bottom);
		}
	}

	/// <summary>
	/// One column of a table row. RowSpan counts one more than the rows a spanning cell covers
	/// (TableCols.DecSpans counts it down after each row; PDFRect.RowSpan takes one off again).
	/// </summary>
	public class TableCol
	{
		private RectStyle _rect = new RectStyle();
		private int _rowSpan = 1;
		private int _colSpan = 1;
		private bool _isUsed;

		public RectStyle Rect
		{
			get { return _rect; }
		}

		public int RowSpan
		{
			get { return _rowSpan; }
			set { _rowSpan = value; }
		}

		public int ColSpan
		{
			get { return _colSpan; }
			set { _colSpan = value; }
		}

		public bool IsUsed
		{
			get { return _isUsed; }
			set { _isUsed = value; }
		}
	}

	/// <summary>
	/// A filled rectangle: a rule, a border line or a background.
	/// </summary>
	public class LineStyle
	{
		private float _left;
		private float _top;
		private float _width;
		private float _height;
		private PDFColor _lineColor;

		public LineStyle()
		{
		}

		public LineStyle(float left, float top, float width, float height, Color color)
		{
			_left = left;
			_top = top;
			_width = width;
			_height = height;
			_lineColor = new PDFColor(color);
		}

		public float Left
		{
			get { return _left; }
			set { _left = value; }
		}

		public float Top
		{
			get { return _top; }
			set { _top = value; }
		}

		public float Width
		{
			get { return _width; }
			set { _width = value; }
		}

		public float Height
		{
			get { return _height; }
			set { _height = value; }
		}

		public PDFColor LineColor
		{
			get { return _lineColor; }
			set { _lineColor = value; }
		}
	}

	/// <summary>
	/// An img element: where the picture comes from and the size asked for (-1 = unset).
	/// </summary>
	public class ImageStyle
	{
		private string _url;
		private ImageLoadType _type;
		private int _width = -1;
		private int _height = -1;

		public ImageStyle(string src)
		{
			_url = src;
			Uri uri;
			// Absolute URLs (relative ones were made absolute before parsing) are fetched;
			// anything else is taken as a file path.
			if (Uri.TryCreate(src, UriKind.Absolute, out uri) && !uri.IsFile && !uri.IsUnc)
				_type = ImageLoadType.Url;
			else
			{
				_type = ImageLoadType.File;
				if (uri != null && uri.IsFile)
					_url = uri.LocalPath;
			}
		}

		public ImageLoadType Type
		{
			get { return _type; }
		}

		public string Url
		{
			get { return _url; }
		}

		public int Width
		{
			get { return _width; }
			set { _width = value; }
		}

		public int Height
		{
			get { return _height; }
			set { _height = value; }
		}
	}

	/// <summary>
	/// One item of a line: text, an image, a rule, a nested rect, a form field or a raw command.
	/// </summary>
	public class PDFSubText
	{
		private object _content;
		private int _width;
		private object _style;
		private ContentType _type;
		private object _link;
		private object _image;

		public PDFSubText(object content, int width, object style, ContentType type, object link)
		{
			_content = content;
			_width = width;
			_style = style;
			_type = type;
			_link = link;
		}

		public ContentType Type
		{
			get { return _type; }
		}

		public object Content
		{
			get { return _content; }
		}

		public int Width
		{
			get { return _width; }
		}

		// The FontStyle (boxed) of a text item.
		public object Style
		{
			get { return _style; }
		}

		// A PDFAnchor this item is the target of, or the link annotation (PDFObject) it sits in.
		public object LinkObject
		{
			get { return _link; }
		}

		public object ImageObject
		{
			get { return _image; }
			set { _image = value; }
		}
	}

	/// <summary>
	/// A colour as PDF "rg" operands (0 to 1).
	/// </summary>
	public class PDFColor
	{
		public float red;
		public float green;
		public float blue;

		public PDFColor(Color color)
		{
			red = color.R / 255f;
			green = color.G / 255f;
			blue = color.B / 255f;
		}
	}
}
