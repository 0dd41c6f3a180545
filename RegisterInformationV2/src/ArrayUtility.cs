/*
 * Conversions between byte arrays and hexadecimal text, covering both parsing and display.
 */
using System;
using System.Text;

namespace Gx.Utility
{
    public static class ArrayUtility
    {
        /// <summary>
        /// 十六进制字符串转字节数组，两个字符为一个字节。
        /// </summary>
        public static byte[] ByteArrayFromHexString(string hex)
        {
            // Only surrounding whitespace is trimmed, and an odd length throws FormatException:
            // "0aFF" gives {0x0A, 0xFF}.
            hex = hex.Trim();
            if (hex.Length % 2 != 0)
            {
                throw new FormatException(string.Format("'{0}'不是有效的十六进制字符串", hex));
            }
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        public static string ToHex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
            {
                // Uppercase, two digits per byte, no separator: {1, 171} gives "01AB".
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// 以空格分隔的十六进制形式显示字节数组。
        /// </summary>
        public static string ToString(byte[] bytes)
        {
            // {1, 171} gives "01 AB".
            return BitConverter.ToString(bytes).Replace("-", " ");
        }
    }
}
