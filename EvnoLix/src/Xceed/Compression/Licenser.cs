using System;

namespace Xceed.Compression
{
	/// <summary>
	/// Provides an entry point for setting the license.
	/// </summary>
	public class Licenser
	{
		/// <summary>
		/// Provides an entry point to set the LicenseKey.
		/// </summary>
		public static string LicenseKey
		{
			get { return licenseKey; }
			// Null is stored as an empty string, so the getter never returns null.
			set { licenseKey = value == null ? String.Empty : value; }
		} 

		private static string licenseKey = String.Empty;
	}
}
