/*
 * Reads a stamp image from a hardware key through CardApi and wraps the bytes in a StampImage.
 * GetImage does the read while a Ukey instance is held, which is disposed when the read ends, and
 * returns null when nothing comes back. The constructor stores the certificate serial number split
 * into space-separated groups of four characters.
 */
using System.Text;
using hncaSignServer;
using Gallera.Licence;
using System.Security.Cryptography.X509Certificates;
using SynoVel.Providers;

namespace SynoVel
{
    class CaBitmapFetcher
    {
        private readonly string _serialNumber;
        private readonly SignServer _server = new SignServer();

        public CaBitmapFetcher(X509Certificate2 certificate)
        {
            _serialNumber = FormatSerialNumber(certificate.SerialNumber);
        }

        public StampImage GetImage()
        {
            using (new Ukey(true))
            {
                // Fixed 1,024,000-byte buffer; the call sets picLength to how many of its bytes
                // hold the image.
                var picBytes = new byte[1024000];
                uint picLength = 0;

                CardApi.GetPicfromKey(picBytes, ref picLength, "111111");
                // Zero length means the key returned no image, and HncaBitmapProvider turns this
                // null into GetBitmapError.
                if (picLength == 0)
                    return null;
                // Only the first picLength bytes are copied, so the StampImage carries no unused
                // buffer tail.
                var stampImageBytes = new byte[picLength];
                for (var index = 0; index < picLength; index++)
                    stampImageBytes[index] = picBytes[index];
                return new StampImage(stampImageBytes);
            }
        }

        private static string FormatSerialNumber(string serialNumber)
        {
            var sb = new StringBuilder();
            for (int index = 0; index < serialNumber.Length; index++)
            {
                sb.Append(serialNumber[index]);
                // A space goes after every fourth character except the last: "ABCDEFGHIJ" gives
                // "ABCD EFGH IJ" and "ABCDEFGH" gives "ABCD EFGH" with no trailing space.
                if ((index + 1) % 4 == 0 && index != serialNumber.Length - 1)
                    sb.Append(' ');
            }
            return sb.ToString();
        }

        public class ReadError : System.Exception
        {
            public ReadError(string message)
                :base(message)
            {
            }
        }

        public class CancelError : System.Exception
        {
        }
    }
}
