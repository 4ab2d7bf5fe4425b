/*
 * Managed forms of the GDI structures that font metric calls fill, marshalled with sequential
 * layout. Each field is read from the offset that follows from the fields before it, so order,
 * types and sizes must stay exactly as they are. OUTLINETEXTMETRIC embeds TEXTMETRIC, PANOSE, RECT
 * and POINT, so a change to any of those shifts every later field of it.
 */
using System;
using System.Runtime.InteropServices;

namespace EvnoLix.Convertor.PDF
{
	/// <summary>
	/// Win32 TEXTMETRICA (the ANSI layout GetTextMetricsA fills).
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct TEXTMETRIC
	{
		public int tmHeight;
		public int tmAscent;
		public int tmDescent;
		public int tmInternalLeading;
		public int tmExternalLeading;
		public int tmAveCharWidth;
		public int tmMaxCharWidth;
		public int tmWeight;
		public int tmOverhang;
		public int tmDigitizedAspectX;
		public int tmDigitizedAspectY;
		/// <summary>
		/// The character fields are single bytes, as in the ANSI form of the structure.
		/// </summary>
		public byte tmFirstChar;
		public byte tmLastChar;
		public byte tmDefaultChar;
		public byte tmBreakChar;
		public byte tmItalic;
		public byte tmUnderlined;
		public byte tmStruckOut;
		public byte tmPitchAndFamily;
		public byte tmCharSet;
	}

	/// <summary>
	/// Win32 RECT.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct RECT
	{
		public int Left;
		public int Top;
		public int Right;
		public int Bottom;
	}

	/// <summary>
	/// Win32 POINT.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct POINT
	{
		public int X;
		public int Y;
	}

	/// <summary>
	/// Win32 PANOSE (ten bytes inside OUTLINETEXTMETRIC).
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct PANOSE
	{
		public byte bFamilyType;
		public byte bSerifStyle;
		public byte bWeight;
		public byte bProportion;
		public byte bContrast;
		public byte bStrokeVariation;
		public byte bArmStyle;
		public byte bLetterform;
		public byte bMidline;
		public byte bXHeight;
	}

	/// <summary>
	/// Win32 OUTLINETEXTMETRICA, copied out of the buffer GetOutlineTextMetrics fills.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct OUTLINETEXTMETRIC
	{
		public uint otmSize;
		public TEXTMETRIC otmTextMetrics;
		/// <summary>
		/// otmFiller carries no data; it places the PANOSE block after the embedded TEXTMETRIC as
		/// the native layout does.
		/// </summary>
		public byte otmFiller;
		public PANOSE otmPanoseNumber;
		public uint otmfsSelection;
		public uint otmfsType;
		public int otmsCharSlopeRise;
		public int otmsCharSlopeRun;
		public int otmItalicAngle;
		public uint otmEMSquare;
		public int otmAscent;
		public int otmDescent;
		public uint otmLineGap;
		public uint otmsCapEmHeight;
		public uint otmsXHeight;
		public RECT otmrcFontBox;
		public int otmMacAscent;
		public int otmMacDescent;
		public uint otmMacLineGap;
		public uint otmusMinimumPPEM;
		public POINT otmptSubscriptSize;
		public POINT otmptSubscriptOffset;
		public POINT otmptSuperscriptSize;
		public POINT otmptSuperscriptOffset;
		public uint otmsStrikeoutSize;
		public int otmsStrikeoutPosition;
		public int otmsUnderscoreSize;
		public int otmsUnderscorePosition;
		/// <summary>
		/// IntPtr makes these four fields pointer-sized, so their offsets and the struct's size
		/// depend on the process bitness.
		/// </summary>
		public IntPtr otmpFamilyName;
		public IntPtr otmpFaceName;
		public IntPtr otmpStyleName;
		public IntPtr otmpFullName;
	}

	/// <summary>
	/// Win32 ABC character widths.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct ABC
	{
		/// <summary>
		/// abcA and abcC are signed because they can be negative; abcB is unsigned.
		/// </summary>
		public int abcA;
		public uint abcB;
		public int abcC;
	}
}
