using System;
using System.Collections;
using System.IO;

namespace EvnoLix.Convertor.PDF
{
	/// <summary>
	/// Writes a finished PDFDocument as a PDF file: header, the numbered objects, the cross-reference
	/// table and the trailer.
	/// </summary>
	public class PDFWriter
	{
		private PDFDocument _doc;
		private byte[] _pdf;

		public PDFWriter(PDFDocument doc)
		{
			_doc = doc;
		}

		/// <summary>
		/// Lays the document out into bytes; call after PDFDocument.Finish.
		/// </summary>
		public void Finish()
		{
			MemoryStream ms = new MemoryStream();
			Write(ms, _doc.Header.ToPDF());
			// A comment of high bytes marks the file as binary.
			Write(ms, new byte[] { (byte)'%', 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n' });

			ArrayList objects = _doc.PDFObjectList;
			long[] offsets = new long[objects.Count + 1];
			foreach (PDFObject obj in objects)
			{
				offsets[obj.ObjectIndex] = ms.Position;
				Write(ms, obj.ToPDF());
			}

			long xref = ms.Position;
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append("xref\n0 ").Append(objects.Count + 1).Append('\n');
			sb.Append("0000000000 65535 f \n");
			for (int i = 1; i <= objects.Count; i++)
				sb.Append(offsets[i].ToString("0000000000")).Append(" 00000 n \n");
			// PDFDocument numbers the document information 1 and the catalog 2.
			sb.Append("trailer\n<< /Size ").Append(objects.Count + 1)
				.Append(" /Root ").Append(((PDFObject)objects[1]).Reference)
				.Append(" /Info ").Append(((PDFObject)objects[0]).Reference)
				.Append(" >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
			Write(ms, PDFEncoder.convertToBytes(sb.ToString(), null));
			_pdf = ms.ToArray();
		}

		public void Save(string filePath)
		{
			using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
			{
				Save(fs);
			}
		}

		public void Save(Stream stream)
		{
			if (_pdf == null)
				Finish();
			stream.Write(_pdf, 0, _pdf.Length);
			stream.Flush();
		}

		private static void Write(Stream stream, byte[] data)
		{
			stream.Write(data, 0, data.Length);
		}
	}
}
