/*
 * Keeps an ordered, numbered list of PDF signatures plus a drawn flag per signature number, and
 * moves both in and out of PDF files. Reading walks length-tailed records backwards from the end
 * of a byte stream, reverses them into file order, renumbers countersignatures and links children
 * to parents by number. WriteToFile stores the same records, prefixed by a DRAW block of drawn
 * flags, under a private key in the PDF root, and FromPdfDoc reads that key and erases it again.
 * Signing appends signatures numbered one above the current maximum.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using pdftron.PDF;
using pdftron.SDF;
using UKeyInfo;
using SynoVel.Helper;
using SynoVel.Providers;

namespace SynoVel
{
    [ComVisible(false)]
    internal class PdfSignatureStack
    {
        /// <summary>
        /// Root-dictionary key under which WriteToFile stores ToBytes() and from which FromPdfDoc
        /// reads and then erases it.
        /// </summary>
        private const string SignatureObjectKey = "__XdPdfSigner__";
        /// <summary>
        /// Marks the optional drawn-flag block at the start of the stored buffer: these four bytes,
        /// then an Int32 length, then the flag string.
        /// </summary>
        private const string DrawMagicString = "DRAW";

        private readonly List<PdfSignature> _signatures = new List<PdfSignature>();

        /// <summary>
        /// Drawn flag per signature number, kept apart from the signatures so that flags loaded
        /// before their signatures exist can be applied later by InitSignaturesDrawedProperty.
        /// </summary>
        private Dictionary<int, bool> _signaturesDrawed = new Dictionary<int, bool>();

        public IEnumerable<PdfSignature> Signatures
        {
            get { return _signatures; }
        }

        public int Count
        {
            get { return _signatures.Count; }
        }

        /// <summary>
        /// Returns the first match in list order, or null; if numbers repeat, later signatures with
        /// the same number are never returned.
        /// </summary>
        public PdfSignature GetBySignatureNumber(int signatureNumber)
        {
            foreach (var signature in _signatures)
            {
                if (signature.Number == signatureNumber)
                {
                    return signature;
                }
            }
            return null;
        }

        #region 添加签章相关

        /// <summary>
        /// Last in list order: the most recently added one, or after loading, the last record in
        /// the file.
        /// </summary>
        public PdfSignature LastSignature
        {
            get
            {
                if (_signatures.Count == 0)
                {
                    return null;
                }
                return _signatures[_signatures.Count - 1];
            }
        }

        /// <summary>
        /// Highest-numbered signature whose IsValid is true, other than exceptSignature; null when
        /// none qualifies.
        /// </summary>
        public PdfSignature FindMaxValidExcept(PdfSignature exceptSignature)
        {
            PdfSignature pdfSignature = null;
            foreach (var s in _signatures)
            {
                if (s != exceptSignature && s.IsValid)
                {
                    if (pdfSignature == null || s.Number > pdfSignature.Number)
                    {
                        pdfSignature = s;
                    }
                }
            }
            return pdfSignature;
        }

        /// <summary>
        /// Numbers the new signature max+1 and appends it; when PdfSignature.NewInstance returns
        /// null the stack is left unchanged.
        /// </summary>
        public PdfSignature VerifyHashPush(X509Certificate2 certificate, byte[] hashBytes,
            PdfStamp stamp, UserInfo userInfo, DateTimeValue value)
        {
            PdfSignature newSignature = PdfSignature.NewInstance(NextSignatureNumber(), certificate, hashBytes, stamp, userInfo, value, null);
            if (newSignature == null)
            {
                return null;
            }
            Add(newSignature);
            return newSignature;
        }

        /// <summary>
        /// Adds a stampless signature and adopts every other parentless signature as its child;
        /// each child gets the parent's number and timestamp, has its current validation copied
        /// into the by-parent fields, and is re-signed because those fields changed. On false, the
        /// new signature and any children adopted before the failed SignSelf stay in place.
        /// </summary>
        public bool VerifyHashPushParent(X509Certificate2 certificate, byte[] hashBytes, UserInfo userInfo, DateTimeValue value)
        {
            PdfSignature newSignature = VerifyHashPush(certificate, hashBytes, null, userInfo, value);
            if (newSignature == null)
            {
                return false;
            }
            foreach (var signature in _signatures)
            {
                if (signature != newSignature && signature.Parent == null)
                {
                    signature.ParentSignatureNumber = newSignature.Number;
                    signature.Parent = newSignature;
                    signature.ValidationByParent = signature.Validation;
                    signature.Timestamp = newSignature.Timestamp;
                    signature.SelfValidationByParent = signature.SelfValidation;
                    if (!signature.SignSelf(certificate))
                    {
                        return false;
                    }
                    newSignature.AddChild(signature);
                    if (signature.Type == SignatureType.ExportSignature)
                    {
                        // A valid export child passes its OriginalDocHash up to the parent, which
                        // must then be re-signed; several such children each overwrite it in list
                        // order.
                        if (signature.IsValid && signature.OriginalDocHash != null)
                        {
                            newSignature.OriginalDocHash = signature.OriginalDocHash;
                            if (!newSignature.SignSelf(certificate))
                            {
                                return false;
                            }
                        }
                    }
                }
            }

            // == compares byte-array references, so this holds only while OriginalDocHash is still
            // the very array passed in, meaning no export child replaced it; the hash is then
            // taken from the highest-numbered other valid signature, if any.
            if (newSignature.OriginalDocHash == hashBytes)
            {
                var pdfSignature = FindMaxValidExcept(newSignature);
                if (pdfSignature != null)
                {
                    newSignature.OriginalDocHash = pdfSignature.OriginalDocHash;
                    if (!newSignature.SignSelf(certificate))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Overwrites the timestamp of every signature, children included, with value.Data.
        /// </summary>
        public void ChangeParentTsa(DateTimeValue value)
        {
            foreach (var signature in _signatures)
            {
                signature.Timestamp = value.Data;
            }
        }

        /// <summary>
        /// Only a zero or negative number is replaced with max+1; a positive number is kept even if
        /// it duplicates an existing one.
        /// </summary>
        public void Add(PdfSignature signature)
        {
            if (signature.Number <= 0)
            {
                signature.Number = NextSignatureNumber();
            }
            _signatures.Add(signature);
        }

        /// <summary>
        /// Example: numbers {1, 4} give 5, an empty stack gives 1; gaps left by DeleteSignature are
        /// never reused.
        /// </summary>
        public int NextSignatureNumber()
        {
            return MaxSignatureNumber() + 1;
        }

        public int MaxSignatureNumber()
        {
            int maxNumber = 0;
            foreach (var signature in _signatures)
            {
                if (signature.Number > maxNumber)
                {
                    maxNumber = signature.Number;
                }
            }
            return maxNumber;
        }

        public PdfSignature FindSimilar(PdfSignature signature)
        {
            foreach (var sig in _signatures)
            {
                if (sig.Similar(signature))
                {
                    return sig;
                }
            }
            return null;
        }
        #endregion

        #region 获取栈信息

        /// <summary>
        /// From pdf file
        /// 
        /// </summary>
        /// <param name="stream">PDF文件流</param>
        /// <param name="contentLength">源PDF文件占用流字段</param>
        private void PushStream(Stream stream, out int contentLength)
        {

            // Each record is body bytes followed by a TailLength-byte tail that ParseTailBytes
            // turns into the body length, so scanning starts at the end whatever the caller's
            // position. contentLength starts as the whole stream and loses each parsed record's
            // body plus tail, leaving the length of the leading PDF content; for example, a
            // 1000-byte stream ending in records of 300 and 100 body bytes leaves 1000 − (100 +
            // TailLength) − (300 + TailLength).
            stream.Seek(0, SeekOrigin.Begin);
            contentLength = (int)stream.Length;
            // A stream shorter than one tail holds no records, and contentLength stays the full
            // length.
            var streamPosition = stream.Length - PdfSignature.TailLength;
            if (streamPosition < 0)
            {
                return;
            }
            stream.Position = streamPosition;

            var lengthBytes = new byte[PdfSignature.TailLength];
            while (stream.Read(lengthBytes, 0, lengthBytes.Length) == lengthBytes.Length)
            {
                var length = PdfSignature.ParseTailBytes(lengthBytes);
                // After reading a tail, Position is the tail's end, so the body plus tail must fit
                // before it; a zero, negative or oversized length ends the scan and leaves that
                // region counted as content.
                if (length <= 0 || length + PdfSignature.TailLength > stream.Position)
                {
                    break;
                }

                streamPosition = stream.Position - PdfSignature.TailLength - length;
                if (streamPosition < 0)
                {
                    break;
                }
                stream.Position = streamPosition;
                var innerBytes = new byte[length];
                stream.Read(innerBytes, 0, innerBytes.Length);
                // An unparsable body also ends the scan without being subtracted from
                // contentLength.
                var signature = PdfSignature.FromBytes(innerBytes);
                if (signature == null)
                {
                    break;
                }
                // A record without a positive number gets max+1 at read time, so automatic numbers
                // follow end-to-start order.
                Add(signature);
                // Reading the body left Position at this record's tail; with fewer than TailLength
                // bytes before the body, no earlier record can exist.
                if (stream.Position < PdfSignature.TailLength + length)
                {
                    contentLength = contentLength - (PdfSignature.TailLength + length);
                    break;
                }
                // Moves to TailLength bytes before this body, where the preceding record's tail
                // would start.
                stream.Position = stream.Position - (PdfSignature.TailLength + length);
                contentLength = contentLength - (PdfSignature.TailLength + length);
            }


            // Records were collected last-first; reversing restores file order, which the
            // renumbering below relies on.
            _signatures.Reverse();

            // A countersignature is renumbered to the previous signature's number plus one:
            // numbers 1, 3 and then a countersignature become 1, 3, 4.
            int lastExportSignatureNumber = 0;
            foreach (var signature in _signatures)
            {
                if (signature.IsCounterSignature)
                {
                    signature.Number = lastExportSignatureNumber + 1;
                }
                lastExportSignatureNumber = signature.Number;
            }
            // Parents are resolved only after all numbers are final; a ParentSignatureNumber
            // without a match leaves Parent null and adds no child.
            foreach (var signature in _signatures)
            {
                if (signature.ParentSignatureNumber > 0)
                {
                    signature.Parent = GetBySignatureNumber(signature.ParentSignatureNumber);
                    if (signature.Parent != null)
                    {
                        signature.Parent.AddChild(signature);
                    }
                }
            }
        }

        public PdfSignature FindLastExportSignature()
        {
            PdfSignature exportSignature = null;
            foreach (var signature in _signatures)
            {
                if (signature.Type == SignatureType.ExportSignature)
                {
                    if (exportSignature == null || exportSignature.Number < signature.Number)
                    {
                        exportSignature = signature;
                    }
                }
            }
            return exportSignature;
        }

        public static PdfSignatureStack FromStream(Stream pdfStream)
        {
            int contentLength;
            return FromStream(pdfStream, out contentLength);
        }

        /// <summary>
        /// Reads only the records appended after the PDF bytes; contentLength tells where those
        /// bytes end.
        /// </summary>
        public static PdfSignatureStack FromStream(Stream pdfStream, out int contentLength)
        {
            var stack = new PdfSignatureStack();
            stack.PushStream(pdfStream, out contentLength);
            return stack;
        }

        /// <summary>
        /// Disposes the PDFDoc it opened, while the returned contentStream is a separate temporary
        /// file that the caller must close.
        /// </summary>
        public static PdfSignatureStack FromStream(Stream stream, out Stream contentStream, ref string tempFileName)
        {
            PDFDoc doc = null;
            var stack = FromStream(stream, out contentStream, ref tempFileName, ref doc);
            doc.Dispose();
            return stack;
        }

        /// <summary>
        /// Fills one stack from two places: records appended to the raw stream, then the block
        /// stored inside the PDF. The document is opened over the first contentLength bytes and
        /// returned through doc for the caller to dispose.
        /// </summary>
        public static PdfSignatureStack FromStream(Stream stream, out Stream contentStream, ref string tempFileName, ref PDFDoc doc)
        {
            int contentLength;
            var stack = FromStream(stream, out contentLength);
            stream.Position = 0;
            using (var ms = Utility.TempStream(stream, contentLength))
            {
                ms.Position = 0;
                doc = new PDFDoc(ms);
                FromPdfDoc(doc, out contentStream, stack);
            }
            return stack;
        }

        public static PdfSignatureStack FromPdfDoc(PDFDoc doc, out Stream contentStream)
        {
            var stack = new PdfSignatureStack();
            FromPdfDoc(doc, out contentStream, stack);
            return stack;
        }

        /// <summary>
        /// Loads the stored block into stack, removes its key from the root, and saves the rest to
        /// a temporary file opened with DeleteOnClose, so the file disappears when the caller
        /// closes contentStream.
        /// </summary>
        public static void FromPdfDoc(PDFDoc doc, out Stream contentStream, PdfSignatureStack stack)
        {
            var root = doc.GetRoot();

            var obj = root.FindObj(SignatureObjectKey);
            if (obj != null)
            {
                using (var ms = new MemoryStream(obj.GetBuffer()))
                {
                    // The drawn-flag prefix is read first; PushStream then scans backwards from
                    // the buffer's end, independent of where that read left the position.
                    var hasParseDrawedString = TryParseSignatureDrawString(stack, ms);
                    int contentLength;
                    stack.PushStream(ms, out contentLength);
                    // Without a stored flag block, a signature counts as drawn when it has both a
                    // stamp and a parent.
                    if (!hasParseDrawedString)
                    {
                        foreach (var signature in stack.Signatures)
                        {
                            stack.SetDrawed(signature.Number, signature.Stamp != null && signature.Parent != null);
                        }
                    }
                }
                // Erasing the key before the save keeps the stored block out of contentStream.
                root.Erase(SignatureObjectKey);
            }
            // Applies flags that were recorded before their signatures were pushed, when SetDrawed
            // could not yet reach those signatures.
            InitSignaturesDrawedProperty(stack);
            var tempFile = Path.GetTempFileName();
            doc.Save(tempFile, SDFDoc.SaveOptions.e_compatibility);
            contentStream = new FileStream(tempFile, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.DeleteOnClose);
        }

        private static bool TryParseSignatureDrawString(PdfSignatureStack stack, MemoryStream ms)
        {
            var orgPosition = ms.Position;
            // Reads the magic and the Int32 length together; BitConverter uses machine byte order,
            // as WriteToStream does.
            var magicStringBytes = new byte[DrawMagicString.Length + 4];
            if (ms.Read(magicStringBytes, 0, magicStringBytes.Length) ==  magicStringBytes.Length &&
                Encoding.UTF8.GetString(magicStringBytes, 0, DrawMagicString.Length) == DrawMagicString)
            {
                int drawStatusStringLength;
                if ((drawStatusStringLength = BitConverter.ToInt32(magicStringBytes, DrawMagicString.Length)) > 0)
                {
                    var statusStringBuffer = new byte[drawStatusStringLength];
                    if (ms.Read(statusStringBuffer, 0, statusStringBuffer.Length) == statusStringBuffer.Length)
                    {
                        stack.LoadSignaturesDrawedString(Encoding.UTF8.GetString(statusStringBuffer));
                        return true;
                    }
                }
            }

            // On a mismatch or a short read the position is restored, so nothing is consumed.
            ms.Seek(orgPosition, SeekOrigin.Begin);
            return false;
        }

        /// <summary>
        /// 初始化Signature缓存数据，如果设置过SetDrawed函数，需要手动传入PdfSignatureStack
        /// </summary>
        /// <param name="stack"></param>
        private static void InitSignaturesDrawedProperty(PdfSignatureStack stack)
        {
            if (stack._signaturesDrawed == null)
            {
                stack._signaturesDrawed = new Dictionary<int, bool>();
            }
            else
            {
                foreach (var pair in stack._signaturesDrawed)
                {
                    var signature = stack.GetBySignatureNumber(pair.Key);
                    if (signature != null)
                    {
                        signature.IsDrawed = pair.Value;
                    }
                }
            }
        }

        /// <summary>
        /// To pdf file
        /// </summary>
        /// <param name="pdfStream">目标文件流</param>
        private void WriteToStream(Stream pdfStream)
        {
            // The DRAW magic and length are always written, even with no flags recorded.
            var magicStringBytes = Encoding.UTF8.GetBytes(DrawMagicString);
            pdfStream.Write(magicStringBytes, 0, magicStringBytes.Length);

            var drawStatusString = FormatSignaturesDrawedString();
            var drawStatusStringBytes = Encoding.UTF8.GetBytes(drawStatusString);
            var drawStatusLength = BitConverter.GetBytes(drawStatusStringBytes.Length);
            pdfStream.Write(drawStatusLength, 0, drawStatusLength.Length);

            pdfStream.Write(drawStatusStringBytes, 0, drawStatusStringBytes.Length);
            // Records are written in list order; PushStream reads them back to front and reverses
            // them, so the order survives a round trip.
            foreach (var signature in _signatures)
            {
                var bytes = signature.ToBytesWithLength();
                pdfStream.Write(bytes, 0, bytes.Length);
            }
        }
        #endregion

        public byte[] ToBytes()
        {
            using (var ms = new MemoryStream())
            {
                WriteToStream(ms);
                return ms.Length > 0 ? ms.ToArray() : null;
            }
        }

        /// <summary>
        /// Number of the first signature in list order whose area covers the point on that page, or
        /// -1.
        /// </summary>
        public int QuerySignatureUnderPoint(int pageNumber, double x, double y)
        {
            foreach (var signature in _signatures)
            {
                if (signature.IsUnderPoint(pageNumber, x, y))
                {
                    return signature.Number;
                }
            }
            return -1;
        }

        public void VerifyAllByStream(Stream s)
        {
            foreach (var pdfSignature in _signatures)
            {
                VerifySignatureStream(pdfSignature, s);
            }
        }

        /// <summary>
        /// Validation reflects the check against the document stream and SelfValidation the
        /// signature's own data; each is overwritten on every call.
        /// </summary>
        public static void VerifySignatureStream(PdfSignature signature, Stream s)
        {
            signature.Validation = signature.VerifyStream(s) ? SignatureValidation.Valid : SignatureValidation.Invalid;
            signature.SelfValidation = signature.VerifySelf() ? SignatureValidation.Valid : SignatureValidation.Invalid;
        }

        /// <summary>
        /// Removes the signature from the list only: its drawn flag and any Parent or child links
        /// to it remain.
        /// </summary>
        public void DeleteSignature(PdfSignature signature)
        {
            _signatures.Remove(signature);
        }

        /// <summary>
        /// Signatures without a stamp never count as intersecting.
        /// </summary>
        public bool HasStampIntersectWith(PdfStamp stamp)
        {
            foreach (var pdfSignature in _signatures)
            {
                if (pdfSignature.Stamp != null && pdfSignature.Stamp.IsIntersectWithRectangle(stamp))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Round-trips through the serialized form, so the clone holds newly parsed signature
        /// objects; FromStream(Stream) does not read the DRAW block, so the clone's drawn flags
        /// start empty.
        /// </summary>
        public PdfSignatureStack Clone()
        {
            using (var ms = Utility.TempStream())
            {
                WriteToStream(ms);
                return FromStream(ms);
            }
        }

        /// <summary>
        /// The key exists only for the save and is erased afterwards, leaving doc as it was.
        /// </summary>
        public void WriteToFile(PDFDoc doc, string url)
        {
            var root = doc.GetRoot();
            root.PutString(SignatureObjectKey, ToBytes());
            doc.Save(url, SDFDoc.SaveOptions.e_compatibility);
            root.Erase(SignatureObjectKey);
        }

        // pdf 签章绘制状态保存和读取
        // 未保存该数据会导致无法判断旧签章是否已经绘制到页面上
        public bool IsDrawed(int signatureNumber)
        {
            // Unknown numbers read as not drawn.
            return _signaturesDrawed != null && 
                _signaturesDrawed.ContainsKey(signatureNumber) && 
                _signaturesDrawed[signatureNumber];
        }

        /// <summary>
        /// The flag is stored even when no signature has that number yet, so
        /// InitSignaturesDrawedProperty can apply it after loading.
        /// </summary>
        public void SetDrawed(int signatureNumber, bool drawed)
        {
            if (_signaturesDrawed == null)
            {
                _signaturesDrawed = new Dictionary<int, bool>();
            }

            _signaturesDrawed[signatureNumber] = drawed;

            var signature = GetBySignatureNumber(signatureNumber);
            if (signature != null)
            {
                signature.IsDrawed = drawed;
            }
        }

        private string FormatSignaturesDrawedString()
        {
            var sb = new StringBuilder();
            foreach (var p in _signaturesDrawed)
            {
                // Produces entries such as 1:t;2:f; with one entry per recorded number.
                sb.Append(p.Key + ":" + (p.Value ? "t" : "f") + ";");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Entries without ':' or with a non-integer number are skipped, and any value starting
        /// with t means drawn: "1:t;2:x;" marks 1 drawn and 2 not drawn.
        /// </summary>
        private void LoadSignaturesDrawedString(string s)
        {
            s = s.Trim(';');
            foreach (var p in s.Split(';'))
            {
                var kv = p.Split(':');
                int signatureNumber;
                if (kv.Length >= 2 && int.TryParse(kv[0], out signatureNumber))
                {
                    SetDrawed(signatureNumber, kv[1].StartsWith("t"));
                }
            }
        }
    }

}
