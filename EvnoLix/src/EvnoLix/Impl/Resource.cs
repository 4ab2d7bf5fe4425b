/*
 * Builds the text table for the editor's client side. It starts with fixed entries for theme,
 * culture, resource folder and assembly version, then adds strings read from XML language files.
 * The files for a culture are read once into a shared cache entry, keyed by a hash of their paths
 * and write times, and then copied into each caller's collection. A Resource instance wraps one
 * such table and answers lookups by name.
 */
using System;
using System.Text;
using System.Collections ;
using System.Web.UI;
using System.Collections.Specialized ;
using System.Globalization;
using System.Web ;
using System.Web.Caching ;
using System.Xml ;
using System.IO;
namespace EvnoLix.Impl
{
    public class Resource
    {


        /// <summary>
        /// The returned collection ignores case in its keys, and a null culture means the current
        /// UI culture.
        /// </summary>
        public static NameValueCollection LoadResources(HttpContext context, Editor editor , CultureInfo culture)
        {
            if (context==null) throw new ArgumentNullException("context");
            if (culture==null) culture = CultureInfo.CurrentUICulture;

            string resourceps = EditorClientFiles.FilesAbsolutePath;
            NameValueCollection nvc = new NameValueCollection(System.StringComparer.InvariantCultureIgnoreCase);
            
            // An editor supplies its theme. Without one, the theme comes from the "Theme" query
            // value, taken only when it holds none of ResourceContext.invalidAttributeChars and
            // otherwise left out.
            if (editor!=null)
                nvc["_Theme_"]= editor.ThemeType.ToString();
            else if(context!=null)
            {
                // get theme from querystring
                string t=context.Request.QueryString["Theme"];
                if(t!=null)
                {
                    if( t.IndexOfAny(ResourceContext.invalidAttributeChars)==-1)
                    {
                        nvc["_Theme_"]= t ;
                    }
                }
            }
            nvc["_Culture_"]= culture.Name;
            nvc["_EvnoLixResource_"]= resourceps + "/" ;
            nvc["_EvnoLixVersion_"]= typeof(Editor).Assembly.GetName().Version.ToString();

            // Language entries are copied after the fixed ones, so an entry with the same name as
            // a fixed one replaces it.
            LoadLanguageFiles(nvc,context,resourceps,culture);

            return nvc;
        }

        #region LoadLanguageFiles

        /// <summary>
        /// Files are read from most general to most specific, and each overwrites entries of the
        /// same name. For "fr-FR" the order is _default.xml, fr.xml, fr-FR.xml; a neutral culture
        /// such as "fr" skips the parent file.
        /// </summary>
        internal static void  LoadLanguageFiles(NameValueCollection nvc , 
            HttpContext context , string resourceps ,CultureInfo ci)
        {
            string resourcePath = context.Server.MapPath(resourceps + "/Languages");
            ArrayList filelist = new ArrayList();

            filelist.Add(Path.Combine(resourcePath, "_default.xml")) ;

            if (!ci.IsNeutralCulture)
                filelist.Add(Path.Combine(resourcePath, ci.Parent.Name + ".xml"));

            filelist.Add(Path.Combine(resourcePath, ci.Name + ".xml"));
            LoadResources(nvc, context, filelist);
        }

        private static void LoadResources(
            NameValueCollection nvc, HttpContext context, ArrayList filelist)
        {
            // Editing, adding or removing any of the files changes the stamp and so the cache key,
            // which keeps an old table from being reused.
            int p = GetCachedStamp(filelist);

            string ck = "EvnoLix.Impl.ResourceContext.LoadIntoNvc:" + p;
            // The cached table is shared across requests and only read; each call copies its
            // entries, so callers can change their own collection.
            NameValueCollection basenvc = (NameValueCollection)context.Cache[ck];
            if (basenvc == null)
            {
                basenvc = new NameValueCollection();
                foreach (string path in filelist)
                    LoadIntoNvc(basenvc, path);

                // The entry stays while it is used at least once every five minutes, and it is not
                // dropped when memory runs low.
                context.Cache.Insert(ck, basenvc, null,
                    DateTime.MaxValue, TimeSpan.FromMinutes(5), CacheItemPriority.NotRemovable, null);
            }
            // Clone a new nvc
            foreach (string k in basenvc.AllKeys)
                nvc[k] = basenvc[k];
        }

        /// <summary>
        /// Hashes each path together with its last write time in ticks. A missing file counts as
        /// DateTime.MinValue, so creating it later also changes the stamp.
        /// </summary>
        static int GetCachedStamp(ArrayList filelist)
        {
            StringBuilder b = new StringBuilder();
            foreach (string f in filelist)
            {
                b.Append(f);
                b.Append(GetLastWriteTime(f).Ticks);
                b.Append("\n");
            }
            return b.ToString().GetHashCode();
        }

        private static DateTime GetLastWriteTime(string f)
        {
            if (!File.Exists(f)) return DateTime.MinValue;
            return File.GetLastWriteTime(f);
        }
        
        /// <summary>
        /// Missing files are skipped. Only "resource" elements directly under the root element
        /// count, and each sets the entry named by its name attribute to its text. Empty names are
        /// ignored, and a later duplicate wins.
        /// </summary>
        public static void LoadIntoNvc(NameValueCollection nvc , string filepath)
        {
            if (!EditorClientFiles.FileExists(filepath)) return;
            
            System.Xml.XmlDocument doc=new XmlDocument();
            // With no resolver, external DTDs and entities named in the file are not fetched.
            doc.XmlResolver = null;
            using (Stream stream = EditorClientFiles.OpenFileStream(filepath))
            {
                doc.Load(stream);
            }
            foreach(XmlElement ele in doc.DocumentElement.SelectNodes("resource"))
            {
                string name= ele.GetAttribute("name");
                if (name=="") continue;
                nvc[name]=ele.InnerText;
            }
        }
        #endregion

        
        private NameValueCollection nvc;
        

        /// <summary>
        /// Passes no editor, so the theme comes from the query string.
        /// </summary>
        public Resource(HttpContext context, CultureInfo culture)
        {
            nvc=LoadResources(context,null,culture);
        }
        
        /// <summary>
        /// An unknown name returns the name itself, so missing text shows its key rather than null.
        /// </summary>
        public string GetString(string name)
        {
            string str=nvc[name];
            if (str!=null) return str;
            return name;
        }
    }

}
