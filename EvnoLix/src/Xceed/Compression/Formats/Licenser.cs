/*
 * Keeps a static license key string and forwards every assignment to
 * Xceed.Compression.Licenser.LicenseKey.
 */
namespace Xceed.Compression.Formats
{
   public class Licenser
   {
      public static string LicenseKey
      {
         get
         {
            return ms_licenseKey;
         }
         set
         {
            if( value == null )
            {
               ms_licenseKey = string.Empty;
            }
            else
            {
               ms_licenseKey = value;
            }

			// Runs after the null check, so the forwarded value is never null.
			Xceed.Compression.Licenser.LicenseKey = ms_licenseKey;
         }
      }
      
      private static string ms_licenseKey = string.Empty;
   }
}
