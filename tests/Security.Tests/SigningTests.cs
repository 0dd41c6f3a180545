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
        public void KeyWithoutTheProductStopsEverySigningJob()
        {
            Keys.Insert("rsa");
            var pdf = Pdf.Make();
            var signer = new PdfSigner();
            Assert.Equal(Error.Ok, signer.Open(pdf, null, null));
            Assert.Equal(Error.ReadUkeyError, signer.LoadUkey());
            Assert.Equal("UKEY不包含该产品授权", signer.LastErrorDetail);
            Assert.NotEqual(Error.Ok, signer.SingleSign(1, 10, 10, 20, 20));
            Assert.NotEqual(Error.Ok, signer.MultiSign(new[] { 1 }, 10, 10, 20, 20));
            Assert.NotEqual(Error.Ok, signer.CrossSign(new[] { 1 }, 20, 20, CrossSignMode.Left, 50, 50, 50));
            Assert.Equal(Error.ReadUkeyError, signer.SignExport());
            Assert.Equal(0, signer.SignatureCount);
        }

        [Fact]
        public void SignedFileIsVerifiedOnOpenAndAChangeShows()
        {
            var key = Keys.Insert("rsa");
            var signed = SignBehindTheCheck(Pdf.Make(title: "Round trip"), key);
            var signer = new PdfSigner();
            Assert.Equal(Error.Ok, signer.Open(signed, null, null));
            var signature = signer.GetSignatures().Single();
            Assert.Equal(SignatureState.Valid, signature.Validation);
            Assert.Equal(Error.Ok, signer.VerifyTimestamp(signature));
            Assert.Equal("测试用户", signature.UserInformation.UserName);
            Assert.Equal("测试单位", signature.UserInformation.Department);
            Assert.Equal(Environment.MachineName, signature.HostInformation.HostName, StringComparer.OrdinalIgnoreCase);
            Assert.Equal(20, signature.Stamp.Width);
            Assert.Contains("测试用户 sign", signature.GetCertInfo(1, null) + signature.Certificate.Subject);
            signer.Close();

            var bytes = File.ReadAllBytes(signed);
            Assert.Contains("/Title(Round trip)", System.Text.Encoding.ASCII.GetString(bytes));
            var at = System.Text.Encoding.ASCII.GetString(bytes).IndexOf("Hello", StringComparison.Ordinal);
            bytes[at] = (byte)'J';
            File.WriteAllBytes(signed, bytes);
            Assert.Equal(Error.Ok, signer.Open(signed, null, null));
            Assert.Equal(SignatureState.ContentModified, signer.GetSignatures().Single().Validation);
            Assert.Equal(Error.FileModified, signer.VerifyTimestamp(signer.GetSignatures().Single()));
        }

        [Fact]
        public void DeleteNeedsTheOriginalKeyAndThePin()
        {
            var key = Keys.Insert("rsa");
            var signer = new PdfSigner();
            Assert.Equal(Error.Ok, signer.Open(SignBehindTheCheck(Pdf.Make(), key), null, null));
            Assert.Equal(Error.SignatureNumberError, signer.Delete(7));
            Assert.Equal(Error.ReadUkeyError, signer.Delete(1));
            Assert.Equal(1, signer.SignatureCount);
        }

        [Fact]
        public void StampGeometryAndDrawnStateSurviveSaving()
        {
            var key = Keys.Insert("rsa");
            var signer = new PdfSigner();
            Assert.Equal(Error.Ok, signer.Open(SignBehindTheCheck(Pdf.Make(), key), null, null));
            Assert.Equal(1, signer.QuerySignatureUnderPoint(1, 15, 15));
            Assert.Equal(-1, signer.QuerySignatureUnderPoint(2, 15, 15));
            Assert.Equal(-1, signer.QuerySignatureUnderPoint(1, 35, 15));
            var stamp = signer.CreateStamp();
            stamp.Type = StampType.Multi; stamp.PageList = new[] { 1, 2 }; stamp.Left = 25; stamp.Bottom = 25; stamp.Width = 10; stamp.Height = 10;
            Assert.True(signer.HasStampIntersectWith(stamp));
            stamp.Left = 31;
            Assert.False(signer.HasStampIntersectWith(stamp));
            var cross = signer.CreateStamp();
            cross.Type = StampType.Cross; cross.PageList = new[] { 1, 2 };
            cross.SetStampRectangles(new[] { new CrossSignaturePart { Left = 28, Bottom = 0, Width = 5, Height = 40 }, new CrossSignaturePart { Left = 0, Width = 5, Height = 40 } });
            Assert.True(signer.HasStampIntersectWith(cross));

            Assert.False(signer.IsDrawed(1));
            signer.SetDrawed(1, true);
            var saved = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
            Assert.Equal(Error.Ok, signer.Save(saved, null, null));
            signer.Close();
            Assert.Equal(Error.Ok, signer.Open(saved, null, null));
            Assert.True(signer.IsDrawed(1));
            Assert.True(signer.GetSignature(1).IsDrawed);
            Assert.Equal(SignatureState.Valid, signer.GetSignature(1).Validation);
        }

        [Fact]
        public void ExportSigningSignsTheStackAndTheParentCoversTheRest()
        {
            var key = Keys.Insert("rsa");
            var signed = SignBehindTheCheck(Pdf.Make(), key);
            var cert = CertificateUtility.FindCertificate(new X509Certificate2(Path.Combine(key, "sign.der")));
            var time = new LocalDateTimeProvider();
            time.Load(null);
            var doc = new PDFDoc(signed);
            var stack = PdfSignatureStack.FromPdfDoc(doc, out var content);
            stack.VerifyAllByStream(content);
            using (var ukey = new Ukey(true))
                Assert.True(stack.VerifyHashPushParent(cert, PdfSignature.ComputeHash(content), ukey.ReadUserInfo(), time.Value));
            content.Dispose();
            var exported = signed + ".export.pdf";
            stack.WriteToFile(doc, exported);
            var signer = new PdfSigner();
            Assert.Equal(Error.Ok, signer.Open(exported, null, null));
            var signatures = signer.GetSignatures();
            Assert.Equal(2, signatures.Length);
            Assert.Equal(2, signatures[0].ParentSignatureNumber);
            Assert.All(signatures, s => Assert.Equal(SignatureState.Valid, s.Validation));
            Assert.False(signatures[1].CanDelete);
            Assert.True(signatures[0].CanDelete);
        }

        [Fact]
        public void CounterSignatureIsSavedAndImportedOnce()
        {
            var key = Keys.Insert("rsa");
            var pdf = Pdf.Make();
            var signer = new PdfSigner();
            Assert.Equal(Error.Ok, signer.Open(pdf, null, null));
            var cert = CertificateUtility.FindCertificate(new X509Certificate2(Path.Combine(key, "sign.der")));
            Dialogs.Answer(Keys.Pin);
            Assert.True(Ukey.TriggerPassword(cert));
            var time = new LocalDateTimeProvider();
            time.Load(signer);
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".gxsign");
            Dialogs.Answer(file);
            using (var ukey = new Ukey(true))
                CounterSignHelper.CounterSign(cert, signer.ContentHash, ((Stamp)signer.CreateStamp()).PdfStamp, ukey.ReadUserInfo(), time.Value, null);
            var bytes = File.ReadAllBytes(file);
            Assert.Equal(Error.Ok, signer.ImportCounterSignature(bytes));
            Assert.Equal(1, signer.SignatureCount);
            Assert.Equal(Error.HasSimilarSignature, signer.ImportCounterSignature(bytes));
            bytes[bytes.Length / 2] ^= 0x55;
            Assert.NotEqual(Error.Ok, signer.ImportCounterSignature(bytes));

            var other = new PdfSigner();
            other.Open(Pdf.Make("Other"), null, null);
            Assert.Equal(Error.FileModified, other.ImportCounterSignature(File.ReadAllBytes(file)));
        }

        [Fact]
        public void SignerRefusesWithoutALicencedKey()
        {
            Keys.Insert("rsa");
            var signer = new Signer { SignatureProvider = new SignatureProviderFactory().CreateProvider("hnca+ukey") };
            Assert.Equal(Error.ReadUkeyError, signer.SignatureProvider.LoadAll());
            Assert.Throws<NullReferenceException>(() => signer.Sign(new byte[20], 1));
            Assert.Equal(System.Security.Cryptography.SHA1.Create().ComputeHash(new byte[] { 1, 2 }), signer.ComputeHash(new byte[] { 1, 2 }));
        }

        [Fact]
        public void SignaturesAppendedAtTheTailAreParsed()
        {
            var key = Keys.Insert("rsa");
            var doc = new PDFDoc(SignBehindTheCheck(Pdf.Make(), key));
            var signature = PdfSignatureStack.FromPdfDoc(doc, out var content).Signatures.Single();
            var pdf = new MemoryStream();
            content.CopyTo(pdf);
            var tail = signature.ToBytesWithLength();
            Assert.Equal(tail.Length - PdfSignature.TailLength, PdfSignature.ParseTailBytes(tail.Skip(tail.Length - PdfSignature.TailLength).ToArray()));
            Assert.Equal(0, PdfSignature.ParseTailBytes(new byte[PdfSignature.TailLength]));
            var length = pdf.Length;
            pdf.Write(tail, 0, tail.Length);
            var stack = PdfSignatureStack.FromStream(pdf, out int contentLength);
            Assert.Equal(length, contentLength);
            Assert.Equal(signature.SignatureBytes, stack.Signatures.Single().SignatureBytes);
            Assert.Equal(signature.SignatureBytes, stack.Clone().Signatures.Single().SignatureBytes);
        }
    }
}
