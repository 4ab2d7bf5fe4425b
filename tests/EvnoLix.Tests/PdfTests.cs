using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using EvnoLix.Convertor.PDF;
using Xunit;

namespace EvnoLix.Tests
{
    /// <summary>
    /// HTML to PDF. The PDFs are read back with poppler's tools, which must take
    /// them without a complaint.
    /// </summary>
    public class PdfTests
    {
        // P1: tests/site/pdf/html.aspx converts sample.html with HTML2PDF(string) inside its request.
        [Fact]
        public void HtmlStringBecomesPdfShowingItsTextTableImageAndLink()
        {
            string pdf = SavePdf(Site.Client().GetByteArrayAsync("tests/pdf/html.aspx").Result);

            string info = Tool("pdfinfo", pdf);
            Assert.Contains("Quarterly Report", info);
            Assert.Contains("Pages:           1", info);
            string text = Tool("pdftotext", "-layout " + pdf + " -");
            foreach (string s in new[] { "Annual Summary", "Regional Sales", "This paragraph has bold words and italic words in one line.",
                "A second paragraph follows with a link to the details page.", "Region", "Units", "North 1200", "South 950", "End of report." })
                Assert.Contains(s, text);
            string fonts = Tool("pdffonts", pdf);
            Assert.Contains("TimesNewRoman,Bold", fonts);
            Assert.Contains("TimesNewRoman,Italic", fonts);
            // logo.png, fetched by the URL its relative src resolves to.
            Assert.Matches(@"\n\s*1\s+0\s+image\s+60\s+30\s+rgb", Tool("pdfimages", "-list " + pdf));
            Assert.Contains("http://example.com/details", Tool("pdfinfo", "-url " + pdf));
        }

        // P2
        [Fact]
        public void ServedPageBecomesPdf()
        {
            HTML2PDF converter = new HTML2PDF(new Uri(Site.Root, "tests/pdf/sample.html"));
            Assert.False(converter.IsEmpty);
            string pdf = SavePdf(converter);

            string text = Tool("pdftotext", "-layout " + pdf + " -");
            Assert.Contains("Annual Summary", text);
            Assert.Contains("South 950", text);
            Assert.Matches(@"\n\s*1\s+0\s+image\s+60\s+30\s+rgb", Tool("pdfimages", "-list " + pdf));
        }

        [Fact]
        public void UnreachableUrlGivesEmptyResult()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Assert.True(new HTML2PDF(new Uri("http://127.0.0.1:" + port + "/page.html")).IsEmpty);
        }

        // By default the one page grows to the content; with RenderSinglePageContent off the content
        // flows over A4 pages.
        [Fact]
        public void LongContentGrowsThePageOrFlowsOverA4Pages()
        {
            string single = SavePdf(Site.Client().GetByteArrayAsync("tests/pdf/html.aspx?paragraphs=120").Result);
            string info = Tool("pdfinfo", single);
            Assert.Contains("Pages:           1", info);
            Assert.True(int.Parse(Regex.Match(info, @"Page size:\s+596 x (\d+)").Groups[1].Value) > 842 * 2);

            string paged = SavePdf(Site.Client().GetByteArrayAsync("tests/pdf/html.aspx?paragraphs=120&pages=1").Result);
            info = Tool("pdfinfo", paged);
            Assert.Contains("Page size:       596 x 842 pts (A4)", info);
            Assert.True(int.Parse(Regex.Match(info, @"Pages:\s+(\d+)").Groups[1].Value) >= 2);
            string text = Tool("pdftotext", paged + " -");
            Assert.Contains("Annual Summary", text);
            Assert.Contains("Paragraph number 120 of the long document.", text);
            Assert.Equal(120, Regex.Matches(text, "Paragraph number").Count);
        }

