/*
 * Wraps gdi32 text and font calls around one device context, taken in the constructor from a
 * Graphics drawn on a 20×20 bitmap and reached through the lazily created Singleton. SelectFont
 * puts a font into that context. The metric, width and font-data methods then report on whichever
 * font was selected last, so SelectFont must come before them. Each wrapper fills in the private
 * dc, so callers never handle the context themselves.
 */
using System;

namespace EvnoLix.Convertor.PDF
{
	/// <summary>
	/// GDIAPI を呼ぶときSDK を使うと、いろいろユーザに環境変数の変更を要求するので
	/// DL した。
	/// </summary>
	public class GDI32API
	{
		 /// <summary>
		 /// Bound to the ANSI export GetTextMetricsA under a private name, so that the public
		 /// instance method GetTextMetrics can supply dc itself.
		 /// </summary>
		 [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "GetTextMetricsA", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
		 static extern bool _GetTextMetrics(IntPtr hdc, ref TEXTMETRIC lptm);
    
		#region # DllImport
		[System.Runtime.InteropServices.DllImport("gdi32.dll")]
		public static extern int GetCharWidthFloat(
			IntPtr hdc,						// デバイス コンテキストのハンドル
			int iFirstChar,					// 最初の文字の文字コード
			int iLastChar,					// 最後の文字の文字コード	
			ref float pxBuffer		// 文字幅を格納する配列へのポインタ
			);
		[System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "SelectObject", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
		static extern IntPtr SelectObject(
			IntPtr hdc,		// デバイス コンテキストのハンドル
			IntPtr hgdiobj	// オブジェクトのハンドル
			);
		[System.Runtime.InteropServices.DllImport("gdi32.dll")]
		static extern bool DeleteObject(
			IntPtr hObject	// オブジェクトのハンドル
			);
		[System.Runtime.InteropServices.DllImport("gdi32.dll")]
		public static extern uint GetFontData(
			IntPtr hdc,						// デバイスコンテキストのハンドル
			uint dwTable,					// テーブルの情報
			uint dwOffset,					// 取得開始位置
			[System.Runtime.InteropServices.Out] byte[] lpvBuffer,		// 取得用のバッファ
			uint cbData						// 取得するフォントデータの長さ
			);
		[System.Runtime.InteropServices.DllImport("gdi32.dll")]
		public static extern uint GetOutlineTextMetrics(
			IntPtr hdc,						// デバイスコンテキストのハンドル
			uint cbData,					// 調べるデータのサイズ
			IntPtr lpoltm				// データ格納アドレス
			);
		[System.Runtime.InteropServices.DllImport("Kernel32.dll", EntryPoint = "GetLastError", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
		public static extern long GetLastError();
		[System.Runtime.InteropServices.DllImport("gdi32.dll")]
		private static extern bool GetCharABCWidths(
			IntPtr hdc,				// デバイス コンテキストのハンドル
			uint uFirstChar,		// 最初の文字の文字コード
			uint uLastChar,			// 最後の文字の文字コード
			[System.Runtime.InteropServices.Out] ABC[] lpabc	// ABC構造体の配列に対するポインタ
			);
		#endregion

		#region # Fields
		// lfCharSetの値
		public const byte ANSI_CHARSET = 0;				// ANSIのキャラクタセット
		public const byte DEFAULT_CHARSET = 1;			// 規定のキャラクタセット
		public const byte SYMBOL_CHARSET = 2;			// シンボルのキャラクタセット
		public const byte MAC_CHARSET = 77;				// Applesのキャラクタセット
		public const byte SHIFTJIS_CHARSET = 128;		// 日本語のキャラクタセット
		public const byte HANGEUL_CHARSET = 129;		// ハングルのキャラクタセット
		/// <summary>
		/// Same value, 129, as HANGEUL_CHARSET under a second spelling.
		/// </summary>
		public const byte HANGUL_CHARSET = 129;			// ハングルのキャラクタセット
		public const byte JOHAB_CHARSET = 130;			// ハングルのキャラクタセット
		public const byte GB2312_CHARSET = 134;			// 中国語簡略体のキャラクタセット
		public const byte CHINESEBIG5_CHARSET = 136;	// 中国語繁体字のキャラクタセット
		public const byte GREEK_CHARSET = 161;			// ギリシャ語のキャラクタセット
		public const byte TURKISH_CHARSET = 162;		// トルコ語のキャラクタセット
		public const byte VIETNAMESE_CHARSET = 163;		// ベトナム語のキャラクタセット
		public const byte HEBREW_CHARSET = 177;			// ヘブライ語のキャラクタセット
		public const byte ARABIC_CHARSET = 178;			// アラビア語のキャラクタセット
		public const byte BALTIC_CHARSET = 186;			// バルト海のキャラクタセット
		public const byte RUSSIAN_CHARSET = 204;		// キリル文字のキャラクタセット
		public const byte THAI_CHARSET = 222;			// タイ語のキャラクタセット
		public const byte EASTEUROPE_CHARSET = 238;		// 東欧のキャラクタセット
		public const byte OEM_CHARSET = 255;			// OEMのキャラクタセット
		#endregion

		#region # Members

		/// <summary>
		/// Held in a field so that the Graphics the handle in dc was taken from stays reachable for
		/// the object's lifetime.
		/// </summary>
		private System.Drawing.Graphics g;
		private IntPtr dc;
		/// <summary>
		/// Handle of the font currently selected into dc, or IntPtr.Zero before the first
		/// SelectFont.
		/// </summary>
		private IntPtr hfont;

		
		#endregion

		#region # staticField
		static GDI32API instance;
		#endregion

		#region # staticメソッド
		/// <summary>
		/// 最初のインスタンスの取得
		/// </summary>
		public static GDI32API Singleton
		{
			get 
			{
				// The first read creates the instance, and every later read returns that same
				// object.
				if(instance ==null )
				{
					instance=new GDI32API ();
				}
				return instance ;

			}
		}
		#endregion

		public GDI32API()
		{
			System.Drawing.Bitmap bmp =new System.Drawing.Bitmap (20,20);
			g =System.Drawing.Graphics.FromImage (bmp);
			dc =g.GetHdc ();

		}

		/// <summary>
		/// フォント情報を取得
		/// </summary>
		public bool GetTextMetrics(ref TEXTMETRIC lptm)
		{
			return _GetTextMetrics (dc,ref lptm);
		}

		/// <summary>
		/// フォントの文字列を受け取る
		/// </summary>
		public void GetCharWidthFloat(int iFirstChar,int iLastChar,ref float[] pxBuffer)
		{
			// The native call writes into the array starting at its first element, so pxBuffer
			// must already hold iLastChar - iFirstChar + 1 floats, for example 95 for the range 32
			// to 126.
			GetCharWidthFloat(dc,iFirstChar,iLastChar,ref pxBuffer[0]);
		}

		/// <summary>
		/// フォントのテキストデータを受け取る
		/// </summary>
		public bool GetOutlineTextMetrics(ref OUTLINETEXTMETRIC oltm)
		{
			// A first call with size 0 and no buffer asks only for the byte count the structure
			// needs. A result of 0 is treated as failure.
			uint ret = GetOutlineTextMetrics(dc,0,IntPtr.Zero);
			if(ret==0)
			{
				return false;
			}
			// Unmanaged memory of the reported size receives the native data. It is copied into
			// the managed struct, and the finally block frees it whether or not copying succeeds.
			IntPtr lpoltm=System.Runtime.InteropServices.Marshal.AllocHGlobal ((int)ret );
			try
			{
				if(GetOutlineTextMetrics(dc,ret,lpoltm)!=0)
				{
					oltm=(OUTLINETEXTMETRIC)System.Runtime.InteropServices.Marshal.PtrToStructure (lpoltm,typeof(OUTLINETEXTMETRIC ));

				}
				
			}
			finally
			{
				System.Runtime.InteropServices.Marshal.FreeHGlobal (lpoltm);
			}
			return true;
		}

		/// <summary>
		/// フォントデータを取得する
		/// </summary>
		public byte[]  GetFontData()
		{
			uint ret;	
			// With no buffer, the call returns the size of the font data. Table 0 with offset 0
			// means the data starts at the beginning of the font file. The second call then fills
			// an array of exactly that size.
			ret=GetFontData(dc,0,0,null,1);
			byte[] b=new byte[ret ];
			GetFontData(dc,0,0,b,ret );
			return b;
		}

		public void GetCharABCWidths(uint uFirstChar, uint uLastChar,ref ABC[] lpabc)
		{
			// lpabc must already hold uLastChar - uFirstChar + 1 entries for the native call to
			// fill.
			GetCharABCWidths(dc,uFirstChar,uLastChar,lpabc);
		}

		public void SelectFont(System.Drawing.Font font)
		{
			// Later metric and font-data calls refer to this font. The handle of the font it
			// replaces is deleted, so only the selected font's handle stays.
			IntPtr h=font.ToHfont ();
			// SelectObject returns the previously selected object, or zero on failure. Only on
			// success is the old font handle replaced.
			if(SelectObject(dc,h)!=IntPtr.Zero)
			{
				if(hfont!=IntPtr.Zero)
					DeleteObject(hfont);
				hfont=h;
			}
		}
	}
}
