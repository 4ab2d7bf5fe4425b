/*
 * Supplies licenses to the component licensing framework. At design time it returns a license
 * built from an empty key, which is marked invalid but never causes an exception. At run time it
 * reuses a license cached for the type, or reads the first line of a license file, decrypts it
 * with DES and checks the field count and product text. It then builds an EditorLicense and caches
 * it only if the license is valid. A failed check becomes a LicenseException with a message chosen
 * by license type, but only when the caller allows exceptions.
 */
using System ;
using System.Web ;
using System.Web.UI ;
using System.Web.UI.WebControls ;
using System.Web.UI.HtmlControls ;
using System.Collections ;
using System.IO ;
using System.Security.Cryptography ;
using System.Drawing.Design ;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization ;
using EvnoLix ;

class EvnoLixLicenseProvider : LicenseProvider
{

    /// <summary>
    /// Key builds its eight bytes once and returns a copy each time, so a caller changing the array
    /// does not change the stored bytes.
    /// </summary>
    static byte[] key ;

    /// <summary>
    /// Static, so cached licenses are shared by every provider instance for the life of the
    /// application domain.
    /// </summary>
    static LicenseCache2 licensedTypes ;

    internal EditorLicense CreateLicense( Type type , string key )
    {
        return new EditorLicense ( type , key ) ;
    }

    internal EditorLicense CreateDesignTimeLicense(Type type)
    {
        // An empty key makes EditorLicense skip parsing and set IsValid to false.
        return new EditorLicense( type , string.Empty ) ;			     
    }

    static byte[] Key
    {
        get
        {
            if (key==null)
            {
                key=new byte[8] ;
                key[0]=(byte)0;
                key[1]=(byte)0;
                key[2]=(byte)0;
                key[3]=(byte)0;
                key[4]=(byte)0;
                key[5]=(byte)0;
                key[6]=(byte)0;
                key[7]=(byte)0;
            }
            return (byte[])key.Clone() ;
        }
    }

    static LicenseCache2 LicensedTypes
    {
        get
        {
            if (licensedTypes==null)
            {
                licensedTypes=new LicenseCache2() ;
            }
            return licensedTypes ;
        }
    }

    public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
    {
        EditorLicense license=null ;

        string desc=null;

        // The design-time license is returned without validation, so no exception is raised even
        // though it is invalid.
        if(context.UsageMode == LicenseUsageMode.Designtime)
        {
            license=CreateDesignTimeLicense(type) ;
        }
        else
        {
            // A cached license goes through ValidateLicense again. IsValid was fixed when the
            // license was built, so the result matches the first check.
            license=LicensedTypes.GetLicense(type);

            if (license==null)
            {
                // ReadLicenseKey throws when no license file is found, and that exception leaves
                // GetLicense whatever allowExceptions says.
                string key = ReadLicenseKey(type);
                // First get license file
                if (key!=null && key.Length!=0 && ValidateLicenseData(type,key))
                {						
                    EditorLicense editorLicense=CreateLicense( type , key) ;
                    // This is reached only when the key passed the shape check. A failure before
                    // this point leaves desc null, so the later exception carries no description.
                    if(ValidateLicense(editorLicense, out desc))
                    {
                        license=editorLicense;
                        LicensedTypes.AddLicense(type,license) ;
                    }
                }
            }
            else
            {
                if (!ValidateLicense(license, out desc))
                {
                    license=null;
                }
            }
        }

        // With allowExceptions false, a failed check just returns null.
        if (allowExceptions && license==null)
        {
            if (desc==null)
            {
                throw new LicenseException(type) ;
            }
            else
            {
                throw new LicenseException(type,instance,desc);
            }
        }

        return license ;
    }

    internal string ReadLicenseKey(Type type)
    {
        Stream stream=null;
        string data=null;
        try
        {
            stream = GetLicenseDataStream(type) ;
            if (stream!=null)
            {
                // Only the first decrypted line counts, and an empty stream yields null.
                data=new StreamReader(stream).ReadLine() ;
            }
        }
        finally
        {
            if (stream!=null)
            {
                // Errors from closing are ignored so they cannot replace the result or an earlier
                // exception.
                try
                {
                    stream.Close() ;
                }
                catch
                {
                }
                stream=null ;
            }
        }
        return data;
    }

