using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SynoVel;
using Xunit;

namespace Security.Tests
{
    public class PdfSignerTests
    {
        private static void ReadsOneValidSignature(byte[] pdf)
        {
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, pdf);
            var signer = new PdfSigner();
            Assert.Equal(Error.Ok, signer.Open(path, null, null));
            Assert.Equal(SignatureState.Valid, signer.GetSignatures().Single().Validation);
            signer.Close();
        }

        [Fact]
        public void OpensSavesExportsAndCloses()
        {
            var pdf = Pdf.Make();
            var signer = new PdfSigner();
            Assert.Equal(Error.FileNotOpened, signer.Save(pdf + ".copy", null, null));
            Assert.Equal(Error.Ok, signer.Open(pdf, null, null));
            Assert.True(signer.IsOpened());
            var original = Path.GetTempFileName();
            Assert.Equal(Error.Ok, signer.ExportOriginalFile(original));
            Assert.Equal(SHA1.Create().ComputeHash(File.ReadAllBytes(original)), signer.ContentHash);
            Assert.Equal(Convert.ToBase64String(signer.ContentHash), signer.ContentHashBase64);
            Assert.Equal(Error.Ok, signer.Save(pdf + ".copy", null, null));
            Assert.Equal(Error.Ok, signer.Close());
            Assert.False(signer.IsOpened());
            Assert.Equal(Error.Ok, signer.Open(pdf + ".copy", null, null));
            Assert.Equal(0, signer.SignatureCount);
            Assert.Contains("Hello", Encoding.ASCII.GetString(File.ReadAllBytes(pdf + ".copy")));
            Assert.Equal(Error.FileNotFound, signer.Open(pdf + ".none", null, null));
        }

        [Fact]
        public void OpensFromHttpAndSavesAndPostsBack()
        {
            var key = Keys.Insert("rsa");
            using (var peer = new HttpPeer { Served = File.ReadAllBytes(SigningTests.SignBehindTheCheck(Pdf.Make("Remote"), key)) })
            {
                var signer = new PdfSigner();
                Assert.Equal(Error.Ok, signer.Open(peer.Url + "doc.pdf", null, null));
                Assert.Equal(Error.Ok, signer.Save(peer.Url + "upload", null, null));
                Assert.Equal("application/pdf", peer.ReceivedContentType);
                Assert.Contains("Remote", Encoding.ASCII.GetString(peer.Received));
                ReadsOneValidSignature(peer.Received);
                signer.HttpInit();
                signer.AddPostString("docId", "42");
                Assert.Equal(Error.Ok, signer.Post(peer.Url + "post", "file"));
                var form = Encoding.UTF8.GetString(peer.Received);
                Assert.Contains("name=\"docId\"", form);
                Assert.Contains("Remote", form);
                signer.Close();
            }
            Assert.Equal(Error.ConnectHttpFailed, new PdfSigner().Open("http://127.0.0.1:" + HttpPeer.FreePort() + "/x.pdf", null, null));
        }

        [Fact]
        public void OpensFromFtpAndSavesBack()
        {
            var key = Keys.Insert("rsa");
            using (var peer = new FtpPeer { Served = File.ReadAllBytes(SigningTests.SignBehindTheCheck(Pdf.Make("FtpDoc"), key)) })
            {
                var signer = new PdfSigner();
                Assert.Equal(Error.Ok, signer.Open(peer.Url, "user", "secret"));
                Assert.Equal("user", peer.User);
                Assert.Equal(Error.Ok, signer.Save(peer.Url, "user", "secret"));
                Assert.Contains("FtpDoc", Encoding.ASCII.GetString(peer.Received));
                ReadsOneValidSignature(peer.Received);
                signer.Close();
            }
        }
    }
}
