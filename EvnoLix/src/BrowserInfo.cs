using System;
using System.Web;

/// <summary>
/// Browser detection based on the user agent.
/// </summary>
internal class BrowserInfo
{
	internal enum BrowserType
	{
		Unknown,
		WinIE,
		MacIE,
		Firefox,
		Opera,
		Safari,
		Chrome
	}

	/// <summary>
	/// Constructs an instance of the BrowserInfo class using the specified user agent.
	/// </summary>
	public BrowserInfo(string userAgent)
	{
		m_UserAgent = userAgent;
		DetectBrowserType();
	}

	/// <summary>
	/// Performs browser detection using the specified user agent.
	/// </summary>
	private void DetectBrowserType()
	{
		// A null user agent is treated as empty, so it ends as Unknown with version 0.
		if (m_UserAgent == null)
		{ m_UserAgent = ""; }

		// The order matters: an agent with several tokens, such as both "Chrome" and "Safari", is
		// classed by the first token tested here.
		if (m_UserAgent.IndexOf("Opera") != -1)
		{
			DetectOpera();
		}
		else if (m_UserAgent.IndexOf("Chrome") != -1)
		{
			DetectChrome();
		}
		else if (m_UserAgent.IndexOf("Safari") != -1)
		{
			DetectSafari();
		}
		else if (m_UserAgent.IndexOf("KHTML") != -1)
		{
			// Konqueror
			DetectKonqueror();
		}
		else if (m_UserAgent.IndexOf("Firefox") != -1)
		{
			DetectFirefox();
		}
		// Microsoft IE
		else if (m_UserAgent.IndexOf("Trident") != -1)
		{
			DetectTridentIE();
		}
		else if (m_UserAgent.IndexOf("MSIE") != -1)
		{
			DetectOldIE();
		}
		else
		{
			m_Type = BrowserType.Unknown;
			m_Version = 0;
		}

	}

	public static bool IsMobile(string userAgent)
	{
		// Lower-casing makes the match case-insensitive. Any one of the listed substrings marks
		// the agent as mobile.
		userAgent = userAgent.ToLower();
		return userAgent.IndexOf("iphone") != -1 || userAgent.IndexOf("ipad") != -1 || userAgent.IndexOf("ipod") != -1 || userAgent.IndexOf("windows ce") != -1 || userAgent.IndexOf("blackberry") != -1 || userAgent.IndexOf("opera mini") != -1 || userAgent.IndexOf("mobile") != -1 || userAgent.IndexOf("palm") != -1 || userAgent.IndexOf("portable") != -1;
	}

	/// <summary>
	/// Performs detection for Opera browsers.
	/// </summary>
	private void DetectOpera()
	{
		m_Type = BrowserType.Opera;
		// If no number follows "Version/", the type is still Opera and the version stays 0.
		GetNumericAfter("Version/");
	}


	/// <summary>
	/// Performs detection for Chrome browsers.
	/// </summary>
	private void DetectChrome()
	{
		m_Type = BrowserType.Chrome;
		GetNumericAfter("Chrome/");
	}

	/// <summary>
	/// Performs detection for Safari browsers.
	/// </summary>
	private void DetectSafari()
	{
		m_Type = BrowserType.Safari;
		// "Version/" is preferred. Otherwise the Safari or WebKit build number is mapped to a
		// release, e.g. "AppleWebKit/533.21" parses as 533.2 and gives 4.0.
		if (!GetNumericAfter("Version/"))
		{
			// Typical version including numbers and periods, usually located directly after the Safari section
			if (GetNumericAfter("Safari/") || GetNumericAfter("AppleWebKit/"))
			{
				// fallback numbering based on known webkit versions
				decimal webkitheader = m_Version;
				// A build below 85 leaves the version at 0.
				m_Version = 0;
				if (webkitheader >= 534)
				{ m_Version = ((decimal)5.1); }
				else if (webkitheader >= 528)
				{ m_Version = ((decimal)4.0); }
				else if (webkitheader >= 522)
				{ m_Version = ((decimal)3.0); }
				else if (webkitheader >= 412)
				{ m_Version = ((decimal)2.0); }
				else if (webkitheader >= 85)
				{ m_Version = ((decimal)1.0); }
			}
		}
	}

