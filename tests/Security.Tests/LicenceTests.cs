/*
 * Tests the licence layer: hex conversion in ArrayUtility, parsing the registration XML with
 * RegisterInformationV2, how GxLicence treats a signed registration and a licence from a key
 * serial, and reading a USB key through Ukey. The key tests first place a key with Keys.Insert and
 * answer the PIN dialog ahead with Dialogs.Answer, so each Ukey call finds a key and a reply
 * ready.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Gallera.Licence;
using Gx.Utility;
using Xunit;

namespace Security.Tests
{
    public class LicenceTests
    {
        private const string Registration = "<register><products><product name=\"pdf\"/><product name=\"tsa\"/></products>" +
            "<ukey><serialNumber>0A1B2C</serialNumber></ukey><user><id>7</id><name>张三</name><company>单位</company>" +
            "<position>职员</position><direction>部门</direction><extra>x</extra></user></register>";

        [Fact]
        public void HexRoundTripsAndRejectsOddLength()
        {
            // Mixed-case input parses, and ToHex writes upper case, so the round trip gives
            // 00FF10A0 rather than the input string.
            var bytes = ArrayUtility.ByteArrayFromHexString("00ff10A0");
            Assert.Equal(new byte[] { 0, 255, 16, 160 }, bytes);
            Assert.Equal("00FF10A0", ArrayUtility.ToHex(bytes));
            // Three digits cannot make whole bytes, so an odd length is refused with a
            // FormatException.
            Assert.Throws<FormatException>(() => ArrayUtility.ByteArrayFromHexString("abc"));
        }

        [Fact]
        public void FromXmlReadsTheRegistrationAndRefusesBrokenOnes()
        {
            var info = RegisterInformationV2.RegisterInformationV2.FromXml(Registration);
            Assert.Equal(new[] { "pdf", "tsa" }, info.RegisteredProducts);
            Assert.Equal("张三", info.UserName);
            Assert.Equal("部门", info.Direction);
            // The serialNumber text 0A1B2C is read as hex, two digits a byte, giving 0x0A, 0x1B,
            // 0x2C.
            Assert.Equal(new byte[] { 0x0A, 0x1B, 0x2C }, info.SerialID);
            Assert.Throws<System.Xml.XmlException>(() => RegisterInformationV2.RegisterInformationV2.FromXml("<register>"));
            // A missing user field is named in the exception message, which is what the Contains
            // check relies on.
            var noUser = Assert.ThrowsAny<Exception>(() => RegisterInformationV2.RegisterInformationV2.FromXml(Registration.Replace("<name>张三</name>", "")));
            Assert.Contains("name", noUser.Message);
        }

        [Fact]
        public void SignedRegistrationIsNeverValidWithoutTheProviderKey()
        {
            // The registration is encoded as UTF-8, written as hex text, and that text is passed
            // as ASCII bytes, matching RegisterInformationFormat.Hex.
            var hex = Encoding.ASCII.GetBytes(ArrayUtility.ToHex(Encoding.UTF8.GetBytes(Registration)));
            var licence = new GxLicence(null, hex, new byte[128], RegisterInformationFormat.Hex, ValidateOptions.EntryProviderPublicKey);
            // The owner is parsed even though the licence is not valid, and an invalid licence
            // grants no product.
            Assert.Equal("张三", licence.Owner.UserName);
            Assert.False(licence.IsValid);
            Assert.False(licence.SupportProduct("pdf"));
            Assert.Throws<RegisterInformationParseException>(() => new GxLicence(null, hex, new byte[128], RegisterInformationFormat.Hex,
                ValidateOptions.EntryProviderPublicKey | ValidateOptions.ThrowInvalid));
            // Text that is not hex fails with a parse exception even under NoThrow, so that option
            // does not cover unreadable input.
            Assert.Throws<RegisterInformationParseException>(() => new GxLicence(null, Encoding.ASCII.GetBytes("zz"), null, RegisterInformationFormat.Hex, ValidateOptions.NoThrow));
        }

        [Fact]
        public void KeyLicenceGrantsPdfOnly()
        {
            var licence = new GxLicence("0A1B", new OwnerInformation { UserName = "u" });
            // A licence made from a key serial grants the PDF product but not the TSA one, and
            // with a null serial it grants nothing.
            Assert.True(licence.SupportProduct(GxProducts.PdfProductId));
            Assert.False(licence.SupportProduct(GxProducts.TsaProductId));
            Assert.False(new GxLicence(null, new OwnerInformation()).SupportProduct("pdf"));
        }

        [Fact]
        public void UkeyReadsWhatTheKeyHolds()
        {
            var dir = Keys.Insert("rsa");
            using (var ukey = new Ukey(true))
            {
                Assert.Equal(File.ReadAllText(Path.Combine(dir, "serial")).Trim(), ukey.ReadSerialId());
                Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "sign.der")), ukey.ReadCertificate().RawData);
                Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "seal.png")), ukey.ReadImageBytes());
                Assert.Equal(200, ukey.ReadBitmap().Width);
                Assert.Equal("测试用户", ukey.ReadUserInfo().UserName);
                ukey.Validate();
            }
            // Replacing the user-info file with an empty register element makes ReadUserInfo on a
            // newly opened key throw a parse exception.
            File.WriteAllText(Path.Combine(dir, "files", Ukey.UserInfoFileName), "<register/>");
            using (var ukey = new Ukey(true))
                Assert.Throws<RegisterInformationParseException>(() => ukey.ReadUserInfo());
            Keys.Pull();
            // With the key pulled, opening with true throws ReadError, while opening with false
            // gives an object whose Handle is zero.
            Assert.Throws<Ukey.ReadError>(() => new Ukey(true));
            Assert.Equal(IntPtr.Zero, new Ukey(false).Handle);
        }

        [Fact]
        public void TriggerPasswordChecksThePinOnTheKey()
        {
            var dir = Keys.Insert("rsa");
            var cert = new X509Certificate2(Path.Combine(dir, "sign.der"));
            Dialogs.Answer("wrong");
            // One wrong PIN returns false and leaves the key's retries file at 9.
            Assert.False(Ukey.TriggerPassword(cert));
            Assert.Equal("9", File.ReadAllText(Path.Combine(dir, "retries")).Trim());
            Dialogs.Answer(Keys.Pin);
            Assert.True(Ukey.TriggerPassword(cert));
            Assert.Equal(Keys.Pin, Ukey.lastUserPinCode);
            Dialogs.Answer(null, System.Windows.Forms.DialogResult.Cancel);
            Assert.False(Ukey.TriggerPassword(cert));
        }
    }
}
