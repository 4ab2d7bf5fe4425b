<%@ Page Language="C#" EnableViewState="false" EnableSessionState="false" %>
<%@ Import Namespace="System.IO" %>
<%@ Import Namespace="System.Drawing" %>
<%@ Import Namespace="System.Drawing.Drawing2D" %>
<%@ Import Namespace="System.Drawing.Imaging" %>
<%@ Import Namespace="EvnoLix.ImageEditor" %>
<script runat="server">
	// Applies ?action= to the working copy of the editing session ?GID= and answers the image (PNG).
	// The working copy is <GID>.tmp in the session's TempFilePath; undo and redo steps are
	// <GID>_u<n>.tmp and <GID>_r<n>.tmp beside it (all removed by ApplicationRecord.ClearFiles).
	ApplicationRecord record;
	string gid;

	protected void Page_Load(object sender, EventArgs e)
	{
		gid = Request.QueryString["GID"];
		ApplicationRecords records = (ApplicationRecords)Cache[WebPSConsts.AppFlags];
		record = records == null || gid == null ? null : records.SearchRecord(gid);
		if (record == null)
		{
			Response.StatusCode = 404;
			return;
		}
		record.Refresh();

		string action = Request.QueryString["action"] ?? "";
		if (action == "reload")
			record.ClearFiles();
		if (!File.Exists(Tmp("")))
			Write(Open(Request.QueryString["filepath"] ?? ""), Tmp(""));

		if (action == "undo")
			Pop("u", "r");
		else if (action == "redo")
			Pop("r", "u");
		else
		{
			Bitmap bmp = Read(Tmp(""));
			Bitmap result = Apply(action, bmp);
			if (result != null)
			{
				Push("u");
				foreach (string f in Directory.GetFiles(record.TempFilePath, gid + "_r*.tmp"))
					File.Delete(f);
				Write(result, Tmp(""));
			}
		}

		Response.Cache.SetCacheability(HttpCacheability.NoCache);
		Response.ContentType = "image/png";
		Response.BinaryWrite(File.ReadAllBytes(Tmp("")));
	}

	protected override void Render(HtmlTextWriter writer)
	{
	}

	// the changed image, or null when the action leaves the image as it is
	Bitmap Apply(string action, Bitmap bmp)
	{
		Rectangle sel = Selection(bmp);
		bool all = sel.Width == 0 || sel.Height == 0;
		Color color = Param("color", "") == "" ? Color.Black : ColorTranslator.FromHtml(Param("color", ""));
		int penwidth = Int("penwidth", 1);
		switch (action)
		{
			case "new":
				return Blank(Int("width", bmp.Width), Int("height", bmp.Height));
			case "crop":
				return all ? null : bmp.Clone(sel, PixelFormat.Format32bppArgb);
			case "copy":
				record.WebClipBoard = all ? new Bitmap(bmp) : bmp.Clone(sel, PixelFormat.Format32bppArgb);
				return null;
			case "paste":
				if (!(record.WebClipBoard is Bitmap))
					return null;
				using (Graphics g = Graphics.FromImage(bmp))
				{
					Bitmap clip = (Bitmap)record.WebClipBoard;
					g.DrawImage(clip, Int("fromx", 0), Int("fromy", 0), clip.Width, clip.Height);
				}
				return bmp;
			case "clear":
				using (Graphics g = Graphics.FromImage(bmp))
					g.FillRectangle(Brushes.White, all ? new Rectangle(0, 0, bmp.Width, bmp.Height) : sel);
				return bmp;
			case "resize":
				return Scale(bmp, Int("width", bmp.Width), Int("height", bmp.Height));
			case "rotate":
				return Rotate(bmp, Int("angle", 0));
			case "rotateleft90":
				bmp.RotateFlip(RotateFlipType.Rotate270FlipNone);
				return bmp;
			case "rotateright90":
				bmp.RotateFlip(RotateFlipType.Rotate90FlipNone);
				return bmp;
			case "filphorizontal":
				return Flip(bmp, true);
			case "filpvertical":
				return Flip(bmp, false);
			case "save":
				Save(bmp);
				return null;
			case "drawline":
			case "pen":
			case "erase":
			case "drawtransparentrectangle":
			case "drawtransparentellipse":
			case "drawrectangle":
			case "drawellipse":
			case "text":
				using (Graphics g = Graphics.FromImage(bmp))
					Draw(g, action, action == "erase" ? Color.White : color, penwidth, sel);
				return bmp;
		}
		// select, zoomin, zoomout, bestfit, actualsize and the first request only show the image
		return null;
	}

	void Draw(Graphics g, string action, Color color, int penwidth, Rectangle sel)
	{
		using (Pen pen = new Pen(color, penwidth))
		using (SolidBrush brush = new SolidBrush(color))
		{
			pen.StartCap = pen.EndCap = LineCap.Round;
			switch (action)
			{
				case "drawline":
					g.DrawLine(pen, Int("fromx", 0), Int("fromy", 0), Int("tox", 0), Int("toy", 0));
					break;
				case "pen":
				case "erase":
					Point[] points = Points(Param("points", ""));
					if (points.Length == 1)
						g.FillEllipse(brush, points[0].X - penwidth / 2f, points[0].Y - penwidth / 2f, penwidth, penwidth);
					else if (points.Length > 1)
						g.DrawLines(pen, points);
					break;
				case "drawtransparentrectangle":
					g.DrawRectangle(pen, sel);
					break;
				case "drawtransparentellipse":
					g.DrawEllipse(pen, sel);
					break;
				case "drawrectangle":
					g.FillRectangle(brush, sel);
					break;
				case "drawellipse":
					g.FillEllipse(brush, sel);
					break;
				case "text":
					FontStyle style = FontStyle.Regular;
					if (Param("bold", "") == "1") style |= FontStyle.Bold;
					if (Param("italic", "") == "1") style |= FontStyle.Italic;
					if (Param("under", "") == "1") style |= FontStyle.Underline;
					g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
					using (Font font = new Font(Param("fontface", "Arial"), Int("fontsize", 12), style, GraphicsUnit.Pixel))
						g.DrawString(Param("text", ""), font, brush, Int("fromx", 0), Int("fromy", 0));
					break;
			}
		}
	}

	// writes the image under the session's graphics folder (?filename=, else the opened file's name)
	void Save(Bitmap bmp)
	{
		string name = Param("filename", "");
		if (name == "")
			name = Path.GetFileName(Param("filepath", ""));
		if (name == "")
			name = "image.png";
		string folder = Path.GetFullPath(record.GraphicPath).TrimEnd('/', '\\');
		string target = Path.GetFullPath(Path.Combine(folder, name.TrimStart('/', '\\')));
		if (!target.StartsWith(folder + Path.DirectorySeparatorChar))
			throw new HttpException(403, "The file must be in the graphics folder.");
		ImageFormat format;
		switch (Path.GetExtension(target).ToLower())
		{
			case ".png": format = ImageFormat.Png; break;
			case ".jpg": case ".jpeg": format = ImageFormat.Jpeg; break;
			case ".gif": format = ImageFormat.Gif; break;
			case ".bmp": format = ImageFormat.Bmp; break;
			default: throw new HttpException(403, "Only .png, .jpg, .gif and .bmp files can be saved.");
		}
		bmp.Save(target, format);
	}

	Bitmap Open(string filepath)
	{
		if (filepath != "")
		{
			string file = Server.MapPath(filepath);
			if (File.Exists(file))
				return Read(file);
		}
		return Blank(Int("width", 400), Int("height", 300));
	}

	static Bitmap Blank(int width, int height)
	{
		Bitmap bmp = new Bitmap(Math.Max(width, 1), Math.Max(height, 1), PixelFormat.Format32bppArgb);
		using (Graphics g = Graphics.FromImage(bmp))
			g.Clear(Color.White);
		return bmp;
	}

	static Bitmap Scale(Bitmap bmp, int width, int height)
	{
		Bitmap result = new Bitmap(Math.Max(width, 1), Math.Max(height, 1), PixelFormat.Format32bppArgb);
		using (Graphics g = Graphics.FromImage(result))
		{
			g.InterpolationMode = InterpolationMode.HighQualityBicubic;
			g.DrawImage(bmp, 0, 0, result.Width, result.Height);
		}
		return result;
	}

	// turns the image by angle degrees clockwise on a white ground that holds all of it
	static Bitmap Rotate(Bitmap bmp, int angle)
	{
		double r = angle * Math.PI / 180;
		double cos = Math.Abs(Math.Cos(r)), sin = Math.Abs(Math.Sin(r));
		Bitmap result = Blank((int)Math.Round(bmp.Width * cos + bmp.Height * sin), (int)Math.Round(bmp.Width * sin + bmp.Height * cos));
		using (Graphics g = Graphics.FromImage(result))
		{
			g.TranslateTransform(result.Width / 2f, result.Height / 2f);
			g.RotateTransform(angle);
			g.DrawImage(bmp, -bmp.Width / 2f, -bmp.Height / 2f, bmp.Width, bmp.Height);
		}
		return result;
	}

	// mirrors the image (libgdiplus' RotateFlip leaves flips undone)
	static Bitmap Flip(Bitmap bmp, bool horizontal)
	{
		Bitmap result = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format32bppArgb);
		using (Graphics g = Graphics.FromImage(result))
		{
			g.InterpolationMode = InterpolationMode.NearestNeighbor;
			g.Transform = horizontal ? new Matrix(-1, 0, 0, 1, bmp.Width, 0) : new Matrix(1, 0, 0, -1, 0, bmp.Height);
			g.DrawImage(bmp, 0, 0, bmp.Width, bmp.Height);
		}
		return result;
	}

	static Bitmap Read(string file)
	{
		using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(file)))
		using (System.Drawing.Image img = System.Drawing.Image.FromStream(ms))
			return new Bitmap(img);
	}

	static void Write(Bitmap bmp, string file)
	{
		bmp.Save(file, ImageFormat.Png);
	}

	// the rectangle between (fromx, fromy) and (tox, toy), within the image
	Rectangle Selection(Bitmap bmp)
	{
		int x1 = Int("fromx", 0), y1 = Int("fromy", 0), x2 = Int("tox", x1), y2 = Int("toy", y1);
		Rectangle sel = Rectangle.FromLTRB(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2));
		return Rectangle.Intersect(sel, new Rectangle(0, 0, bmp.Width, bmp.Height));
	}

	// "x,y|x,y|..." as sent by the script's pen
	static Point[] Points(string s)
	{
		System.Collections.Generic.List<Point> points = new System.Collections.Generic.List<Point>();
		foreach (string p in s.Split(WebPSConsts.Separator))
		{
			string[] xy = p.Split(',');
			int x, y;
			if (xy.Length == 2 && int.TryParse(xy[0], out x) && int.TryParse(xy[1], out y))
				points.Add(new Point(x, y));
		}
		return points.ToArray();
	}

	string Tmp(string step)
	{
		return Path.Combine(record.TempFilePath, gid + step + ".tmp");
	}

	// the highest n of the steps <GID>_<stack><n>.tmp, -1 if there are none
	int Top(string stack)
	{
		int top = -1, n;
		string prefix = gid + "_" + stack;
		foreach (string f in Directory.GetFiles(record.TempFilePath, prefix + "*.tmp"))
			if (int.TryParse(Path.GetFileNameWithoutExtension(f).Substring(prefix.Length), out n) && n > top)
				top = n;
		return top;
	}

	void Push(string stack)
	{
		File.Move(Tmp(""), Tmp("_" + stack + (Top(stack) + 1)));
	}

	void Pop(string stack, string other)
	{
		int n = Top(stack);
		if (n < 0)
			return;
		Push(other);
		File.Move(Tmp("_" + stack + n), Tmp(""));
	}

	string Param(string name, string def)
	{
		return Request.QueryString[name] ?? def;
	}

	int Int(string name, int def)
	{
		double v;
		return double.TryParse(Request.QueryString[name], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) ? (int)Math.Round(v) : def;
	}
</script>
