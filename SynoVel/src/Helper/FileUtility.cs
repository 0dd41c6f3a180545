/*
 * Copies a PDF stream's content into a sibling temp or backup file that is marked hidden, and
 * deletes such files again. The temp and backup paths are the given filename plus a fixed suffix.
 * The Dump and DeleteFor helpers find the same file only because both build the path through
 * FormatTempFileName or FormatBackupFileName. Copying puts the source stream's position back
 * afterwards. It returns the new FileStream still open and positioned at its end, and the caller
 * must dispose it.
 */
using System;
using System.IO;
using SynoVel.Providers;

namespace SynoVel.Helper
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public static class FileUtility
    {
        const int BufferSize = 1024;

        public static string FormatTempFileName(string filename)
        {
            return filename + ".~temp~.pdf";
        }

        public static string FormatBackupFileName(string filename)
        {
            return filename + ".~backup~.pdf";
        }

        public static Stream DumpContentToTempFile(string filename, Stream pdfStream, int contentLength)
        {
            var tempFileName = FormatTempFileName(filename);
            return DumpContentToHideFile(pdfStream, tempFileName, contentLength);
        }

        public static Stream DumpContentToBackupFile(string filename, Stream pdfStream, int contentLength)
        {
            var tempFileName = FormatBackupFileName(filename);
            return DumpContentToHideFile(pdfStream, tempFileName, contentLength);
        }

        /// <summary>
        /// An existing target is reset to Normal first, because FileMode.Create on a hidden file
        /// fails with an access error. The Hidden flag is set again after the write.
        /// </summary>
        public static Stream DumpContentToHideFile(Stream pdfStream, string newFileName,
            int contentLength = -1)
        {
            if (File.Exists(newFileName))
            {
                File.SetAttributes(newFileName, FileAttributes.Normal);
            }

            Stream newStream = DumpContentToFile(pdfStream, newFileName, contentLength);

            File.SetAttributes(newFileName,FileAttributes.Hidden);
            return newStream;
        }

        public static Stream DumpContentToFile(Stream pdfStream, string newFileName,
            int contentLength = -1)
        {
            var oldPosition = pdfStream.Position;
            pdfStream.Position = 0;
            // A negative contentLength copies the whole stream. A non-negative value copies only
            // that many leading bytes: for example, 2500 is read in chunks of 1024, 1024 and 452.
            int remainingLength = contentLength;
            if (remainingLength < 0)
            {
                remainingLength = (int) pdfStream.Length;
            }
            var buffer = new byte[BufferSize];
            var newStream = new FileStream(newFileName, FileMode.Create, FileAccess.ReadWrite);
            while (remainingLength > 0)
            {
                var shouldReadLength = remainingLength > buffer.Length ? buffer.Length : remainingLength;
                var actualReadLength = pdfStream.Read(buffer, 0, shouldReadLength);
                // Stops early if the source ends before contentLength bytes have been read, so the
                // file can be shorter than requested.
                if (actualReadLength <= 0)
                    break;
                newStream.Write(buffer, 0, actualReadLength);
                remainingLength -= actualReadLength;
            }
            // Restores the caller's position because reading started from 0.
            pdfStream.Position = oldPosition;
            return newStream;
        }

        /// <summary>
        /// Reads the file from position 0 into one array sized to its length, then restores the
        /// previous position.
        /// </summary>
        public static byte[] ReadAll(FileStream pdfStream)
        {
            var bytes = new byte[pdfStream.Length];
            var oldPosition = pdfStream.Position;
            pdfStream.Position = 0;
            pdfStream.Read(bytes, 0, bytes.Length);
            pdfStream.Position = oldPosition;
            return bytes;
        }

        public static void AppendBytes(FileStream pdfStream, byte[] buffer)
        {
            // Always appends at the end, whatever the current position, and leaves the stream
            // positioned after the new bytes.
            pdfStream.Seek(0, SeekOrigin.End);
            pdfStream.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Same as DeleteHideFile, but any exception is printed to the console instead of thrown,
        /// so cleanup never fails the caller.
        /// </summary>
        public static void DeleteFile(string filename)
        {
            try
            {
                DeleteHideFile(filename);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        public static void DeleteHideFile(string filename)
        {
            if (File.Exists(filename))
            {
                // Attributes are cleared first because File.Delete fails on a read-only file.
                File.SetAttributes(filename, FileAttributes.Normal);
                File.Delete(filename);
            }
        }

        public static void DeleteTempFileFor(string filename)
        {
            DeleteHideFile(FormatTempFileName(filename));
        }

        public static void DeleteBackupFileFor(string filename)
        {
            DeleteHideFile(FormatBackupFileName(filename));
        }
    }
}
