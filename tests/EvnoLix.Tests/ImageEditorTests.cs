/*
 * Checks the web image editor over HTTP. Each test writes a 40x20 four-color bitmap into its own
 * folder under the site and opens it in ImageEditor.aspx to get an editing session id. It then
 * sends actions to ImageEditor_ShowImage.aspx and inspects the PNG that comes back. Actions within
 * one session build on each other, and undo, redo and save depend on that.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace EvnoLix.Tests
{
    /// <summary>The image editor: its page, ImageEditor_ShowImage.aspx and ListFiles, over HTTP.</summary>
    public class ImageEditorTests
    {
        const string Page = "EvnoLixClient/ImageEditor/";
        /// <summary>
        /// Quadrant colors: R is top-left, B top-right, G bottom-left and Y bottom-right.
        /// </summary>
        static readonly Color R = Color.FromArgb(255, 0, 0), B = Color.FromArgb(0, 0, 255), G = Color.FromArgb(0, 255, 0), Y = Color.FromArgb(255, 255, 0);

        readonly HttpClient client = Site.Client();
        /// <summary>
        /// Unique per test, and xUnit builds a new instance for every test, so tests never share a
        /// folder or a session.
        /// </summary>
        readonly string folder = "iet-" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Set by Open and needed by every Do call: the editor session id and the image's path from
        /// the site root.
        /// </summary>
        string gid, url;

        // the test's folder in the site (out/site), whose root is the editor's graphics folder
        string Dir
        {
            get { return Path.Combine(Site.Dir(), "EvnoLixClient", "ImageEditor", folder); }
        }

        // a 40x20 image: red, blue / green, yellow quadrants; opens it in the editor page
        void Open()
        {
            Directory.CreateDirectory(Dir);
            using (Bitmap bmp = new Bitmap(40, 20))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.FillRectangle(new SolidBrush(R), 0, 0, 20, 10);
                g.FillRectangle(new SolidBrush(B), 20, 0, 20, 10);
                g.FillRectangle(new SolidBrush(G), 0, 10, 20, 10);
                g.FillRectangle(new SolidBrush(Y), 20, 10, 20, 10);
                bmp.Save(Path.Combine(Dir, "source.bmp"), ImageFormat.Bmp);
            }
            url = "/" + Page + folder + "/source.bmp";
            string html = client.GetStringAsync(Page + "ImageEditor.aspx?url=" + Uri.EscapeDataString(url)).Result;
            Assert.Contains("initializeEditor('Editor1','" + url + "')", html);
            // The session id is taken from the page's script; it is empty if the page emits none.
            gid = Regex.Match(html, "Editor1gid='([^']+)'").Groups[1].Value;
        }

        Bitmap Do(string action, string extra = "")
        {
            HttpResponseMessage r = client.GetAsync(Page + "ImageEditor_ShowImage.aspx?drawid=Editor1&filepath=" + Uri.EscapeDataString(url) +
                "&action=" + action + "&GID=" + gid + extra).Result;
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            Assert.Equal("image/png", r.Content.Headers.ContentType.MediaType);
            // The stream is left open because a Bitmap built from a stream keeps reading it for as
            // long as the Bitmap lives.
            return new Bitmap(new MemoryStream(r.Content.ReadAsByteArrayAsync().Result));
        }

        static void AssertPixels(Bitmap bmp, params object[] xyc)
        {
            for (int i = 0; i < xyc.Length; i += 3)
            {
                Color c = bmp.GetPixel((int)xyc[i], (int)xyc[i + 1]), e = (Color)xyc[i + 2];
                // Accepts a summed channel difference under 30. For example, (250, 5, 0) against
                // red gives 5 + 5 + 0 = 10, which allows for resampling and small color shifts.
                Assert.True(Math.Abs(c.R - e.R) + Math.Abs(c.G - e.G) + Math.Abs(c.B - e.B) < 30,
                    string.Format("pixel {0},{1} is {2}, expected {3}", xyc[i], xyc[i + 1], c, e));
            }
        }

        [Fact]
        public void TransformsGiveTheExpectedSizeAndPixels()
        {
            // opened without an image, the editor starts on a blank one, not on the site root
            Assert.Contains("initializeEditor('Editor1','')", client.GetStringAsync(Page + "ImageEditor.aspx").Result);
            Open();
            Bitmap bmp = Do("");
            Assert.Equal(new Size(40, 20), bmp.Size);
            AssertPixels(bmp, 10, 5, R, 30, 5, B, 10, 15, G, 30, 15, Y);

            // Cropping (20,0)-(40,10) keeps only the blue top-right quadrant, which is 20x10.
            bmp = Do("crop", "&fromx=20&fromy=0&tox=40&toy=10");
            Assert.Equal(new Size(20, 10), bmp.Size);
            AssertPixels(bmp, 0, 0, B, 19, 9, B);
            Do("undo");

            bmp = Do("resize", "&width=80&height=40");
            Assert.Equal(new Size(80, 40), bmp.Size);
            // Doubling both sides doubles each quadrant center, so (10,5) becomes (20,10).
            AssertPixels(bmp, 20, 10, R, 60, 10, B, 20, 30, G, 60, 30, Y);
            Do("undo");

            bmp = Do("rotate", "&angle=90");
            Assert.Equal(new Size(20, 40), bmp.Size);
            // A 90-degree clockwise turn swaps width and height and moves the green bottom-left
            // quadrant to the top-left.
            AssertPixels(bmp, 5, 10, G, 15, 10, R, 5, 30, Y, 15, 30, B);
            Do("undo");

            bmp = Do("rotateright90");
            Assert.Equal(new Size(20, 40), bmp.Size);
            AssertPixels(bmp, 5, 10, G, 15, 10, R, 5, 30, Y, 15, 30, B);
            Do("undo");

            // filphorizontal swaps left and right. filpvertical, run after the undo, swaps the top
            // and bottom of the original.
            AssertPixels(Do("filphorizontal"), 10, 5, B, 30, 5, R, 10, 15, Y, 30, 15, G);
            Do("undo");
            AssertPixels(Do("filpvertical"), 10, 5, G, 30, 5, Y, 10, 15, R, 30, 15, B);
        }

        [Fact]
        public void DrawnLineChangesItsPathAndUndoRedoStepThroughIt()
        {
            Open();
            // Draws a black 1-pixel line along row 3 from x 2 to x 37; %23 is the URL-encoded '#'.
            // Row 6 must keep its quadrant colors.
            Bitmap bmp = Do("drawline", "&fromx=2&fromy=3&tox=37&toy=3&color=%23000000&penwidth=1");
            AssertPixels(bmp, 5, 3, Color.Black, 30, 3, Color.Black, 5, 6, R, 30, 6, B);
            AssertPixels(Do("undo"), 5, 3, R, 30, 3, B);
            AssertPixels(Do("redo"), 5, 3, Color.Black, 30, 3, Color.Black);
            // nothing left to redo: the image stays
            AssertPixels(Do("redo"), 5, 3, Color.Black);
            // The first undo removes the line; the second has nothing left to undo and leaves the
            // original.
            Do("undo");
            AssertPixels(Do("undo"), 5, 3, R);
        }

        [Fact]
        public void SaveWritesTheImageInTheGraphicsFolder()
        {
            Open();
            Do("filphorizontal");
            Do("save", "&filename=" + Page + folder + "/saved.png");
            using (Bitmap saved = new Bitmap(Path.Combine(Dir, "saved.png")))
                AssertPixels(saved, 10, 5, B, 30, 5, R);
            // A file name that climbs out of the graphics folder must be refused.
            HttpResponseMessage r = client.GetAsync(Page + "ImageEditor_ShowImage.aspx?drawid=Editor1&filepath=&action=save&filename=../outside.png&GID=" + gid).Result;
            Assert.NotEqual(HttpStatusCode.OK, r.StatusCode);
            // Four levels up from Dir is the parent of the site root, which is where
            // ../outside.png would land.
            Assert.False(File.Exists(Path.Combine(Dir, "..", "..", "..", "..", "outside.png")));
        }

        [Fact]
        public void ListFilesListsTheFolderImagesOnly()
        {
            Open();
            // The files hold only "x". d.txt has a non-image extension, and it's.jpg carries an
            // apostrophe that must be escaped in the script.
            foreach (string f in new[] { "b.gif", "c.jpg", "d.txt", "it's.jpg" })
                File.WriteAllText(Path.Combine(Dir, f), "x");
            string list = Page + "ImageEditor_ListFiles.aspx?idname=files&GID=" + gid + "&path=";
            HttpResponseMessage r = client.GetAsync(list + Page + folder).Result;
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            string js = r.Content.ReadAsStringAsync().Result;
            Assert.StartsWith("ClearFiles('files');", js);
            foreach (string f in new[] { "source.bmp", "b.gif", "c.jpg" })
                Assert.Matches("AddFilesFiles\\('files', '[/\\\\]?" + Regex.Escape(f) + "'\\);", js);
            Assert.DoesNotContain("d.txt", js);
            Assert.Matches("AddFilesFiles\\('files', '[/\\\\]?it\\\\u0027s\\.jpg'\\);", js);

            // an unknown editing session: not found
            Assert.Equal(HttpStatusCode.NotFound, client.GetAsync(Page + "ImageEditor_ListFiles.aspx?idname=files&GID=x&path=").Result.StatusCode);

            // A path above the graphics folder is refused, and nothing is listed.
            r = client.GetAsync(list + "..").Result;
            Assert.NotEqual(HttpStatusCode.OK, r.StatusCode);
            Assert.DoesNotContain("AddFilesFiles", r.Content.ReadAsStringAsync().Result);
        }
    }
}
