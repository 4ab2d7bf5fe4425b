/*
 * Round-trips one sample through each compression format and checks it against
 * System.IO.Compression's DeflateStream and GZipStream in both directions, for raw deflate and
 * gzip. Sample builds the input, and ReadAll drains each decompressing stream in 4 KB reads. The
 * zlib, gzip-header and Xceed tests then flip a single bit in the compressed bytes and expect an
 * IOException, which shows that each format checks its own checksum. Every test works on in-memory
 * streams only.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xceed.Compression;
using CompressionLevel = Xceed.Compression.CompressionLevel;
using Xunit;

namespace EvnoLix.Tests
{
    /// <summary>The compression classes: CompressionStream (deflate engine), the GZip and Xceed formats.</summary>
    public class CompressionTests
    {
        /// <summary>Text, then random bytes, then a long run of zeros: more than one 32 KB read,
        /// compressible and incompressible parts.</summary>
        static byte[] Sample()
        {
            var text = new StringBuilder();
            for (int i = 0; i < 4000; i++)
                text.Append("<p class=\"line\">Line ").Append(i * 7919 % 1000).Append(" of the editor text</p>\n");
            var ms = new MemoryStream();
            byte[] bytes = Encoding.UTF8.GetBytes(text.ToString());
            ms.Write(bytes, 0, bytes.Length);
            var noise = new byte[70000];
            // A fixed seed gives the same noise on every run, so a failure can be reproduced.
            new Random(1).NextBytes(noise);
            ms.Write(noise, 0, noise.Length);
            ms.Write(new byte[150000], 0, 150000);
            return ms.ToArray();
        }

        /// <summary>Reads to the end in small pieces without closing the stream.</summary>
        static byte[] ReadAll(Stream stream)
        {
            // The stream is deliberately not disposed here, because the zlib test goes on to call
            // GetRemainingStream on the same reader.
            var output = new MemoryStream();
            var buffer = new byte[4096];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                output.Write(buffer, 0, read);
            return output.ToArray();
        }

        [Fact]
        public void CompressionStreamRoundTripsRawDeflate()
        {
            byte[] data = Sample();
            var packed = new MemoryStream();
            // Ending the using block finishes the compressed output before packed is read, and
            // MemoryStream.ToArray still works after the stream is closed.
            using (var cs = new CompressionStream(packed))
                for (int i = 0; i < data.Length; i += 10000)
                    cs.Write(data, i, Math.Min(10000, data.Length - i));
            byte[] compressed = packed.ToArray();

            Assert.True(compressed.Length < data.Length / 2);
            Assert.Equal(data, ReadAll(new CompressionStream(new MemoryStream(compressed))));
            // The output is plain deflate data that another reader takes, and the reverse.
            Assert.Equal(data, ReadAll(new DeflateStream(new MemoryStream(compressed), CompressionMode.Decompress)));
            var theirs = new MemoryStream();
            using (var ds = new DeflateStream(theirs, CompressionMode.Compress))
                ds.Write(data, 0, data.Length);
            Assert.Equal(data, ReadAll(new CompressionStream(new MemoryStream(theirs.ToArray()))));
        }

        [Fact]
        public void ZlibWrappedDataChecksItsTrailerAndLeavesWhatFollows()
        {
            byte[] data = Sample();
            // Adding 0x80 to Deflated selects the zlib-wrapped form, which the next assert checks:
            // zlib data for deflate with a 32 KB window starts with 0x78.
            var zlib = (CompressionMethod)(0x80 + (int)CompressionMethod.Deflated);
            var packed = new MemoryStream();
            using (var cs = new CompressionStream(packed, zlib, CompressionLevel.Highest))
                cs.Write(data, 0, data.Length);
            byte[] compressed = packed.ToArray();
            Assert.Equal(0x78, compressed[0]);

            var tailed = new MemoryStream();
            tailed.Write(compressed, 0, compressed.Length);
            tailed.Write(Encoding.ASCII.GetBytes("TAIL"), 0, 4);
            tailed.Position = 0;
            var reader = new CompressionStream(tailed, zlib, CompressionLevel.Highest) { Transient = true };
            Assert.Equal(data, ReadAll(reader));
            // After the data has been read, the reader must hand back exactly the four bytes
            // appended after the zlib data, so it has to stop at its trailer and not read past it.
            Assert.Equal("TAIL", Encoding.ASCII.GetString(ReadAll(reader.GetRemainingStream())));

            // In zlib format the last four bytes are the Adler-32 checksum, so this flips one bit
            // of the checksum, not of the data.
            compressed[compressed.Length - 1] ^= 1;
            Assert.ThrowsAny<IOException>(() => ReadAll(new CompressionStream(new MemoryStream(compressed), zlib, CompressionLevel.Highest)));
        }

        [Fact]
        public void GZipOutputIsReadByAnotherReaderAndTheReverse()
        {
            byte[] data = Sample();
            byte[] ours = GZipCompressedStream.Compress(data);
            Assert.Equal(data, ReadAll(new GZipStream(new MemoryStream(ours), CompressionMode.Decompress)));

            var theirs = new MemoryStream();
            using (var gz = new GZipStream(theirs, CompressionMode.Compress))
                gz.Write(data, 0, data.Length);
            Assert.Equal(data, GZipCompressedStream.Decompress(theirs.ToArray()));
            // Two gzip members one after the other: GZipHelper reads on after the first, whose
            // read fills less than its buffer.
            var members = new MemoryStream();
            members.Write(ours, 0, ours.Length);
            members.Write(ours, 0, ours.Length);
            var twice = new MemoryStream();
            twice.Write(data, 0, data.Length);
            twice.Write(data, 0, data.Length);
            Assert.Equal(twice.ToArray(), GZipHelper.Unzip(members.ToArray()));
        }

        [Fact]
        public void GZipHeaderFieldsAndHeaderChecksumRoundTrip()
        {
            byte[] data = Encoding.ASCII.GetBytes("header test");
            var header = new GZipHeader(false, true, new DateTime(2020, 5, 6, 7, 8, 9), new byte[] { 1, 2, 3 }, "page.html", "a comment");
            var packed = new MemoryStream();
            using (var gz = new GZipCompressedStream(packed, header, CompressionLevel.Highest))
                gz.Write(data, 0, data.Length);
            byte[] bytes = packed.ToArray();

            // zlib's gzip reader checks the header CRC-16 as well.
            Assert.Equal(data, ReadAll(new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress)));
            var reader = new GZipCompressedStream(new MemoryStream(bytes), CompressionLevel.Highest, true);
            Assert.Equal("page.html", reader.Header.FileName);
            Assert.Equal("a comment", reader.Header.Comment);
            Assert.Equal(new byte[] { 1, 2, 3 }, reader.Header.ExtraHeader);
            Assert.Equal(data, ReadAll(reader));

            bytes[30] ^= 1; // inside the comment
            // The constructor itself throws, so the header and its checksum are checked when the
            // stream is built, before any data is read.
            Assert.Throws<IOException>(() => new GZipCompressedStream(new MemoryStream(bytes), CompressionLevel.Highest, true));
        }

        [Fact]
        public void XceedFormatRoundTripsAndReportsABadChecksum()
        {
            byte[] data = Sample();
            byte[] packed = XceedCompressedStream.Compress(data);
            Assert.Equal(data, XceedCompressedStream.Decompress(packed));

            byte[] stored = XceedCompressedStream.Compress(data, CompressionMethod.Stored, CompressionLevel.Highest);
            Assert.Equal(0x10, stored[0]);
            // Stored data is copied as is, with exactly 5 bytes added; for example, 1,000 input
            // bytes would come out as 1,005.
            Assert.Equal(data.Length + 5, stored.Length);
            Assert.Equal(data, XceedCompressedStream.Decompress(stored));

            // A bit flipped in the last byte must be reported with a message that mentions the
            // checksum.
            packed[packed.Length - 1] ^= 0x40;
            var error = Assert.ThrowsAny<IOException>(() => XceedCompressedStream.Decompress(packed));
            Assert.Contains("checksum", error.Message);
        }
    }
}
