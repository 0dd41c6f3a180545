/*
 * Tests the SynoVel signing components against a simulated key and scripted dialogs. `Keys.Insert`
 * and `Keys.Pull` add and remove the key. `Dialogs.Answer` queues the reply for the next file or
 * prompt dialog. Environment variables such as `GX_UKEY_DIR`, `GX_SEAL_DIR` and `GX_TSA_DIR` point
 * components at temporary folders. Several tests reach into Windows Forms controls by name or by
 * reflection to drive the handwriting pad and the selection dialog. The registry test deletes the
 * configuration key before and after itself so that defaults are observed fresh.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Gallera.Licence;
using Microsoft.Win32;
using SynoVel;
using SynoVel.Configuration;
using SynoVel.Providers;
using SynoVel.Tsa;
using Xunit;

namespace Security.Tests
{
    public class SynoVelTests
    {
        [Fact]
        public void UkeyCheckerAndUkeyInformationReadTheKey()
        {
            var key = Keys.Insert("rsa");
            Assert.True(new UkeyChecker().IsUkeyAvailable());
            var info = new UkeyInformation();
            Assert.Equal(Error.Ok, info.LoadAll());
            Assert.True(info.Loaded);
            Assert.Equal(File.ReadAllBytes(Path.Combine(key, "sign.der")), info.CertificateBytes);
            Assert.Equal("测试用户", info.UserInformation.UserName);
            Assert.Equal("GX Test CA (rsa)", info.UserInformation.Ca);
            Assert.Equal(200, info.Bitmap.Width);
            // After the key is pulled, detection fails and loading a certificate reports
            // `ReadUkeyError`, until `GX_UKEY_DIR` redirects lookup to the saved key directory.
            Keys.Pull();
            Assert.False(new UkeyChecker().IsUkeyAvailable());
            var pulled = new UkeyInformation();
            Assert.Equal(Error.ReadUkeyError, pulled.LoadCertificate());
            Environment.SetEnvironmentVariable("GX_UKEY_DIR", key);
            Assert.Equal(Error.Ok, pulled.LoadCertificate());
            // `LastError` follows the most recent load, so it reads Ok after the successful retry.
            Assert.Equal(Error.Ok, pulled.LastError);
        }

        [Fact]
        public void HostInformationComesFromThisMachine()
        {
            var host = new HostInformation();
            host.LoadFromSystem();
            Assert.Equal(System.Net.Dns.GetHostName(), host.HostName);
            Assert.NotEmpty(host.CpuIds);
            // Each CPU id must be exactly 16 uppercase hex digits.
            Assert.Matches("^[0-9A-F]{16}$", host.CpuIds[0]);
            Assert.False(string.IsNullOrEmpty(host.MainboardId));
            var again = new HostInformation();
            again.LoadFromSystem();
            // Two independent loads on the same machine must compare equal and hash alike.
            Assert.True(host.Equals(again) && host.GetHashCode() == again.GetHashCode());
        }

        [Fact]
        public void ProvidersAreMadeByNameAndKeyProvidersReadTheKey()
        {
            var key = Keys.Insert("rsa");
            var factory = new SignatureProviderFactory();
            // Provider names combine a bitmap source and a certificate source with `+`; a bare
            // `hnca` has no certificate part and throws.
            Assert.IsType<SignatureProvider>(factory.CreateProvider("hnca+ukey"));
            var softProvider = factory.CreateProvider("valrelor+soft");
            // Cancelling the file dialog during `LoadAll` still counts as Ok for the soft
            // provider.
            Dialogs.Answer(null, DialogResult.Cancel);
            Assert.Equal(Error.Ok, softProvider.LoadAll());
            Assert.Throws<Exception>(() => factory.CreateProvider("hnca"));
            Assert.Null(new ProvidersFactory().CreateBitmapProvider("none"));
            Assert.Null(new ProvidersFactory().CreateDateTimeProvider("Tsa"));
            factory.SetProductKey("product-key");
            Assert.Equal("product-key", SynoVel.Helper.GlobalContext.ProductKey);

            var certificate = new X509Certificate2(Path.Combine(key, "sign.der"));
            var user = new UserInformation { Owner = new OwnerInformation(), Certificate = certificate };
            var seal = File.ReadAllBytes(Path.Combine(key, "seal.png"));
            // Both named bitmap sources must return exactly the bytes of the key's `seal.png`.
            foreach (var name in new[] { "hnca", "valrelor" })
            {
                var bitmaps = factory.CreateBitmapProvider(name);
                Assert.Equal(Error.Ok, bitmaps.Load(user));
                Assert.Equal(seal, bitmaps.StampImage.Bytes);
            }
            var soft = factory.CreateCeritificateProvider("soft");
            Dialogs.Answer(null, DialogResult.Cancel);
            Assert.Equal(Error.Ok, soft.Load());
            var notPkcs12 = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".gxcf");
            // Writes a 20-byte file that cannot parse as PKCS#12, so `Load` must throw.
            File.WriteAllBytes(notPkcs12, BitConverter.GetBytes(4UL).Concat(new byte[12]).ToArray());
            Dialogs.Answer(notPkcs12);
            Assert.ThrowsAny<Exception>(() => soft.Load());
            // Opening with `FileShare.None` succeeds only if the failed load released its handle
            // on the file.
            File.Open(notPkcs12, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            Assert.Null(soft.Licence);
            var ukey = factory.CreateCeritificateProvider("ukey");
            Assert.Equal(Error.ReadUkeyError, ukey.Load());
            // Without a product licence on the key, the ukey certificate provider fails with this
            // detail text and leaves `Licence` null.
            Assert.Equal("UKEY不包含该产品授权", ukey.LastErrorDetail);
            Assert.Null(ukey.Licence);
        }

        [Fact]
        public void LocalAndHandProvidersTakeWhatThePersonGives()
        {
            var local = new SignatureProviderFactory().CreateBitmapProvider("local");
            // The local provider loads whatever image file the dialog returns, and cancelling maps
            // to `OperationCanceled`.
            Dialogs.Answer(Path.Combine(Keys.Repository, "tests/Security.Tests/seal.png"));
            Assert.Equal(Error.Ok, local.Load(null));
            Assert.Equal(64, local.StampImage.ToBitmap().Width);
            Dialogs.Answer(null, DialogResult.Cancel);
            Assert.Equal(Error.OperationCanceled, local.Load(null));

            var hand = new SignatureProviderFactory().CreateBitmapProvider("hand");
            System.Threading.Timer timer = null;
            // Polls after 300 ms and then every 100 ms until a visible `HandwriteForm` exists,
            // because `hand.Load` blocks while that form is shown. The timer disposes itself so
            // the stroke is drawn once, and the form's UI thread runs it through `BeginInvoke`.
            timer = new System.Threading.Timer(_ =>
            {
                var form = Application.OpenForms.OfType<HandwriteForm>().FirstOrDefault(f => f.Visible);
                if (form == null) return;
                timer.Dispose();
                form.BeginInvoke((Action)(() =>
                {
                    var pad = form.Controls.OfType<AxHWPenSignLib.AxHWPenSign>().Single();
                    var ok = form.Controls.OfType<Button>().First(b => b.Text.Contains("确"));
                    // Button down at (20,20), two moves and button up at (220,30) draw one stroke
                    // across the pad before the confirm button is clicked.
                    foreach (var msg in new[] { (0x201, 20, 20), (0x200, 120, 60), (0x200, 220, 30), (0x202, 220, 30) })
                        SendMouse(pad, msg.Item1, msg.Item2, msg.Item3);
                    ok.PerformClick();
                }));
            }, null, 300, 100);
            Assert.Equal(Error.Ok, hand.Load(null));
            var drawn = hand.StampImage.ToBitmap();
            // The stamp image is expected to be cut down to the stroke's extent, between 150 and
            // 260 pixels wide.
            Assert.InRange(drawn.Width, 150, 260);
            using (var band = new Bitmap(40, 40))
            {
                // A single black column from y=5 to y=34 on a blank 40×40 bitmap must crop to
                // 1×30, so `CutEdge` trims every empty edge.
                for (var y = 5; y < 35; y++) band.SetPixel(7, y, Color.Black);
                Assert.Equal(new Size(1, 30), SynoVel.Helper.ImageUtility.CutEdge(band).Size);
            }
        }

        /// <summary>
        /// Maps the Windows mouse message numbers 0x201, 0x200 and 0x202 to `OnMouseDown`,
        /// `OnMouseMove` and `OnMouseUp`. These are protected members of `Control`, so they are
        /// found with non-public binding and invoked by reflection.
        /// </summary>
        private static void SendMouse(Control control, int message, int x, int y)
        {
            var button = message == 0x202 ? MouseButtons.None : MouseButtons.Left;
            var args = new MouseEventArgs(MouseButtons.Left, 1, x, y, 0);
            var method = message == 0x201 ? "OnMouseDown" : message == 0x200 ? "OnMouseMove" : "OnMouseUp";
            typeof(Control).GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(control, new object[] { args });
        }

        [Fact]
        public void SelectBitmapDialogListsAndShowsTheSealsOfTheFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(Keys.Repository, "tests/Security.Tests/seal.png"), Path.Combine(folder, "S001.png"));
            Environment.SetEnvironmentVariable("GX_SEAL_DIR", folder);
            using (var dialog = new SelectBitmapDialog(new hncaSignServer.SignServer(), "0A1B"))
            {
                string[] listed = null;
                // The handler runs through `BeginInvoke` so the list is filled by the time it is
                // read. It selects the first seal and presses OK, which ends `ShowDialog`.
                dialog.Shown += (s, e) => dialog.BeginInvoke((Action)(() =>
                {
                    var list = dialog.Controls.Find("listBoxIds", true).OfType<ListBox>().Single();
                    listed = list.Items.Cast<string>().ToArray();
                    list.SelectedIndex = 0;
                    dialog.Controls.OfType<Button>().First(b => b.Name == "buttonOk").PerformClick();
                }));
                Assert.True(dialog.ShowDialog() == DialogResult.OK, dialog.Exception?.ToString());
                // List entries are the seal file names without their extension.
                Assert.Equal(new[] { "S001" }, listed);
                Assert.Equal(64, dialog.Bitmap.Width);
            }
        }

        [Fact]
        public void ConfigurationDefaultsLiveInTheRegistry()
        {
            // Deleting the key first ensures the signer writes and reports its defaults, such as
            // bitmap source `hnca` and certificate source `ukey`.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\" + RegistryConfiguration.RegistryKeyString, false);
            var signer = new PdfSigner();
            Assert.Equal("hnca", signer.Configuration.Query(PdfSigner.BitmapSourceConfigKey));
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\" + RegistryConfiguration.RegistryKeyString))
                Assert.Equal("ukey", key.GetValue(PdfSigner.CertificiateSourceConfigKey));
            Assert.Equal(SignatureTransparentMode.Overlay, signer.TransparentMode);
            Assert.True(signer.ShowTransparentSignature);
            // The stored text `true` reads back as `Underlay`. Setting the property writes the
            // enum name, and an unrecognised value falls back to `Overlay`.
            signer.Configuration.Set(PdfSigner.TransparentModeConfigKey, "true");
            Assert.Equal(SignatureTransparentMode.Underlay, signer.TransparentMode);
            signer.TransparentMode = SignatureTransparentMode.Overlay;
            Assert.Equal("Overlay", signer.Configuration.Query(PdfSigner.TransparentModeConfigKey));
            signer.Configuration.Set(PdfSigner.TransparentModeConfigKey, "sideways");
            Assert.Equal(SignatureTransparentMode.Overlay, signer.TransparentMode);
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\" + RegistryConfiguration.RegistryKeyString))
                key.SetValue("Bad", 1);
            var broken = new RegistryConfiguration();
            Assert.Equal(Error.ConfigNotValid, broken.Load(null));
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\" + RegistryConfiguration.RegistryKeyString, false);
        }

        [Fact]
        public void TimeStampProviderNeedsAValidTsaLicence()
        {
            var provider = new GxTsaDateTimeProvider { Configuration = new PdfSigner().Configuration };
            var registration = Encoding.ASCII.GetBytes(Gx.Utility.ArrayUtility.ToHex(Encoding.UTF8.GetBytes(
                "<r><products><p name=\"tsa\"/></products><ukey><serialNumber>01</serialNumber></ukey><user><id>1</id><name>n</name><company>c</company><position>p</position><direction>d</direction><extra>e</extra></user></r>")));
            // A registration with a blank 256-byte signature block must fail validation. A licence
            // built only from a serial and an owner validates but lacks the `tsa` product.
            provider.Licence = new GxLicence(null, registration, new byte[256], RegisterInformationFormat.Hex, ValidateOptions.EntryProviderPublicKey);
            Assert.Equal(Error.LicenceNotValid, provider.Load(new PdfSigner()));
            provider.Licence = new GxLicence("01", new OwnerInformation());
            Assert.Equal(Error.NoProductLicence, provider.Load(new PdfSigner()));
        }

        [Fact]
        public void TimeStampVerifiesItsFileAndFailsAChangedOne()
        {
            var tsaDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tsaDir);
            // `users.txt` holds one `user:password` line that the time-stamp service logs in
            // against.
            File.WriteAllText(Path.Combine(tsaDir, "users.txt"), "tsa-user:tsa-pass\n");
            Environment.SetEnvironmentVariable("GX_TSA_DIR", tsaDir);
            var file = Pdf.Make();
            string token;
            using (var host = new TsaHostForm())
            {
                var client = host.TsaActiveX;
                Assert.Equal(0, client.SetSystemParameter("localhost", 8080, 443));
                Assert.Equal(3, client.LoginByUsername("tsa-user", ""));
                Assert.Equal(6, client.LoginByUsername("tsa-user", "wrong"));
                // Before a successful login, creating a response yields an empty string and a
                // non-zero last error.
                Assert.Equal("", client.SOF_CreateTimeStampResponse(client.SOF_CreateTimeStampRequest(file)));
                Assert.Equal(0x0B000409, client.SOF_GetLastError());
                Assert.Equal(0, client.LoginByUsername("tsa-user", "tsa-pass"));
                token = client.SOF_CreateTimeStampResponse(client.SOF_CreateTimeStampRequest(file));
                Assert.Equal(0, client.SOF_GetLastError());
            }
            var tsa = new GxTsa();
            Assert.Equal(Error.Ok, tsa.Load(Encoding.UTF8.GetBytes(token)));
            Assert.Equal("SHA-256", tsa.HashAlgorithm);
            Assert.Contains("GX Time Stamp Authority", tsa.GetCertInfo(0, null));
            // The signing time must fall within five minutes before and one minute after the test
            // run.
            Assert.InRange(DateTime.Parse(tsa.SignDateTime), DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(1));
            Assert.Equal(Error.Ok, tsa.Verify(file));
            // Appending to the signed PDF changes its hash, so verification must then fail with
            // `GxTsaError`.
            File.AppendAllText(file, "%changed");
            Assert.Equal(Error.GxTsaError, tsa.Verify(file));
        }
    }
}
