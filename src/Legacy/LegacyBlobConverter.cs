using System;

namespace Dorvatix.WebParts.Providers.Legacy
{
    /// <summary>
    /// Converts between byte arrays and the "0x"-prefixed hex strings of the older storage format.
    /// </summary>
    internal class LegacyBlobConverter
    {
        public static string ToBitString(byte[] dataBlob)
        {
            if (dataBlob == null)
            {
                return "0x";
            }
            else
            {
                // BitConverter gives "0A-FF"; removing the dashes yields "0x0AFF" for bytes {10,
                // 255}.
                return "0x" + System.Text.RegularExpressions.Regex.Replace(BitConverter.ToString(dataBlob), "-", string.Empty);
            }
        }

        public static byte[] FromBitString(string bitString)
        {
            // Only a leading "0x" is stripped; an odd trailing character is dropped by the integer
            // division below.
            bitString = System.Text.RegularExpressions.Regex.Replace(bitString, "^0x", string.Empty);

            // This class treats the string as a hex representation, so each byte takes two characters.
            byte[] data = new byte[bitString.Length / 2];

            // This is slow, but it gets the job done
            for (int i = 0; i < data.Length; i++)
            {
                // Parsing through sbyte accepts "80" to "FF" as negative values, and the cast back
                // to byte keeps the original bit pattern.
                data[i] = (byte)Convert.ToSByte(bitString.Substring(i * 2, 2), 16);
            }

            return data;
        }
    }
}
