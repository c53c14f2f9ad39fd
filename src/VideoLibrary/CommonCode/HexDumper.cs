using System.Text;

namespace Torrimex.LoggingUtils
{
	public class HexDumper
	{
		private const int indent = 2;
		private const int extraCharsBetweenHexAndAscii = 2;
		private const int lengthOfFullHexLine = 50;

		public static string GetHex(byte[] bytes)
		{
			return GetHex(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// Each row holds two spaces, 16 hex pairs with "- " after the eighth, two spaces, then the
		/// row's ASCII. offset + length must not exceed bytes.Length. Zero length returns an empty
		/// string.
		/// </summary>
		public static string GetHex(byte[] bytes, int offset, int length)
		{
			Encoding asciiEncoding = Encoding.ASCII;
			char[] asciiCharacterArray = new char[1];

			StringBuilder asciiString = new StringBuilder();
			StringBuilder hexString = new StringBuilder();

			for(int i = 0; i < length; i ++)
			{
				if(i > 0)
				{
					if(i % 16 == 0)
					{
						if(hexString.Length > 0)
						{
							hexString.Append(' ', indent);
							hexString.Append(asciiString.ToString() + "\r\n");
							asciiString.Length = 0;
						}
					}
					else if(i % 8 == 0) hexString.Append("- ");
				}

				if(i % 16 == 0) hexString.Append(' ', indent);

				byte b = bytes[i + offset];

				// output hex value
				hexString.Append(string.Format("{0:x2} ", b));

				// output ASCII char, if printable
				if(b >= 32 && b <= 127)
				{
					asciiEncoding.GetChars(bytes, i + offset, 1, asciiCharacterArray, 0);
					asciiString.Append(asciiCharacterArray[0]);
				}
				else
					asciiString.Append('.');
			}

			if(asciiString.Length > 0)
			{
				// we got to the end of the buffer but need a final ASCII dump 
				// of the last line, which might be short of 16 bytes...

				int add = (16 - asciiString.Length) * 3 + indent;
				// A short last row also lacks the "- " separator. For example, 5 bytes gives (11 *
				// 3) + 2 + 2 = 37 spaces, which lines its ASCII up with full rows.
				if(asciiString.Length <= 8) add += 2;

				hexString.Append(' ', add);
				hexString.Append(asciiString.ToString() + "\r\n");
			}

			return hexString.ToString();
		}
	}
}