	/// <summary>
	/// Performs detection for the Konqueror browser.
	/// </summary>
	private void DetectKonqueror()
	{
		// Konqueror reuses the Safari rules, so its type is reported as Safari.
		DetectSafari();
	}

	/// <summary>
	/// Performs detection for the Firefox browser.
	/// </summary>
	private void DetectFirefox()
	{
		m_Type = BrowserType.Firefox;
		GetNumericAfter("Firefox/");
	}

	/// <summary>
	/// Performs detection for Microsoft IE browsers that display 'Trident' in their user agent.
	/// </summary>
	private void DetectTridentIE()
	{
		m_Type = BrowserType.WinIE;
		// 11 is kept when no number follows "Trident/". Otherwise versions below 11 get 4 added,
		// e.g. "Trident/6.0" gives 10 and "Trident/7.0" gives 11.
		m_Version = 11;
		if (GetNumericAfter("Trident/") && m_Version < 11)
		{ m_Version += 4; }
	}

	/// <summary>
	/// Performs detection for Microsoft IE browsers that do not display 'Trident' in their user agent.
	/// </summary>
	private void DetectOldIE()
	{
		m_Type = BrowserType.WinIE;

		// unless the user agent contains "MSIE 999"
		if (m_UserAgent.IndexOf("MSIE 999") == -1)
		{
			// a user agent on a Mac that does not mention Windows is Mac IE
			if (m_UserAgent.IndexOf("Windows") == -1 && m_UserAgent.IndexOf("Mac") != -1)
			{ m_Type = BrowserType.MacIE; }
		}

		// find where version number should be
		int versionbase = m_UserAgent.IndexOf("MSIE ");
		// "MSIE" without a following space leaves the version at 0.
		if (versionbase == -1)
		{ return; }

		// set version number
		GetNumeric(versionbase + 5);
	}

	/// <summary>
	/// Gets the number value after the specified text.
	/// </summary>
	/// <param name="text">The String to search for.</param>
	/// <returns>False if the number was not found after the specified text; True otherwise.</returns>
	private bool GetNumericAfter(string text)
	{
		// Only the first occurrence of the text is used.
		int versionbase = m_UserAgent.IndexOf(text);
		if (versionbase == -1)
		{ return false; }
		versionbase += text.Length;

		// get number
		return GetNumeric(versionbase);
	}

	/// <summary>
	/// Gets the numeric value at the specified index.
	/// </summary>
	/// <param name="index">The index where the numeric value should be.</param>
	/// <returns>False if no numeric value was found at the specified index; True otherwise.</returns>
	private bool GetNumeric(int index)
	{
		// find length of number section
		int length = 0;
		// The number is the run of digits and dots that starts at index. It ends at the first
		// other character or at the end of the string.
		for (int i = index; i < m_UserAgent.Length; i++)
		{
			char c = m_UserAgent[i];
			if (c == '.')
			{ length++; }
			else if (char.IsDigit(c))
			{ length++; }
			else
			{ break; } // come out of loop
		}

		// sanity check length
		if (length == 0)
		{ return false; } //  come out of subroutine

		// split number up
		string[] numbers = m_UserAgent.Substring(index, length).Split(new char[] { '.' });
		// create number from numbers in string
		if (numbers[0].Length == 0)
		{ return false; }
		else if (numbers.Length == 1 || numbers[1].Length == 0)
		{
			// no decimal part
			m_Version = int.Parse(numbers[0]);
			return true;
		}

		// Only the first digit of the minor part counts, e.g. "10.15" gives 10.1 and "533.21"
		// gives 533.2.
		m_Version = (decimal)int.Parse(numbers[0]) + ((decimal)int.Parse(numbers[1].Substring(0, 1)) / 10);
		return true;
	}

	public string UserAgent
	{
		get { return m_UserAgent; }
	}

	public BrowserType Type
	{
		get { return m_Type;}
	}

	public decimal Version
	{
		get { return m_Version;}
	}

	private BrowserType m_Type;
	private decimal m_Version;
	private string m_UserAgent;
}
