/*
 * Diverts everything written through an HtmlTextWriter, and optionally through the response
 * filter, into one StringBuilder. It then writes that text out with [[name]] tokens replaced.
 * Construction swaps in the capture writer and filter, and each Flush emits and clears the buffer.
 * Dispose emits the rest and puts the original writer and filter back. Tokens resolve first from
 * the loaded resource collection, then from the query string.
 */
using System;
using System.Web;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Specialized;
namespace EvnoLix.Impl
{
    public class ResourceContext:IDisposable
    {
        HttpContext httpContext;
        NameValueCollection resources;
        HttpResponse response;
        System.Web.UI.HtmlTextWriter htmlwriter;
        TextWriter oldwriter;
        TextWriter newwriter;
        Stream oldfilter;
        ResponseFilterStream newfilter;

        public ResourceContext(System.Web.UI.HtmlTextWriter htmlwriter , HttpContext httpContext , bool allowfilter):
            this(htmlwriter,httpContext,Resource.LoadResources(httpContext,null,null),allowfilter)
        {
        }

        public ResourceContext(System.Web.UI.HtmlTextWriter htmlwriter , HttpContext httpContext , 
            System.Globalization.CultureInfo ci , bool allowfilter):
            this(htmlwriter,httpContext,Resource.LoadResources(httpContext,null,ci),allowfilter)
        {
        }

        /// <summary>
        /// A query-string value containing a quote, backslash or angle bracket is never
        /// substituted, so its token stays in the output.
        /// </summary>
        internal static char[] invalidAttributeChars = "\'\"\\<>".ToCharArray();
        StringBuilder textbuffer=new StringBuilder();
        public ResourceContext(System.Web.UI.HtmlTextWriter htmlwriter , HttpContext httpContext , 
            System.Collections.Specialized.NameValueCollection nvc , bool allowfilter )
        {
            this.resources=nvc ;
            this.httpContext=httpContext;
            this.response=httpContext.Response;
            this.htmlwriter=htmlwriter;
            
            // The displaced writer is kept for restoring and is also the target every flush writes
            // to.
            oldwriter = htmlwriter.InnerWriter;
            newwriter = new ContentCaptureWriter(this);
            htmlwriter.InnerWriter= newwriter;
            

            if (allowfilter)
            {
                // Without allowfilter, oldfilter stays null, which tells Release not to touch
                // response.Filter.
                oldfilter = response.Filter;
                newfilter = new ResponseFilterStream(this);
                response.Filter = newfilter;
            }

        }

        public void Dispose()
        {
            // Makes repeated Dispose calls harmless, because Release throws on a second call.
            if (released)return;
            Release();
        }

        bool released;
        private void Release()
        {
            if (released) throw new Exception("Release should not be called twice");
            released = true;
            // Emitting before the writer is restored sends the remaining text to the original
            // writer rather than back into the capture buffer.
            PresentBuffer();
            if (oldfilter!=null)
                response.Filter=oldfilter;
            htmlwriter.InnerWriter=oldwriter;
        }

        void PresentBuffer()
        {
            // Text captured by either path is written to oldwriter, never to oldfilter.
            oldwriter.Write(ReplaseWithResource(textbuffer.ToString()));
            // Clearing keeps the next flush from repeating text that was already written.
            textbuffer.Length=0;
        }


        class ContentCaptureWriter:StringWriter
        {
            ResourceContext context;
            /// <summary>
            /// The StringWriter writes straight into the shared buffer, so its text and the
            /// filter's decoded bytes are stored in the order they arrive.
            /// </summary>
            public ContentCaptureWriter(ResourceContext context):base(context.textbuffer)
            {
                this.context=context;
            }

            /// <summary>
            /// Replaces the base flush, so flushing this writer emits and clears the shared buffer.
            /// </summary>
            public override void  Flush()
            {
                context.PresentBuffer();
            }
        }
        class ResponseFilterStream:Stream
        {
            ResourceContext context;
            public ResponseFilterStream(ResourceContext context)
            {
                this.context=context;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                // Bytes are decoded with the response's content encoding before they are appended.
                context.textbuffer.Append(
                    context.response.ContentEncoding.GetString(buffer,offset,count));
            }

            public override void Flush()
            {
                context.PresentBuffer();
            }


            /// <summary>
            /// The stream is write-only and cannot seek. Every read, seek, length or position
            /// member throws.
            /// </summary>
            public override bool CanRead
            {
                get { return false;}
            }

            public override bool CanWrite
            {
                get { return true;}
            }

            public override bool CanSeek
            {
                get { return false;}
            }

            public override long Length
            {
                get { throw new NotSupportedException();}
            }

            public override long Position
            {
                get
                {
                    throw new NotSupportedException();
                }
                set
                {
                    throw new NotSupportedException();
                }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }

            public override long Seek(long offset, System.IO.SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }

        }

        public string ReplaseWithResource(string text)
        {
            // Matches names inside double brackets, so "[[Title]]" gives group 1 "Title". Text
            // without tokens comes back unchanged.
            Regex re=new Regex("\\[\\[([\\w-_ ]+)\\]\\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            text = re.Replace( text , new MatchEvaluator(this.ReplaceEvaluator));
            return text;
        }

        /// <summary>
        /// A resource entry under the full name wins. Otherwise a leading "QS_" is dropped and the
        /// query string is tried, so "[[QS_id]]" with "?id=42" gives "42". An unresolved token
        /// comes back under the shortened name, as "[[id]]".
        /// </summary>
        string ReplaceEvaluator( Match m )
        {
            string name=m.Groups[1].Value;
            string val=resources[name];
            if (val!=null)
            {
                return val;
            }
            if(name.StartsWith("QS_")) name=name.Remove(0,3);

            val = httpContext.Request.QueryString[name];

            if (val!=null) // prevent Cross-site scripting
            {
                if(val.IndexOfAny(invalidAttributeChars)==-1)
                    return val;
            }
            return "[["+name+"]]";
        }
    }
}
