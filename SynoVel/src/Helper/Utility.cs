using System;
using System.IO;

namespace SynoVel.Helper
{
    public static class Utility
    {
        public const long MaxMemoryStream = 0;

        public static Stream TempStream()
        {
            // GetTempFileName creates an empty file, so Truncate opens it without failing. The
            // file is deleted when the stream closes.
            return new FileStream(System.IO.Path.GetTempFileName(), FileMode.Truncate, FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.DeleteOnClose);
        }

        public static Stream TempStream(Stream s, long length = 0)
        {
            string tempFileName = null;
            return TempStream(s, ref tempFileName, length);
        }

        /// <summary>
        /// Copies the first length bytes of s into a new stream positioned at 0. A length of zero,
        /// a negative length or one past the end means the whole stream. The position of s is
        /// restored afterwards. tempFileName is set only when a temp file is created; the file is
        /// deleted when the stream closes.
        /// </summary>
        public static Stream TempStream(Stream s, ref string tempFileName, long length = 0)
        {
            var oldPosition = s.Position;
            // Reading always starts from the beginning, whatever the caller's position was.
            s.Position = 0;
            if (length <= 0 || length > s.Length)
                length = s.Length;
            Stream result;
            // A non-empty copy always goes to a temp file. Only an empty source reaches the
            // MemoryStream branch.
            if (length > 0)
            {
                tempFileName = Path.GetTempFileName();
                var ts = new FileStream(tempFileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.DeleteOnClose);
                var buffer = new byte[1024];
                var remainLength = length;
                int len;
                while ((len = s.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The last chunk is cut to remainLength. For example, a length of 2500 writes
                    // 1024, 1024 and then 452 bytes.
                    if (remainLength > len)
                    {
                        ts.Write(buffer, 0, len);
                        remainLength -= len;
                    }
                    else
                    {
                        ts.Write(buffer, 0, (int)remainLength);
                        break;
                    }
                }
                ts.Position = 0;
                result = ts;
            }
            else
            {
                // Here length is zero, so the result is an empty MemoryStream.
                var buffer = new byte[length];
                s.Read(buffer, 0, (int)length);
                result = new MemoryStream(buffer);
            } 
            s.Position = oldPosition;
            return result;
        }

        /// <summary>
        /// Writes the first length bytes of sourceStream, counted from its start, into
        /// targetStream. The source position is restored. The target is left at its end.
        /// </summary>
        public static void DumpStream(Stream sourceStream, Stream targetStream, int length = 0)
        {
            var pos = sourceStream.Position;
            sourceStream.Position = 0;
            var buffer = new byte[1024];
            // A length of zero, a negative length or one past the end means the whole stream. That
            // is cast to int, so the source must be under 2 GB.
            if (length <= 0 || length > sourceStream.Length)
                length = (int)sourceStream.Length;
            while (length > 0)
            {
                var readLength = sourceStream.Read(buffer, 0, buffer.Length);
                if (readLength <= 0)
                    break;
                // Math.Min trims the final chunk so no more than length bytes are written.
                targetStream.Write(buffer, 0, Math.Min(length, readLength));
                length -= readLength;
            }
            sourceStream.Position = pos;
        }
    }
}
