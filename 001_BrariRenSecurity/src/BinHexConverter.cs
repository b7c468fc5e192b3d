using System;
using System.Text;
using System.IO;
using System.Xml;

namespace BrariRen.Security
{
	/// <summary>
	/// Encoder/converter to provide conversion between byte arrays and
	/// BinHex text.
	/// </summary>
	internal class BinHexConverter
	{
		/// <summary>
		/// Converts an array of bytes to a BinHex (base16 -- two text characters
		/// per byte) encoded text string.
		/// </summary>
		/// <param name="bytes">Array of bytes to be converted.</param>
		/// <returns>A string of text characters -- '0'-'9' and 'a'-'f'. Returns
		/// string.Empty when input array is empty.</returns>
		public static string ToString(byte [] bytes)
		{
			// The capacity is exactly two characters per byte, so 3 bytes give 6 characters and
			// the builder never has to grow.
			StringBuilder sb = new StringBuilder(bytes.Length * 2);
			StringWriter sw = new StringWriter(sb);
			XmlTextWriter writer = new XmlTextWriter(sw);

			writer.WriteBinHex(bytes, 0, bytes.Length);
			return sb.ToString();
		}

		/// <summary>
		/// Converts a string of BinHex (base16 -- two characters per byte) encoded
		/// text back to an array of bytes.
		/// </summary>
		/// <param name="input">A string of text characters '0'-'9' and 'a'-'f'
		/// representing the byte values.</param>
		/// <returns>An array of bytes represented by the input string. Returns an
		/// empty array when the input string is empty.</returns>
		public static byte [] FromHexString(string input)
		{
			int byteCount = input.Length / 2;

			// Each byte needs two characters, so an odd length such as "abc" is rejected before
			// any parsing.
			if (input.Length % 2 > 0)
			{
				throw new FormatException("Input BinHex string contains odd number of characters.");
			}

			// Wrapping the text in an element gives the reader content to parse. Read() stops on
			// the element, and ReadBinHex decodes its text, so "0aff" gives 2 bytes.
			input = "<data>" + input + "</data>";
			byte [] resultBytes = new byte[byteCount];
			StringReader sr = new StringReader(input);
			XmlTextReader reader = new XmlTextReader(sr);
			reader.Read();
			reader.ReadBinHex(resultBytes, 0, byteCount);

			return resultBytes;
		}
	}
}
