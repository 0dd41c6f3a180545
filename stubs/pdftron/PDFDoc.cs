// Stand-in for the PDFNet SDK (pdftron): only the PDFDoc, SDFDoc and Obj members SynoVel calls,
// handed on to PDFsharp. A string object holds its bytes one to a character (raw encoding).

using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Advanced;
using pdftron.SDF;

namespace pdftron.PDF
{
    public class PDFDoc : IDisposable
    {
        private readonly PdfDocument _document;

        public PDFDoc(string path)
        {
            _document = PdfReader.Open(path, PdfDocumentOpenMode.Modify);
        }

        public PDFDoc(Stream stream)
        {
            _document = PdfReader.Open(stream, PdfDocumentOpenMode.Modify);
        }

        public Obj GetRoot()
        {
            return new Obj(() => _document.Internals.Catalog);
        }

        /// <summary>
        /// Writes the objects the catalog reaches as they stand, with its cross-reference table, so the same document
        /// always gives the same bytes (PDFsharp's own Save stamps new ids and dates each time).
        /// </summary>
        public void Save(string path, SDFDoc.SaveOptions options)
        {
            var root = _document.Internals.Catalog;
            var objects = _document.Internals.GetClosure(root).OrderBy(PdfInternals.GetObjectNumber).ToList();
            var offsets = new Dictionary<int, long>();
            using (var file = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                Write(file, string.Format("%PDF-{0}.{1}\n", _document.Version / 10, _document.Version % 10));
                foreach (var obj in objects)
                {
                    offsets[PdfInternals.GetObjectNumber(obj)] = file.Position;
                    _document.Internals.WriteObject(file, obj);
                }
                var xref = file.Position;
                var size = offsets.Keys.DefaultIfEmpty(0).Max() + 1;
                var table = new StringBuilder(string.Format("xref\n0 {0}\n0000000000 65535 f \n", size));
                for (var number = 1; number < size; number++)
                    table.Append(offsets.TryGetValue(number, out var offset)
                        ? string.Format("{0:D10} {1:D5} n \n", offset, PdfInternals.GenerationNumber(objects.First(o => PdfInternals.GetObjectNumber(o) == number)))
                        : "0000000000 00000 f \n");
                table.AppendFormat("trailer\n<</Size {0}/Root {1} {2} R>>\nstartxref\n{3}\n%%EOF\n", size,
                    PdfInternals.GetObjectNumber(root), PdfInternals.GenerationNumber(root), xref);
                Write(file, table.ToString());
            }
        }

        private static void Write(Stream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            _document.Dispose();
        }
    }
}

namespace pdftron.SDF
{
    public class SDFDoc
    {
        public enum SaveOptions
        {
            e_incremental = 1,
            e_remove_unused = 2,
            e_hex_strings = 4,
            e_omit_xref = 8,
            e_linearized = 16,
            e_compatibility = 32
        }
    }

    public class Obj
    {
        private readonly Func<PdfItem> _item;

        internal Obj(Func<PdfItem> item)
        {
            _item = item;
        }

        private PdfDictionary Dictionary => (PdfDictionary)_item();

        public Obj FindObj(string key)
        {
            if (Dictionary.Elements["/" + key] == null) return null;
            return new Obj(() =>
            {
                var item = Dictionary.Elements["/" + key];
                return item is PdfReference reference ? reference.Value : item;
            });
        }

        public byte[] GetBuffer()
        {
            return ((PdfString)_item()).Value.Select(c => (byte)c).ToArray();
        }

        public void Erase(string key)
        {
            Dictionary.Elements.Remove("/" + key);
        }

        public Obj PutString(string key, byte[] value)
        {
            Dictionary.Elements["/" + key] = new PdfString(new string(value.Select(b => (char)b).ToArray()), PdfStringEncoding.RawEncoding);
            return FindObj(key);
        }
    }
}
