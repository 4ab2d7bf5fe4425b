/*
 * Drives the uploader controls over HTTP the way a browser would. PageSession holds one client,
 * with its cookies and the page's latest HTML. Upload and UploadOK post a file and read back the
 * GUID the server assigns. PostBack replays the page's hidden ASP.NET fields plus chosen values,
 * so the control receives those GUIDs, and Result reads the page's result div. Each test therefore
 * loads the page first, then uploads, then posts back. Md5 and the seeded Bytes let tests compare
 * what arrived with what was sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace EvnoLix.Tests
{
    /// <summary>
    /// The uploader controls and UploadModule over HTTP, against the pages in tests/site/uploader/.
    /// Files are posted the way uploader.js posts them: a multipart form to the page with the
    /// upload query values, answered by a script calling CurrentUpload.UploadOK/UploadError; the
    /// GUIDs then go back with the page's postback in the control's hidden field.
    /// </summary>
    public class UploaderTests
    {
        /// <summary>
        /// A desktop browser's User-Agent, sent with every PageSession request.
        /// </summary>
        const string Agent = "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36";

        /// <summary>One browser on one page: its cookies, the page's last HTML and its hidden fields.</summary>
        class PageSession
        {
            readonly HttpClient client = Site.Client();
            readonly string path;
            public string Html;

            /// <summary>
            /// Loads the page with GET; timeoutSeconds bounds each request this session makes.
            /// </summary>
            public PageSession(string path, int timeoutSeconds = 180)
            {
                this.path = path;
                client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
                client.DefaultRequestHeaders.UserAgent.ParseAdd(Agent);
                Html = Read(client.GetAsync(path).Result);
            }

            static string Read(HttpResponseMessage response)
            {
                string body = response.Content.ReadAsStringAsync().Result;
                // Any status other than 200 fails the test, with the response body as the message.
                Assert.True(response.StatusCode == HttpStatusCode.OK, body);
                return body;
            }

            public string Attr(string name)
            {
                // Reads the first attribute with this name (preceded by a space) from the HTML and
                // decodes it; gives an empty string when none is found.
                return WebUtility.HtmlDecode(Regex.Match(Html, " " + name + "=\"([^\"]*)\"").Groups[1].Value);
            }

            /// <summary>Posts a file as uploader.js does; returns the frame's answer.</summary>
            public string Upload(string control, string name, byte[] data, string uploadId = "up1")
            {
                var form = new MultipartFormDataContent();
                // The file name is sent both as its own form field and as the file part's name.
                form.Add(new StringContent(name), "_AjaxUploaderFileName_");
                form.Add(new ByteArrayContent(data), "_AjaxUploaderFile_", name);
                // ContextValue is copied from the loaded page, so Upload needs a page that the
                // control has rendered into.
                string query = "?UseUploadModule=Dynamic&_Namespace=EvnoLix&_UploadID=" + uploadId
                    + "&_UploadControlID=" + control + "&ContextValue=" + Uri.EscapeDataString(Attr("ContextValue"));
                return Read(client.PostAsync(path + query, form).Result);
            }

            public string UploadOK(string control, string name, byte[] data, string uploadId = "up1")
            {
                string answer = Upload(control, name, data, uploadId);
                // A successful answer calls UploadOK with this upload id and a 36-character GUID,
                // and that GUID is returned. Any other answer fails the test and is shown.
                Match m = Regex.Match(answer, "CurrentUpload\\.UploadOK\\('" + uploadId + "','([0-9a-f-]{36})'");
                Assert.True(m.Success, answer);
                return m.Groups[1].Value;
            }

            public string PostBack(params string[] fields)
            {
                var values = new List<KeyValuePair<string, string>>();
                // Collects the page's hidden fields whose names are two underscores followed by
                // capitals, such as __VIEWSTATE and __EVENTVALIDATION, HTML-decoded.
                foreach (Match m in Regex.Matches(Html, "<input type=\"hidden\" name=\"(__[A-Z]+)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
                    values.Add(new KeyValuePair<string, string>(m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[2].Value)));
                // fields holds name, value pairs, and each pair replaces any hidden field of that
                // name, so __EVENTTARGET can be set. An odd count throws on the missing value.
                for (int i = 0; i < fields.Length; i += 2)
                {
                    values.RemoveAll(v => v.Key == fields[i]);
                    values.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
                }
                // The new page becomes Html, so later Attr, Result and PostBack calls see the
                // postback's output.
                Html = Read(client.PostAsync(path, new FormUrlEncodedContent(values)).Result);
                return Html;
            }

            public string Result()
            {
                // Text of the result div, taken non-greedily up to the first closing div; empty
                // when the page has none.
                return Regex.Match(Html, "<div id=\"result\">(.*?)</div>", RegexOptions.Singleline).Groups[1].Value;
            }
        }

        static string Md5(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "");
        }

        static byte[] Bytes(int size)
        {
            var data = new byte[size];
            // Seeded with the size, so a given size always yields the same bytes.
            new Random(size).NextBytes(data);
            return data;
        }

        const string UploaderPage = "tests/uploader/uploader.aspx";

        [Fact]
        public void PostedFileReachesFileUploadedWithNameSizeAndBytes()
        {
            var page = new PageSession(UploaderPage);
            byte[] data = Encoding.UTF8.GetBytes("hello uploader");
            string guid = page.UploadOK("Uploader1", "hello.txt", data);

            // Names the control as the event target and puts the GUID in the control's hidden
            // field, as the page's own postback does.
            page.PostBack("__EVENTTARGET", "Uploader1", "Uploader1", guid);
            // 14 is the byte length of "hello uploader".
            Assert.Equal("[uploaded:hello.txt|14|" + Md5(data) + "|" + guid + "][completed:1]", page.Result());

            // The same GUID posted again is not raised a second time.
            page.PostBack("__EVENTTARGET", "Uploader1", "Uploader1", guid);
            Assert.Equal("", page.Result());
        }

        [Fact]
        public void FileBreakingARuleIsRefusedWithItsError()
        {
            var page = new PageSession(UploaderPage);
            // 1025 * 1024 = 1,049,600 bytes, which is echoed in the TOOLARGE error.
            Assert.Contains("UploadError('up1','Error:TOOLARGE:" + 1025 * 1024 + "'", page.Upload("Uploader1", "big.txt", Bytes(1025 * 1024)));
            Assert.Contains("UploadError('up1','Error:INVALIDEXT'", page.Upload("Uploader1", "tool.exe", Bytes(10)));
            Assert.Contains("UploadError('up1','Refused by FileValidating'", page.Upload("Uploader1", "reject.txt", Bytes(10)));

            // Without an extension list, a type the server runs is still refused.
            var attachments = new PageSession("tests/uploader/attachments.aspx");
            Assert.Contains("UploadError('up1','Uploading *.ashx is denied'", attachments.Upload("Attachments1", "handler.ashx", Bytes(10)));
        }

        [Fact]
        public void LargeUploadArrivesCompleteAndProgressAnswersJson()
        {
            var page = new PageSession(UploaderPage);
            byte[] data = Bytes(300000);
            // A fresh upload id, so the status lookup below can only find this upload.
            string uploadId = Guid.NewGuid().ToString("N");
            string guid = page.UploadOK("Uploader1", "large.bin", data, uploadId);

            using (HttpClient client = Site.Client())
            {
                // CheckUploadStatus asks for the progress of the upload with the given _UploadID.
                string query = "?UseUploadModule=Dynamic&_Namespace=EvnoLix&CheckUploadStatus=True&_UploadID=";
                string status = client.PostAsync(UploaderPage + query + uploadId, new StringContent("")).Result.Content.ReadAsStringAsync().Result;
                Assert.StartsWith("JSON:{ContentLength:", status);
                // Finish:true shows the upload had finished by the time UploadOK returned.
                Assert.Contains("Finish:true", status);
                // An id the module doesn't know is answered with JSON:null.
                Assert.Equal("JSON:null", client.PostAsync(UploaderPage + query + "unknown", new StringContent("")).Result.Content.ReadAsStringAsync().Result);
            }

            page.PostBack("__EVENTTARGET", "Uploader1", "Uploader1", guid);
            // Only the start is compared, because the GUID ends the entry.
            Assert.Contains("[uploaded:large.bin|300000|" + Md5(data) + "|", page.Result());
        }

        [Fact]
        public void ResourcePathServesTheScriptAndImages()
        {
            var page = new PageSession(UploaderPage);
            string handler = page.Attr("ResourceHandler");
            // The page exposes the resource handler's path as an attribute.
            Assert.Equal("/EvnoLix_Uploader_Resource.axd", handler);
            // An advanced option set by the page before OnInit stays when appSettings has no key for it.
            Assert.Equal("true", page.Attr("AdvancedOptionNoFlash"));
            Assert.Contains("<script src=\"" + handler + "?type=script&_ver=", page.Html);

            using (HttpClient client = Site.Client())
            {
                // The leading slash is trimmed so the request path is resolved against the
                // client's base address.
                HttpResponseMessage script = client.GetAsync(handler.TrimStart('/') + "?type=script").Result;
                Assert.Equal("text/javascript", script.Content.Headers.ContentType.MediaType);
                Assert.Contains("window.EvnoLix_AjaxUploader_Initialize", script.Content.ReadAsStringAsync().Result);

                HttpResponseMessage image = client.GetAsync(handler.TrimStart('/') + "?type=file&file=Circle.PNG").Result;
                Assert.Equal("image/png", image.Content.Headers.ContentType.MediaType);
                // An unknown file gives 404.
                Assert.Equal(HttpStatusCode.NotFound, client.GetAsync(handler.TrimStart('/') + "?type=file&file=none.gif").Result.StatusCode);
            }
        }

        [Fact]
        public void AttachmentsKeepTheirItemsAcrossPostbacksAndRemoveOne()
        {
            var page = new PageSession("tests/uploader/attachments.aspx");
            string first = page.UploadOK("Attachments1", "first.txt", Bytes(100));
            string second = page.UploadOK("Attachments1", "second.txt", Bytes(200));

            // Several GUIDs go in one hidden value, joined by slashes.
            page.PostBack("__EVENTTARGET", "Attachments1", "Attachments1", first + "/" + second);
            // A plain postback through Refresh checks that the items survive without a new upload.
            page.PostBack("Refresh", "Refresh");
            Assert.Contains("first.txt", page.Html);
            Assert.Contains("second.txt", page.Html);

            // Takes the event target of the first REMOVE link; &#39; is the HTML-encoded
            // apostrophe around the __doPostBack arguments.
            Match remove = Regex.Match(page.Html, "__doPostBack\\(&#39;([^&]+)&#39;,&#39;REMOVE&#39;\\)");
            // Posts as that link would: its target, with REMOVE as the event argument.
            page.PostBack("__EVENTTARGET", remove.Groups[1].Value, "__EVENTARGUMENT", "REMOVE");
            page.PostBack("Refresh", "Refresh");
            Assert.DoesNotContain("first.txt", page.Html);
            Assert.Contains("second.txt", page.Html);
        }

        [Fact]
        public void PersistedFileKeepsItsFileUntilReplaced()
        {
            var page = new PageSession("tests/uploader/persisted.aspx");
            page.PostBack("__EVENTTARGET", "Persisted1", "Persisted1", page.UploadOK("Persisted1", "one.txt", Bytes(10)));
            // The first postback with a GUID raises the change for one.txt.
            Assert.Equal("[changed:one.txt]", page.Result());

            page.PostBack("Refresh", "Refresh");
            // A later postback raises no change but still shows the kept file.
            Assert.Equal("", page.Result());
            Assert.Contains("one.txt", page.Html);

            string two = page.UploadOK("Persisted1", "two.txt", Bytes(20));
            page.PostBack("__EVENTTARGET", "Persisted1", "Persisted1", two);
            page.PostBack("Refresh", "Refresh");
            Assert.Contains("two.txt", page.Html);
            Assert.DoesNotContain("one.txt", page.Html);

            // The cleanup of temp files older than six hours, run by the first page of a restarted
            // site (a new ContextValue key), leaves the persisted file.
            string file = Path.Combine(Site.Dir(), "UploaderTemp", "persisted." + two + ".two.txt.resx");
            // Backdated to seven hours so that the file qualifies for the cleanup.
            File.SetLastWriteTime(file, DateTime.Now.AddHours(-7));
            string key = page.Attr("ContextValue");
            // Touching web.config makes ASP.NET restart the application, and the restarted site
            // gives pages a new ContextValue.
            File.SetLastWriteTime(Path.Combine(Site.Dir(), "web.config"), DateTime.Now);
            string restarted = key;
            // The host drops a request that comes while the old application unloads: ask again.
            for (int i = 0; i < 100 && restarted == key; i++, Thread.Sleep(300))
                try { restarted = new PageSession("tests/uploader/persisted.aspx", 30).Attr("ContextValue"); }
                catch (AggregateException) { }
            Assert.NotEqual(key, restarted);
            Assert.True(File.Exists(file));
        }

        [Fact]
        public void ServerPushedFileIsUploadedAndGivenBackByGuid()
        {
            var page = new PageSession(UploaderPage);
            // Posting push with this 14-byte text yields an upload named pushed.txt.
            page.PostBack("push", "pushed content");
            // Captures the uppercase MD5 and the lowercase GUID from the single result entry.
            Match uploaded = Regex.Match(page.Result(), "^\\[uploaded:pushed\\.txt\\|14\\|([0-9A-F]{32})\\|([0-9a-f-]{36})\\]$");
            Assert.True(uploaded.Success, page.Result());
            Assert.Equal(Md5(Encoding.UTF8.GetBytes("pushed content")), uploaded.Groups[1].Value);

            // fetch with that GUID gets back the same name, size and hash.
            page.PostBack("fetch", uploaded.Groups[2].Value);
            Assert.Equal("[fetched:pushed.txt|14|" + uploaded.Groups[1].Value + "]", page.Result());
        }
    }
}
