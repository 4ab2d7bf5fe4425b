/*
 * Drives the editor's dialog pages over HTTP the way a browser would. The nested Dialog class
 * loads a page and keeps its latest HTML, then builds each postback from that page's hidden inputs
 * plus the fields that a button click, a script action or a file upload would add. Tests check the
 * outcome in two places: in the returned page (list rows, their attributes and the hiddenAlert
 * value) and by fetching the stored files from the site directly. Each test works in a newly
 * created randomly named folder, and some repeat their steps under the tests/dialogs settings,
 * where the security rules differ.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Xunit;

namespace EvnoLix.Tests
{
    /// <summary>The editor dialogs over HTTP, posted back the way their own page script posts.</summary>
    public class DialogTests
    {
        const string Dialogs = "EvnoLixClient/Dialogs/";
        // The same dialog pages with the settings of tests/site/dialogs (its web.config points EvnoLixFilesPath there).
        const string Settings = "tests/dialogs/";

        /// <summary>One dialog page in a browser: its last HTML and the postbacks its script makes.</summary>
        class Dialog
        {
            readonly HttpClient client = Site.Client();
            readonly string url;
            public string Html;

            public Dialog(string url)
            {
                this.url = url;
                // The first GET fills Html, so the first Post has hidden fields to copy.
                Html = Send(new HttpRequestMessage(HttpMethod.Get, url));
            }

            string Send(HttpRequestMessage request)
            {
                HttpResponseMessage response = client.SendAsync(request).Result;
                string body = response.Content.ReadAsStringAsync().Result;
                // The response body goes into the failure message, so a server error page shows up
                // in the test output.
                Assert.True(response.StatusCode == HttpStatusCode.OK, response.StatusCode + ": " + body);
                return body;
            }

            // Start tags, their attribute values quoted (a value may hold '>').
            const string Attrs = "(?:\\s+[\\w:$-]+=\"[^\"]*\")*\\s*/?>";

            static string Attr(string tag, string name)
            {
                // The leading \s keeps, for example, "type" from matching inside "subtype". The
                // value comes back HTML-decoded, so &amp; is returned as &.
                Match m = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
                return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
            }

            /// <summary>Posts the page's hidden fields (hiddenAction cleared, as its onload does) with these fields.</summary>
            public string Post(Dictionary<string, string> fields, string fileField = null, string fileName = null, byte[] file = null)
            {
                var form = new Dictionary<string, string>();
                // Hidden inputs are collected in page order, so a later input with the same name
                // overwrites an earlier one.
                foreach (Match m in Regex.Matches(Html, "<input" + Attrs))
                    if (Attr(m.Value, "type") == "hidden" && Attr(m.Value, "name") != null)
                        form[Attr(m.Value, "name")] = Attr(m.Value, "value") ?? "";
                // These are reset first and the caller's fields are applied after, so a caller can
                // still set hiddenAction itself, as Action does.
                form["hiddenAction"] = "";
                form["hiddenAlert"] = "";
                foreach (var f in fields)
                    form[f.Key] = f.Value;
                var request = new HttpRequestMessage(HttpMethod.Post, url);
                if (file == null)
                    request.Content = new FormUrlEncodedContent(form);
                else
                {
                    var multipart = new MultipartFormDataContent();
                    foreach (var f in form)
                    {
                        var part = new ByteArrayContent(Encoding.UTF8.GetBytes(f.Value));
                        multipart.Add(part, "\"" + f.Key + "\"");
                    }
                    multipart.Add(new ByteArrayContent(file), "\"" + fileField + "\"", "\"" + fileName + "\"");
                    request.Content = multipart;
                }
                // Html is replaced with the reply, so the next postback carries the state the
                // server just returned; posts therefore have to be made in sequence on the same
                // Dialog.
                return Html = Send(request);
            }

            public string Alert
            {
                get
                {
                    // Returns null when the page has no hiddenAlert input, and "" when the input
                    // exists without a value.
                    foreach (Match m in Regex.Matches(Html, "<input" + Attrs))
                        if (Attr(m.Value, "id") == "hiddenAlert")
                            return Attr(m.Value, "value") ?? "";
                    return null;
                }
            }

            /// <summary>The list row showing this name (the tr start tag up to its end), or null.</summary>
            public string Row(string text)
            {
                // Singleline lets .*? run across lines, up to the first </tr> after the row's
                // start tag. The row is chosen by its text attribute, compared exactly.
                foreach (Match m in Regex.Matches(Html, "<tr id=\"row\\d+\"" + Attrs + ".*?</tr>", RegexOptions.Singleline))
                    if (Attr(Regex.Match(m.Value, "^<tr" + Attrs).Value, "text") == text)
                        return m.Value;
                return null;
            }

            public string RowAttr(string text, string attr)
            {
                // The row must exist: when Row returns null, Regex.Match throws
                // ArgumentNullException.
                return Attr(Regex.Match(Row(text), "^<tr" + Attrs).Value, attr);
            }

            /// <summary>Fields that tick the rows of these names.</summary>
            public Dictionary<string, string> Tick(Dictionary<string, string> fields, params string[] texts)
            {
                foreach (string text in texts)
                    fields[Attr(Regex.Match(Row(text), "<input(?=[^>]*type=\"checkbox\")" + Attrs).Value, "name")] = "on";
                return fields;
            }

            public string Action(string action, string data)
            {
                return Post(new Dictionary<string, string> { { "hiddenAction", action }, { "hiddenActionData", data } });
            }

            public string Click(string button, string data, params string[] ticked)
            {
                // An image button sends its click point as name.x and name.y; the server only
                // needs those fields to be present, so 5,5 is arbitrary.
                return Post(Tick(new Dictionary<string, string> { { button + ".x", "5" }, { button + ".y", "5" }, { "hiddenActionData", data } }, ticked));
            }

            public string Upload(string uploader, string name, byte[] data)
            {
                // The file goes in the part named uploader + "$File", and the uploader field
                // itself carries "Upload".
                return Post(new Dictionary<string, string> { { uploader, "Upload" } }, uploader + "$File", name, data);
            }

            /// <summary>Creates a new folder in the current one and opens it; returns its path.</summary>
            public string NewFolder()
            {
                // A random 8-hex-digit name keeps folders from separate runs and tests apart.
                string name = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
                Click("CreateDir", name);
                Assert.NotNull(Row(name));
                string path = RowAttr(name, "path");
                // Opening the folder makes the following uploads and CreateDir clicks land inside
                // it.
                Action("changedir", path);
                return path;
            }
        }

        static HttpStatusCode Status(string path)
        {
            using (var client = Site.Client())
                return client.GetAsync(path.TrimStart('/')).Result.StatusCode;
        }

        static string Read(string path)
        {
            using (var client = Site.Client())
                return client.GetStringAsync(path.TrimStart('/')).Result;
        }

        [Fact]
        public void FileBrowser_ListsCreatesUploadsCopiesMovesRenamesAndDeletes()
        {
            var page = new Dialog(Dialogs + "FileBrowser.aspx");
            string dir = page.NewFolder();
            Assert.StartsWith("/Uploads/Files/", dir);

            page.Upload("InputFile", "a.txt", Encoding.UTF8.GetBytes("hello"));
            Assert.Equal(dir + "a.txt", page.RowAttr("a.txt", "path"));
            // The row's htmlcode attribute carries the file's text, here the five bytes just
            // uploaded.
            Assert.Equal("hello", page.RowAttr("a.txt", "htmlcode"));
            Assert.Equal("hello", Read(dir + "a.txt"));

            page.Click("CreateDir", "sub");
            // The copy target is given relative to the current folder ("sub"), whereas Move below
            // takes a full path.
            page.Click("Copy", "sub", "a.txt");
            Assert.Equal("hello", Read(dir + "sub/a.txt"));

            page.Action("rename", "false:" + dir + "a.txt:b.txt");
            Assert.Null(page.Row("a.txt"));
            Assert.Equal(HttpStatusCode.NotFound, Status(dir + "a.txt"));

            page.Click("Move", dir + "sub/", "b.txt");
            Assert.Null(page.Row("b.txt"));
            Assert.Equal("hello", Read(dir + "sub/b.txt"));

            page.Action("changedir", dir + "sub/");
            page.Click("Delete", "", "a.txt");
            Assert.Null(page.Row("a.txt"));
            Assert.NotNull(page.Row("b.txt"));
            Assert.Equal(HttpStatusCode.NotFound, Status(dir + "sub/a.txt"));
        }

        [Fact]
        public void FileBrowser_RefusesWhatTheSettingsForbidAndPathsOutsideItsFolder()
        {
            var page = new Dialog(Dialogs + "FileBrowser.aspx");
            string dir = page.NewFolder();
            page.Upload("InputFile", "a.txt", Encoding.UTF8.GetBytes("x"));
            page.Click("CreateDir", "sub");

            // Security.config: AllowDeleteFolder is false.
            page.Click("Delete", "", "sub", "a.txt");
            Assert.NotEmpty(page.Alert);
            Assert.NotNull(page.Row("sub"));
            Assert.Equal("x", Read(dir + "a.txt"));

            // Uploads outside the filters and moves outside the folder are refused too.
            page.Upload("InputFile", "run.exe", new byte[] { 1 });
            Assert.NotEmpty(page.Alert);
            Assert.Null(page.Row("run.exe"));
            page.Click("Move", "/../../", "a.txt");
            Assert.NotEmpty(page.Alert);
            Assert.Equal("x", Read(dir + "a.txt"));
            Assert.Equal(HttpStatusCode.NotFound, Status("a.txt"));

            // tests/dialogs/Security.config: AllowRename is false, AllowMove true.
            page = new Dialog(Settings + "FileBrowser.aspx");
            dir = page.NewFolder();
            page.Upload("InputFile", "a.txt", Encoding.UTF8.GetBytes("x"));
            page.Action("rename", "false:" + dir + "a.txt:b.txt");
            Assert.NotEmpty(page.Alert);
            Assert.Equal("x", Read(dir + "a.txt"));
            Assert.Equal(HttpStatusCode.NotFound, Status(dir + "b.txt"));
        }

        [Fact]
        public void TemplateBrowser_PreviewsRtfAsHtmlAndUploadsIntoNewFolder()
        {
            var page = new Dialog(Dialogs + "TemplateBrowser.aspx");
            Assert.Contains("Dear [Name]", page.RowAttr("Letter.htm", "htmlcode"));
            string rtf = page.RowAttr("Notes.rtf", "htmlcode");
            Assert.Contains("Meeting notes", rtf);
            // The RTF template is previewed as converted HTML: tags are present and the \rtf1
            // control word is gone.
            Assert.Contains("<", rtf);
            Assert.DoesNotContain("\\rtf1", rtf);

            string dir = page.NewFolder();
            Assert.StartsWith("/Uploads/Templates/", dir);
            page.Upload("InputFile", "x.htm", Encoding.UTF8.GetBytes("<p>mine</p>"));
            Assert.Equal("<p>mine</p>", page.RowAttr("x.htm", "htmlcode"));
            Assert.Equal("<p>mine</p>", Read(dir + "x.htm"));

            // Security.config: AllowDeleteFolder is false, AllowDelete true.
            page.Click("CreateDir", "sub");
            page.Click("Delete", "", "sub");
            Assert.NotEmpty(page.Alert);
            Assert.NotNull(page.Row("sub"));
            page.Click("Delete", "", "x.htm");
            // Deleting a file, as opposed to a folder, is allowed here, so no alert is set.
            Assert.Empty(page.Alert);
            Assert.Null(page.Row("x.htm"));
            Assert.Equal(HttpStatusCode.NotFound, Status(dir + "x.htm"));

            // tests/dialogs/Security.config: AllowRename is false, AllowMove true.
            page = new Dialog(Settings + "TemplateBrowser.aspx");
            dir = page.NewFolder();
            page.Upload("InputFile", "x.htm", Encoding.UTF8.GetBytes("<p>mine</p>"));
            page.Action("rename", "false:" + dir + "x.htm:y.htm");
            Assert.NotEmpty(page.Alert);
            Assert.Equal("<p>mine</p>", Read(dir + "x.htm"));
            Assert.Equal(HttpStatusCode.NotFound, Status(dir + "y.htm"));
        }

        [Fact]
        public void DialogPage_RunsItsInitHandlers()
        {
            Assert.Contains("<p id=\"result\">[init]</p>", Read(Settings + "init.aspx?setting=en-US"));
        }

        [Fact]
        public void Gallery_StoresLargeImagesResizedAndShowsThumbnails()
        {
            string name = "g" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".png";
            byte[] png;
            // Worked example: 1600 x 1000 over limits of 800 x 600 gives a scale of 0.5 from the
            // width, and 1000 x 0.5 = 500 fits within 600, so 800 x 500 is expected.
            using (var bitmap = new Bitmap(1600, 1000))
            using (var stream = new MemoryStream())
            {
                using (var g = Graphics.FromImage(bitmap))
                    g.Clear(Color.SteelBlue);
                bitmap.Save(stream, ImageFormat.Png);
                png = stream.ToArray();
            }
            var page = new Dialog(Dialogs + "InsertGallery.aspx");
            page.Upload("myuploadFile", name, png);

            using (var client = Site.Client())
            using (var stored = new Bitmap(new MemoryStream(client.GetByteArrayAsync("Uploads/Images/" + name).Result)))
                Assert.Equal(new Size(800, 500), stored.Size);   // limits 800 x 600, ratio kept

            // A fresh GET of the page must list the uploaded image with its url attribute.
            page = new Dialog(Dialogs + "InsertGallery.aspx");
            Assert.Contains("url=\"/Uploads/Images/" + name + "\"", page.Html);
        }
    }
}
