using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Gallera.Licence;
using Gx.Utility;
using pdftron.PDF;
using pdftron.SDF;
using SynoVel;
using SynoVel.Providers;
using Xunit;

namespace Security.Tests
{
    public class SigningTests
    {
        /// <summary>What PdfSigner.Sign does once the licence check has passed, on the key now inserted.</summary>
        internal static string SignBehindTheCheck(string pdf, string keyDir, Action<IStamp> place = null)
        {
            var signer = new PdfSigner();
            Assert.Equal(Error.Ok, signer.Open(pdf, null, null));
            var stamp = signer.CreateStamp();
            stamp.PageNumber = 1; stamp.Left = 10; stamp.Bottom = 10; stamp.Width = 20; stamp.Height = 20;
            place?.Invoke(stamp);
            var pdfStamp = ((Stamp)stamp).PdfStamp;
            pdfStamp.StampImage = new StampImage(File.ReadAllBytes(Path.Combine(keyDir, "seal.png")));
            var cert = CertificateUtility.FindCertificate(new X509Certificate2(Path.Combine(keyDir, "sign.der")));
            Dialogs.Answer(Keys.Pin);
            Assert.True(Ukey.TriggerPassword(cert));
            var time = new LocalDateTimeProvider();
            Assert.Equal(Error.Ok, time.Load(signer));
            using (var ukey = new Ukey(true))
            {
                var doc = new PDFDoc(pdf);
                var stack = PdfSignatureStack.FromPdfDoc(doc, out var content);
                Assert.NotNull(stack.VerifyHashPush(cert, PdfSignature.ComputeHash(content), pdfStamp, ukey.ReadUserInfo(), time.Value));
                content.Dispose();
                var signed = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
                stack.WriteToFile(doc, signed);
                signer.Close();
                return signed;
            }
        }

        [Fact]
        public void SignedFileIsReadAndVerifiedOnOpen()
        {
            var key = Keys.Insert("rsa");
            var signed = SignBehindTheCheck(Pdf.Make(), key);
            var signer = new PdfSigner();
            Assert.Equal(Error.Ok, signer.Open(signed, null, null));
            var signature = signer.GetSignatures().Single();
            Assert.Equal(SignatureState.Valid, signature.Validation);
            Assert.Equal("测试用户", signature.UserInformation.UserName);
            signer.Close();
        }
    }
}