    string getLicenseFile()
    {
        // The search order is: the configured setting as a file path, then the same setting mapped
        // as a virtual path, then the licenses and bin folders under the application root, then
        // bin under the site root. For that last path, a MapPath failure is ignored and the
        // previous path is tested again. The first existing file wins, and if none exists the
        // method returns null.
        string path=CEU.GetAppSetting("EvnoLixLicense");
        if(File.Exists(path))return path;
        
        path=HttpContext.Current.Server.MapPath(path) ;
        if(File.Exists(path)) return path ;            

        path=HttpContext.Current.Server.MapPath("~/licenses/EvnoLix.lic") ;
        if(File.Exists(path)) return path ;
        
        path=HttpContext.Current.Server.MapPath("~/bin/EvnoLix.lic") ;
        if(File.Exists(path)) return path ;
        
        path=HttpContext.Current.Server.MapPath("~/licenses/EvnoLix.lic") ;
        if(File.Exists(path)) return path ;
        
        path=HttpContext.Current.Server.MapPath("~/bin/EvnoLix.lic") ;
        if(File.Exists(path)) return path ;
        
        try{
        path=HttpContext.Current.Server.MapPath("/bin/EvnoLix.lic") ;
        }catch{}
        if(File.Exists(path)) return path ;
        
        try{
        
        path=HttpContext.Current.Server.MapPath("/bin/EvnoLix.lic") ;
        }catch{}
        if(File.Exists(path)) return path ;
        
        return null ;
    }
    protected Stream GetLicenseDataStream( Type type )
    {
        Stream stream = null;
        string name=type.Assembly.GetName().Name;
        string version=type.Assembly.GetName().Version.ToString();
        
        string licenseFile=getLicenseFile();
        if(licenseFile!=null)
        {
            stream = new FileStream( licenseFile ,
                FileMode.Open ,
                FileAccess.Read ,
                FileShare.Read ) ;
        }
        else
        {
            // A missing file is reported by throwing, not by returning null.
            throw new Exception("Unable to find license file.");
        }

        if (stream==null) return null;

        // Key and IV both come from Key. Closing the returned CryptoStream also closes the file
        // beneath it, and ReadLicenseKey relies on that.
        DES des=new DESCryptoServiceProvider();
        des.Key = Key ;
        des.IV  = Key ;
        ICryptoTransform descipher = des.CreateDecryptor();

        return new CryptoStream ( stream , descipher , CryptoStreamMode.Read ) ;

    }

    /// <summary>
    /// Returns IsValid as it stands and builds a message only when it is false. Types 3 and 5 and
    /// unknown codes leave the message empty rather than null, so GetLicense then throws with an
    /// empty description.
    /// </summary>
    internal bool ValidateLicense( EditorLicense license , out string msg )
    {
        msg=null;
        string vmsg=String.Empty;
        if(!license.IsValid)
        {
            switch( license.LicenseType )
            {
                case "0": // eval
                    vmsg =  "The License for " + license.LicensedType.Name + " is not valid. \n\n" ;
                    vmsg += " You are using a trial license and the trial period has expired. \n\n" ;
                    vmsg += " If you would like to extend your trial period, please write to support@vendor.example.\n" ;
                    break ;
                case "1": // Specify the internet domain ;
                    // The host is cut down the same way as in EditorLicense, so the message shows
                    // the value that was compared.
                    string host=HttpContext.Current.Request.Url.Host.ToLower();
                    host = EditorLicense.GetRegistrableDomain(host);
                    
                    vmsg =  "The License for " + license.LicensedType.Name + " is not valid. \n\n" ;
                    vmsg +=  " You are using a domain license file. \n\n" ;
                    vmsg +=  " The domain name in the license file doesn't match the actual domain name (" + host + ") " +
                        "of the web site. \n"  ;
                    break ;
                case "2": // Specify the ip address;
                    string address=HttpContext.Current.Request.ServerVariables["LOCAL_ADDR"].ToLower();
                    vmsg =  "The License for " + license.LicensedType.Name + " is not valid. \n\n" ;
                    vmsg +=  " You are using an IP license file. \n\n" ;
                    vmsg +=  " The IP address in the license file doesn't match the actual IP address" + 
                        "(" + address + ") of the web site. \n"  ;
                    break ;
                case "4": // eval expired
                    vmsg =  "The License for " + license.LicensedType.Name + " is not valid. \n\n" ;
                    vmsg +=  " You are using a trial license and the trial period has expired. \n\n" ;
                    vmsg +=  " If you would like to extend your trial period, please write to support@vendor.example.\n" ;
                    break ;
            } 
            msg=vmsg;
            return false;
        }
        else
        {
            return true;
        }	

    }

    protected bool ValidateLicenseData(Type type ,  string licenseData)
    {
        // Exactly ten fields are required, which matches what EditorLicense reads.
        string [] items=licenseData.Split(new char[]{';'});
        if (items.Length==10)
        {			
            // Field 4 must equal, ignoring case, the type's full name followed by " for asp.net is
            // licensed.", or the fixed editor text. For a type named "A.B" the field must read
            // "A.B for asp.net is licensed.".
            string name=type.FullName+ " for asp.net is licensed.";
            string name2="EvnoLix.Editor for asp.net is licensed.";
            return (String.Compare(name,items[4],true,System.Globalization.CultureInfo.InvariantCulture)==0 ||
                String.Compare(name2,items[4],true,System.Globalization.CultureInfo.InvariantCulture)==0 );
        }
        else
        {
            return false ;
        }
    }

    private sealed class LicenseCache2
    {
        /// <summary>
        /// A HybridDictionary keyed by Type holds one license per type. Adding again for the same
        /// type replaces the earlier license.
        /// </summary>
        private IDictionary contexts;

        public LicenseCache2()
        {
            contexts=new System.Collections.Specialized.HybridDictionary();
        }

        public void AddLicense(Type objectType, EditorLicense license)
        {
            if (objectType==null) throw new ArgumentNullException("objectType");
            if (license==null) throw new ArgumentNullException("objectType");

            contexts[objectType]=license;
        }
        public EditorLicense GetLicense(Type objectType)
        {
            if (objectType==null) throw new ArgumentNullException("objectType");
            // An empty cache returns null at once. A type that was never added also yields null
            // from the indexer.
            if (contexts.Count==0) return null;

            return (EditorLicense)contexts[objectType];
        }
        public void RemoveLicense(Type objectType)
        {
            if (objectType==null) throw new ArgumentNullException("objectType");
            // Removing a type that was never added does nothing.
            contexts.Remove(objectType);
        }
    }
}
