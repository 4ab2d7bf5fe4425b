/*
 * Compresses and decompresses byte data and streams with SharpZipLib's gzip streams, and on any
 * exception hands back its input unchanged instead of throwing.
 */
using System;
using System.Web ;
using System.Web.UI;
using System.IO;
using System.Security.Cryptography ;
using ICSharpCode.SharpZipLib.GZip ;
using ICSharpCode.SharpZipLib.Zip ;

internal class GZipHelper
{
	public static Stream CreateGZipStream(Stream innerstream)
	{
        try
        {
            if (innerstream == null) throw new ArgumentNullException("innerstream");
            return new GZipOutputStream(innerstream);
        }
        catch
        {
            // Also reached for a null stream, which then comes back as null.
            return innerstream;
        }
	}
    public static byte[] Zip(byte[] data)
    {
        try
        {
            MemoryStream ms = new MemoryStream();
            // Disposing the gzip stream writes its trailer into ms before ToArray reads it.
            using (GZipOutputStream os = new GZipOutputStream(ms))
            {
                os.Write(data, 0, data.Length);
            }
            return ms.ToArray();
        }
        catch
        {
            return data;
        }
    }

    public static byte[] Unzip(byte[] data)
    {
        try
        {
            using (Stream stream = new GZipInputStream(new MemoryStream(data)))
            {
                MemoryStream ms = new MemoryStream();
                byte[] bb;
                int read;
                // Transfer via a buffer
                do
                {
                    // Reads in chunks twice the compressed size until Read returns 0; input that
                    // can't be decompressed falls to the catch and is returned as it is.
                    bb = new byte[data.Length * 2];
                    read = stream.Read(bb, 0, bb.Length);
                    if (read == 0) break;
                    ms.Write(bb, 0, read);

                } while (read > 0);
                // Return unzipped Data as Byte-Array
                return ms.ToArray();

            }
        }
        catch
        {
            return data;
        }
    }
}
