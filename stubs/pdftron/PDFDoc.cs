// Stand-in for the PDFNet SDK (pdftron): only the PDFDoc, SDFDoc and Obj members SynoVel calls,
// handed on to PDFsharp. A string object holds its bytes one to a character (raw encoding).

using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using System.Reflection;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Advanced;
using pdftron.SDF;

namespace pdftron.PDF
{
    public class PDFDoc : IDisposable
    {
        private readonly PdfDocument _document;

        // Opened read-only: PDFsharp's Modify mode stamps a new modification date into /Info and renumbers on every open.
        public PDFDoc(string path)
        {
            _document = PdfReader.Open(path, PdfDocumentOpenMode.ReadOnly);
        }

        public PDFDoc(Stream stream)
        {
            _document = PdfReader.Open(stream, PdfDocumentOpenMode.ReadOnly);
        }

        public Obj GetRoot()
        {
            return new Obj(() => _document.Internals.Catalog);
        }

        /// <summary>
        /// Writes the objects the trailer's /Root and /Info reach, numbered 1..n in the order they are reached, with
        /// their cross-reference table, so the same document always gives the same bytes however it was numbered when
        /// read (PDFsharp's own Save stamps new ids and dates each time).
        /// </summary>
        public void Save(string path, SDFDoc.SaveOptions options)
        {
            var trailer = (PdfDictionary)typeof(PdfDocument).GetProperty("Trailer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_document);
            var info = trailer.Elements.GetReference("/Info")?.Value;
            var objects = _document.Internals.GetClosure(_document.Internals.Catalog)
                .Concat(info == null ? new PdfObject[0] : _document.Internals.GetClosure(info)).Distinct().ToList();
            for (var i = 0; i < objects.Count; i++)
                objects[i].Reference.ObjectID = new PdfObjectID(i + 1);
            var table = new StringBuilder(string.Format("xref\n0 {0}\n0000000000 65535 f \n", objects.Count + 1));
            using (var file = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                Write(file, string.Format("%PDF-{0}.{1}\n", _document.Version / 10, _document.Version % 10));
                foreach (var obj in objects)
                {
                    table.AppendFormat("{0:D10} 00000 n \n", file.Position);
                    _document.Internals.WriteObject(file, obj);
                }
                table.AppendFormat("trailer\n<</Size {0}/Root 1 0 R{1}>>\nstartxref\n{2}\n%%EOF\n", objects.Count + 1,
                    info == null ? "" : string.Format("/Info {0} 0 R", objects.IndexOf(info) + 1), file.Position);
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