        // Entities and characters outside ASCII (written in WinAnsi), a link to an id on the page,
        // and text after a block.
        [Fact]
        public void EntitiesInternalLinksAndTextAfterBlocksComeThrough()
        {
            HTML2PDF converter = new HTML2PDF(new Uri(Site.Root, "tests/pdf/text.html"));
            string pdf = SavePdf(converter);

            string text = Tool("pdftotext", "-layout " + pdf + " -");
            Assert.Contains("Caf\u00e9 & cr\u00e8me \u20ac5 <tag> (paren) back\\slash", text);
            Assert.Contains("Cr\u00e8me br\u00fbl\u00e9e written in UTF-8", text);
            Assert.Contains("Text & links", Tool("pdfinfo", pdf));
            Assert.Matches(@"Inside a div\s*\n\s*After the div\s*\n", text);
            Assert.Matches(@"/A << /Type /Action /S /GoTo /D \[\d+ 0 R /XYZ", Encoding.GetEncoding("iso-8859-1").GetString(File.ReadAllBytes(pdf)));
        }

        // A cell spanning two columns leaves the next cell the third column; a cell spanning two
        // rows holds its column in the row below, whose cells take the columns after it. A tall
        // cell whose row span reaches past the table's last row still lays out.
        [Fact]
        public void SpanningCellsHoldTheirColumns()
        {
            string pdf = SavePdf(new HTML2PDF(new Uri(Site.Root, "tests/pdf/spans.html")));

            string bbox = Tool("pdftotext", "-bbox " + pdf + " -");
            Func<string, string> left = w => Regex.Match(bbox, "xMin=\"([0-9.]+)\"[^>]*>" + w + "<").Groups[1].Value;
            Assert.NotEmpty(left("C1"));
            Assert.Equal(left("C1"), left("C3"));
            Assert.NotEmpty(left("B2"));
            Assert.Equal(left("B2"), left("B3"));
            Assert.Matches(@"Deep\s+cell\s+of\s+five\s+lines", Tool("pdftotext", pdf + " -"));
        }

        // Text fields that do not fit in the rest of the line go on to the next line.
        [Fact]
        public void FormFieldsWrapOntoNewLines()
        {
            string pdf = SavePdf(new HTML2PDF(new Uri(Site.Root, "tests/pdf/fields.html")));

            string text = Tool("pdftotext", "-layout " + pdf + " -");
            foreach (string s in new[] { "one", "two", "three", "four", "End" })
                Assert.Contains(s, text);
            foreach (Match m in Regex.Matches(Encoding.GetEncoding("iso-8859-1").GetString(File.ReadAllBytes(pdf)), @"/Widget /T \(\w+\) /Rect \[-?\d+ -?\d+ (\d+) -?\d+\] /P "))
                Assert.True(int.Parse(m.Groups[1].Value) <= 596, m.Value);
        }

        // ASCII85: groups with a high first byte, a final partial group of zero bytes, and a
        // final partial group decoded as the filter pads it.
        [Fact]
        public void Ascii85EncodesAndDecodesEveryGroup()
        {
            ASCII85Compress a85 = new ASCII85Compress();
            Assert.Equal("J,fQL~>", Encoding.ASCII.GetString(a85.Encode(new byte[] { 0x80, 0, 0, 0 })));
            Assert.Equal("!<N?+!!~>", Encoding.ASCII.GetString(a85.Encode(new byte[] { 1, 2, 3, 4, 0 })));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, a85.Decode(Encoding.ASCII.GetBytes("!<N?+\"T~>")));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 0 }, a85.Decode(Encoding.ASCII.GetBytes("!<N?+!!~>")));
        }

        private static string SavePdf(HTML2PDF converter)
        {
            MemoryStream ms = new MemoryStream();
            converter.Save(ms);
            return SavePdf(ms.ToArray());
        }

        private static string SavePdf(byte[] pdf)
        {
            string file = Path.Combine(Path.GetTempPath(), "evnolix-pdf-" + Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllBytes(file, pdf);
            return file;
        }

        // Runs a poppler tool; it must succeed and print no error or warning.
        private static string Tool(string name, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(name, args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0 && error.Length == 0, name + " " + args + ": " + error);
                return output;
            }
        }
    }
}
