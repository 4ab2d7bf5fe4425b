/*
 * Turns a semicolon-separated license string into named fields and decides, once in the
 * constructor, whether the license applies to the current web request. The decision combines the
 * license type with the request's host name, the server's local address, an expiry date and an
 * accepted product version. The result is then exposed through IsValid. GetRegistrableDomain cuts
 * a host name down to the part a domain license names, and IsLocalhost lets local requests pass
 * for most license types. The constructor reads HttpContext.Current, so it must run inside a
 * request.
 */
using System ;
using System.Web ;
using System.Web.UI ;
using System.ComponentModel ;
using System.Globalization ;
using System.Net;

class EditorLicense : License
{
    Type licensedType ;
    string license ;
    /// <summary>
    /// Starts true and is only ever cleared, by an empty key, a failing type check or an unaccepted
    /// product version.
    /// </summary>
    bool isValid=true;

    public EditorLicense( Type type , string key)
    {
        // A null key throws. An empty key is the design-time case and yields an invalid license
        // without parsing.
        if (key==null)
        {
            throw new Exception("License key not found") ;
        }

        licensedType=type ;
        license=key ;
        
        // License file don't exist.
        if (key.Length==0)
        {
            isValid=false;
            return;
        }
        try
        {
            // Fields are positional: 0 country, 1 locale, 2 organization, 3 order, 4 product, 5
            // version, 6 type, 7 host list, 8 address list, 9 expiry.
            String[] literms = key.Split(new char[]{';'});

            country=literms[0] ;
            locale=literms[1] ;
            organization=literms[2] ;
            orderID=literms[3] ;
            productID=literms[4] ;
            productVersion=literms[5] ;
            licenseType=literms[6] ;
            remotehost=literms[7] ;
            remoteaddress=literms[8] ;
            
            string d = literms[9];
            try
            {
                // The expiry is day, month, year with literal slashes, so "05/11/…" reads as 5
                // November. Text that does not parse falls back to a fixed date instead of
                // stopping the constructor.
                expiresdatetime=DateTime.ParseExact(d,"dd'/'MM'/'yyyy",null);
            }
            catch
            {
                expiresdatetime=DateTime.ParseExact("09/09/2003",
                    "dd'/'MM'/'yyyy",null);
            }
            
            remotehost=remotehost.ToLower();
            string curhostname=HttpContext.Current.Request.Url.Host.ToLower() ;
            curhostname=GetRegistrableDomain(curhostname) ;
            // LOCAL_ADDR is the server-side address that accepted the request, and the IP license
            // type compares against it.
            string curaddress=HttpContext.Current.Request.ServerVariables["LOCAL_ADDR"].ToLower() ;
            System.Net.IPAddress[] addrs =Dns.GetHostEntry(Dns.GetHostName()).AddressList;
            string rip = string.Empty;
            for (int i=0 ;i<addrs.Length;i++)
            {
                rip += addrs[i].ToString() +";" ;
            }
            // Types 0 to 3 always accept localhost or 127.0.0.1. Types 1 and 2 accept any
            // substring hit, so the host list "a.com;example.com" admits "example.com". Type 3
            // needs an exact case-insensitive match with the trimmed host. Types 4 and 5 ignore
            // the request, and any other code is invalid.
            switch( this.licenseType )
            {
                case "0": // eval
                    isValid=expiresdatetime > System.DateTime.Now &&( IsLocalhost(curhostname) );
                    break;
                case "1": // Specify the internet domain ;
                    isValid=IsLocalhost(curhostname) ||remotehost.IndexOf(curhostname) != -1;
                    break ;
                case "2": // Specify the ip address;
                    isValid=IsLocalhost(curhostname) || remoteaddress.IndexOf(curaddress) !=-1 ;
                    break ;
                case "3": // free hosting
                    isValid= IsLocalhost(curhostname) || string.Compare(curhostname,remotehost.Trim(),true,System.Globalization.CultureInfo.InvariantCulture)==0;
                    break ;
                case "4": // eval
                    isValid=expiresdatetime > System.DateTime.Now;
                    break;
                case "5": // unlimited
                    isValid=true;
                    break;
                default:
                    isValid=false;
                    break;
            } 

            // This check runs after the type check and can only clear isValid. Even an unlimited
            // license fails unless the trimmed version is "1.6" or "1.2".
            if (String.Compare(productVersion.Trim(),"1.6",true,System.Globalization.CultureInfo.InvariantCulture)!=0
                && String.Compare(productVersion.Trim(),"1.2",true,System.Globalization.CultureInfo.InvariantCulture)!=0)
            {
                isValid=false;
            }
        }
        catch( Exception e )
        {
            new Exception( "Invalid license key : " + e.Message , e );
        }
    
    }


    internal static bool IsLocalhost(string host)
    {
        return String.Compare( host , "localhost" , true,System.Globalization.CultureInfo.InvariantCulture )==0 || 
            String.Compare( host , "127.0.0.1" , true ,System.Globalization.CultureInfo.InvariantCulture)==0 ;
    } 

    // Return the host domain for a host
    internal static string GetRegistrableDomain(string host)
    {
        host=host.ToLower() ;
        string [] segments=host.Split(new char[]{'.'});

        // Hosts with fewer than three labels, such as "example.com", are returned as they are.
        if(segments.Length<3)
        {
            return host ;
        }


        // The top domains are tried in order. A host ending in one keeps its last two labels. A
        // host whose second-to-last label is one keeps three, so "shop.example.com.au" becomes
        // "example.com.au".
        string [] topdomains= new string[]{ "com","net","gov","edu","org","biz","name","info","cc","tv"};
        foreach (string topdomain in topdomains)
        {
            if (host.EndsWith("." + topdomain))
            {
                return segments[segments.Length-2] + "." + topdomain;
            }
            else if (segments[segments.Length-2]==topdomain)
            {
                return segments[segments.Length-3] + "." + topdomain + "." + segments[segments.Length-1];
            }
        }
        if (host.StartsWith("www."))
            return host.Remove(0,4);
        else
            return host;		
    }



    /// <summary>
    /// Returns the key exactly as it was passed in.
    /// </summary>
    public override string LicenseKey
    {
        get {
			return license ;			
        }
    }

    public Type LicensedType
    {
        get {
            return licensedType;			
        }
    }

    string country;
    public string Country
    {
        get{ return country;}
    }
    
    string locale;
    public string Locale
    {
        get{ return locale;}
    }

    string organization;
    public string Organization
    {
        get{ return organization;}
    }
    
    string orderID;
    public string OrderID
    {
        get{ return orderID;}
    }

    string productID;
    public string ProductID
    {
        get{ return productID;}
    }

    string productVersion;
    public string ProductVersion
    {
        get{ return productVersion;}
    }
    
    string licenseType;
    public string LicenseType
    {
        get{ return licenseType ;}
    }
    
    string remotehost;
    public string Remotehost
    {
        get{ return remotehost;}
    }
    
    string remoteaddress;
    public string Remoteaddress
    {
        get{ return remoteaddress;}
    }
    
    DateTime expiresdatetime;
    public DateTime Expiresdatetime{get{ return expiresdatetime;}}

    /// <summary>
    /// Fixed when the object is built, so reading it later does not recheck the expiry or the
    /// request.
    /// </summary>
    public bool IsValid
    {
         get{return this.isValid;}
    }
    /// <summary>
    /// The license holds nothing to release.
    /// </summary>
    public override void Dispose() 
    {
    }

}
