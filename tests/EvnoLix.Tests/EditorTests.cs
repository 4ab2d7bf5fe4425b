using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using Xunit;

namespace EvnoLix.Tests
{
    public class EditorTests
    {
        // E1: the demo page creates the licence-gated editor; with no licence file the page
        // answers with the refusal.
        [Fact]
        public void DemoPageReportsMissingLicence()
        {
            using (var client = Site.Client())
            {
                var response = client.GetAsync("default.aspx").Result;
                string body = response.Content.ReadAsStringAsync().Result;
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
                Assert.Contains("Unable to find license file.", body);
                Assert.Contains("EvnoLixLicenseProvider", body);
            }
        }

        // E2: a page deriving from EditorUtilityPage shows the language file's string, leaves an
        // unknown key as it is, and answers 404 to a query value holding '<'.
        [Fact]
        public void DialogPageShowsLanguageStringsAndRejectsBadQuery()
        {
            using (var client = Site.Client())
            {
                var response = client.GetAsync("tests/editor/utility.aspx?setting=en-US").Result;
                string body = response.Content.ReadAsStringAsync().Result;
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Contains("<p id=\"upload\">Upload</p>", body);
                Assert.Contains("<p id=\"missing\">[[NoSuchKey]]</p>", body);

                response = client.GetAsync("tests/editor/utility.aspx?setting=%3Cscript%3E").Result;
                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
                Assert.DoesNotContain("Upload", response.Content.ReadAsStringAsync().Result);
            }
        }

        // E2: gzip only when the browser says it takes it.
        [Fact]
        public void DialogPageIsGzippedOnlyWhenAccepted()
        {
            using (var client = Site.Client())
            {
                var request = new HttpRequestMessage(HttpMethod.Get, "tests/editor/utility.aspx");
                request.Headers.Add("Accept-Encoding", "gzip");
                var response = client.SendAsync(request).Result;
                Assert.Contains("gzip", response.Content.Headers.ContentEncoding);
                using (var gz = new GZipStream(response.Content.ReadAsStreamAsync().Result, CompressionMode.Decompress))
                    Assert.Contains("<p id=\"upload\">Upload</p>", new StreamReader(gz).ReadToEnd());

                response = client.GetAsync("tests/editor/utility.aspx").Result;
                Assert.Empty(response.Content.Headers.ContentEncoding);
                Assert.Contains("<p id=\"upload\">Upload</p>", response.Content.ReadAsStringAsync().Result);
            }
        }

        // E1: the posted HTML goes through HtmlFilter as the editor sets it up: script, event
        // handlers and script URLs go, the document wrapper goes, URLs stay as they were.
        [Fact]
        public void PostedHtmlLosesScriptButKeepsUrls()
        {
            string posted = "<html><body><p onclick=\"steal()\">Hi <a href=\"page.aspx?a=1\">link</a>"
                + "<img src=\"images/a.gif\"></p><script>alert(1)</script>"
                + "<a href=\"java\tscript:alert(2)\">j</a><div style=\"width:expression(alert(3))\">d</div></body></html>";
            string html = Editor.FilterPostedHtml(posted);
            Assert.DoesNotContain("script", html);
            Assert.DoesNotContain("onclick", html);
            Assert.DoesNotContain("expression", html);
            Assert.DoesNotContain("<body", html);
            Assert.Contains("href=\"page.aspx?a=1\"", html);
            Assert.Contains("src=\"images/a.gif\"", html);
            Assert.Contains(">link</a>", html);
            // A one-letter attribute name.
            Assert.Equal("<p o=\"1\">x</p>", Editor.FilterPostedHtml("<p o=\"1\">x</p>"));
        }

        // Word HTML loses its Office tags and classes; a style without a value stays.
        [Fact]
        public void WordHtmlLosesOfficeTagsAndClasses()
        {
            Assert.Equal("<p>Text</p>", WordCleaner.CleanWord("<p class=MsoNormal>Text<o:p></o:p></p>"));
            Assert.Equal("<p style>Text</p>", WordCleaner.CleanWord("<p style>Text</p>"));
        }

        // Bracket markup to HTML: a heading level that is not a number, an image tag never
        // closed and brackets around plain text.
        [Fact]
        public void BBCodeBecomesHtml()
        {
            Assert.Equal("<h2>Title</h2>", HtmlBBCodeConverter.BBCode2HTML("[h=2]Title[/h]"));
            Assert.Equal("Title", HtmlBBCodeConverter.BBCode2HTML("[h=big]Title[/h]"));
            Assert.Equal("<img src='a.gif'/>", HtmlBBCodeConverter.BBCode2HTML("[img]a.gif[/img]"));
            Assert.Equal("a.gif, <a href='b.htm'>b</a>", HtmlBBCodeConverter.BBCode2HTML("[img]a.gif, [url=b.htm]b[/url]"));
            Assert.Equal("Note [see page 2] here", HtmlBBCodeConverter.BBCode2HTML("Note [see page 2] here"));
        }
    }
}
