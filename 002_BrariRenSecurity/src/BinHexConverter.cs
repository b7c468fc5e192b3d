/*
 * Converts between byte arrays and BinHex text, two hexadecimal characters per byte, by passing
 * the data through an XmlTextWriter or XmlTextReader, so that ciphertext can travel as a string.
 */
namespace BrariRen.Security {
    using System;
    using System.IO;
    using System.Text;
    using System.Xml;
    
    internal class BinHexConverter {
        public static string ToString(byte[] data) {
            StringBuilder builder = new StringBuilder(data.Length * 2);
            XmlTextWriter writer = new XmlTextWriter(new StringWriter(builder));
            writer.WriteBinHex(data, 0, data.Length);
            return builder.ToString();
        }

        public static byte[] FromBinHex(string binHex) {
            int byteCount = binHex.Length / 2;
            if ((binHex.Length % 2) > 0) {
                throw new FormatException("Input BinHex string contains odd number of characters.");
            }
            // The reader can only decode inside an element, so the text is wrapped in one. Read
            // moves onto it and ReadBinHex fills the array; "0AFF" yields two bytes, 0x0A and
            // 0xFF.
            binHex = "<data>" + binHex + "</data>";
            byte[] result = new byte[byteCount];
            StringReader stringReader = new StringReader(binHex);
            XmlTextReader reader = new XmlTextReader(stringReader);
            reader.Read();
            reader.ReadBinHex(result, 0, byteCount);
            return result;
        }
    }
}
