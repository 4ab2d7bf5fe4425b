/*
 * Produces the PDF header line %PDF-1.n plus a newline, where n is the integer value of the
 * version enum; ToPDF turns that text into bytes through PDFEncoder.
 */
using System;

namespace EvnoLix.Convertor.PDF
{
    /// <summary>
    /// Summary description for PDFHeader.
    /// </summary>

    public class PDFHeader {
        private PDFVersion _version = PDFVersion.V13;

        public PDFHeader(PDFVersion version) {
            _version = version;
        }

        /// <summary>
        /// Both constructors set the version, so the V13 initial value is always replaced; this one
        /// selects V14.
        /// </summary>
        public PDFHeader() : this(PDFVersion.V14) {
		
        }

        public PDFVersion Version {
            get {
                return _version;
            } 

            set {
                _version = value;
            }
        }

        public override string ToString()
        {
            return string.Format("%PDF-1.{0}\n",(int)_version); 
        }

        public byte[] ToPDF() {
            return PDFEncoder.convertToBytes(this.ToString(), null);
        }
    }

}
