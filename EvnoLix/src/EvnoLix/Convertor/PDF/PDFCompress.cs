/*
 * Stream filters for PDF data. The base class's Encode and Decode return null, and subclasses
 * override them. ASCII85Compress converts between bytes and base-85 text ending in the ~> marker,
 * mapping groups of four bytes to five characters. FlateCompress deflates and inflates through
 * stream classes. The ASCIIHex, LZW, RunLength, CCITTFAX and DCT classes override nothing, so both
 * calls on them return null.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace EvnoLix.Convertor.PDF
{
    /// <summary>
    /// Summary description for PDFCompress.
    /// </summary>
    public class PDFBaseCompress
    {
        public PDFBaseCompress()
        {
        }
        public virtual byte[] Encode(byte[] bytes)
        {
            return null;
        }
        public virtual byte[] Decode(byte[] bytes)
        {
            return null;
        }
    }

    public class ASCIIHexCompress: PDFBaseCompress
    {
        public ASCIIHexCompress() : base()
        {

        }
    }

    public class ASCII85Compress: PDFBaseCompress
    {
        public override byte[] Encode(byte[] bytes)
        {
            string encodeData = "";
            long buff = 0;

            for(int i=0;i<bytes.Length;i++)
            {
                // Bytes are packed big-endian into groups of four: the byte at i%4 == 0 is
                // weighted by 256^3. For example, bytes 0,0,0,1 give 1.
                buff = buff + bytes[i] * (long)Math.Pow(256,(3-i%4));
                if(i%4 == 3)
                {
                    // A complete all-zero group is written as the single character z.
                    if(buff == 0)
                    {
                        encodeData = encodeData + "z";
                    }
                    else 
                    {
                        encodeData = encodeData + encodeGroup(buff,4);
                    } // if
                    buff = 0;
                } // if
            } // for
            if(bytes.Length%4 != 0)
            {
                // A partial final group of n bytes writes n+1 characters, even when its bytes are zero.
                encodeData = encodeData + encodeGroup(buff,bytes.Length%4);
            }
            encodeData = encodeData + "~>";
            return Encoding.Default.GetBytes(encodeData);
        }
        public override byte[] Decode(byte[] bytes)
        {
            string encodeData = Encoding.Default.GetString(bytes);
            Regex r = new Regex(@"\s",RegexOptions.Multiline);
            encodeData = r.Replace(encodeData,"");
            // After whitespace is removed, the last two characters are dropped, which is the ~>
            // marker that Encode appends.
            encodeData = encodeData.Substring(0, encodeData.Length-2);

            ArrayList arrValue = new ArrayList(encodeData.Length);
            long buff = 0;
            int count = 0;
            for(int i=0;i<encodeData.Length;i++)
            {
                // z expands to four zero bytes only when it appears at a group boundary.
                if(count == 0 && encodeData[i] == 'z')
                {
                    for(int j=0;j<4;j++)
                    {
                        arrValue.Add((byte)0);
                    }
                }
                else
                { 
                    // Each character is a digit (char - 33) weighted by 85^(4-count). count is 4
                    // at the fifth character of a group, which completes the group.
                    buff += (long)((encodeData[i]-33) * Math.Pow(85,(4-count)));
                    if(count == 4)
                    {
                        decodeGroup(buff,5,arrValue);
                        buff = 0;
                        count = 0;
                    }
                    else
                    {
                        count ++;
                    }
                }
            }
            if(count>0)
            {
                // A partial final group of n characters is padded with 'u' (84) digits before its
                // n-1 bytes are taken.
                for(int k=count;k<5;k++)
                {
                    buff += (long)(84 * Math.Pow(85,(4-k)));
                }
                decodeGroup(buff,count,arrValue);
            }
            // Bytes
            byte[] outBytes = new byte[arrValue.Count];
            for(int i=0;i<arrValue.Count;i++)
            {
                outBytes[i] = (byte)arrValue[i];
            }
            return outBytes;
        }

        /// <summary>
        /// Splits a group value into four bytes, most significant first, and appends the first
        /// index-1 of them to arr; the returned string is always empty.
        /// </summary>
        private string decodeGroup(long entered, int index, ArrayList arr)
        {
            long entering = entered;
            byte[] mung = new byte[4];
            int j=3;
            int i=0;
            for(;j>=0;j--)
            {
                i = (int)(entering%256);
                entering = entering - i;
                mung[j] = (byte)i;
                entering = entering/256;
            }

            // Output
            string outStr = "";
            for(int x=0;x<index-1;x++)
            {
                arr.Add(mung[x]);
            }
            return outStr;
        }
        /// <summary>
        /// Writes the value as five base-85 digits, most significant first, each offset by 33, and
        /// returns the first index+1 of them. Value 1 gives four exclamation marks followed by a
        /// double quote; a full group passes index 4 and keeps all five.
        /// </summary>
        private string encodeGroup(long entering, int index)
        {
            long entered = entering;
            char[] mung = new char[5];
            int j=4;
            int i=0;
            for(;j>=0;j--)
            {
                i = (int)(entered%85);
                entered = entered - i;
                mung[j] = (char)(i+33);
                entered = entered/85;
            }

            // Output
            string outStr = "";
            for(int x=0;x<index+1;x++)
            {
                outStr = outStr + mung[x];
            }
            return outStr;
        }
    }

    public class LZWCompress : PDFBaseCompress
    {
        public LZWCompress() : base()
        {

        }
    }
    public class FlateCompress : PDFBaseCompress
    {
        private const int BUFFER_SIZE = 1024*4;
        /// <summary>
        /// Reads inflated output in 4 KB chunks until Read returns 0 or less. Each chunk
        /// reallocates retVal to the running total and copies the earlier bytes in before the new
        /// ones.
        /// </summary>
        public override byte[] Decode(byte[] bytes)
        {
            int numRead = 0;
            int allNumRead = 0;
            InflateStream inIs = new InflateStream(new MemoryStream(bytes) {Position = 0});
            inIs.Write(bytes, 0, bytes.Length);
            byte[] buff = new byte[BUFFER_SIZE];
            byte[] retVal = new byte[0];
            inIs.Position = 0;
            while(true)
            {
                numRead = inIs.Read(buff,0,BUFFER_SIZE);
                if(numRead <= 0)
                    break;
                allNumRead += numRead;
                byte[] copyVal = new byte[retVal.Length];
                retVal.CopyTo(copyVal,0);
                retVal = new byte[allNumRead];
                copyVal.CopyTo(retVal,0);
                // A short chunk copies only its numRead bytes; a full chunk copies the whole
                // buffer.
                if(numRead<BUFFER_SIZE)
                {
                    for(int i=copyVal.Length;i<copyVal.Length+numRead;i++)
                    {
                        retVal[i] = buff[i-copyVal.Length];
                    }
                }
                else {
                    buff.CopyTo(retVal,copyVal.Length);
                }
            }

            return retVal;
        }
        public override byte[] Encode(byte[] bytes)
        {
            MemoryStream ms = new MemoryStream();
            DeflateStream dos = new DeflateStream(ms);
            dos.Write(bytes, 0, bytes.Length);
            // The compressed bytes are read back from ms only after Finish has been called on the
            // deflate stream.
            dos.Finish();

            byte[] retVal = new byte[ms.Length];
            ms.Position = 0;
            ms.Read(retVal,0,retVal.Length);

            return retVal;
        }
    }

    public class RunLengthCompress: PDFBaseCompress
    {
        public RunLengthCompress() : base()
        {

        }
    }

    public class CCITTFAXCompress : PDFBaseCompress
    {
        public CCITTFAXCompress() : base()
        {

        }
    }
    public class DCTCompress: PDFBaseCompress
    {
        public DCTCompress() : base()
        {

        }
    }
}
