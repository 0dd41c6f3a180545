/*
 * Runs the registration tool's non-public static Main by reflection and checks that it registered
 * XdPdfSigner.MainWindow as a COM control: the success caption, the InprocServer32 class and
 * assembly values, the Control subkey and the ProgID's CLSID.
 */
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests
{
    public class OleRegisterTests
    {
        [Fact]
        public void RegistersTheSigningControl()
        {
            var main = Assembly.Load("OleRegister").GetType("OleRegister.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            Dialogs.Answer(null);
            main.Invoke(null, null);
            Assert.Equal("成功", Dialogs.LastCaption);
            // The CLSID is written in braces and in upper case, the form that the ProgID key's
            // default value is compared with.
            var clsid = typeof(XdPdfSigner.MainWindow).GUID.ToString("B").ToUpperInvariant();
            using (var server = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsid + @"\InprocServer32"))
            {
                Assert.Equal("XdPdfSigner.MainWindow", server.GetValue("Class"));
                Assert.Equal(typeof(XdPdfSigner.MainWindow).Assembly.FullName, server.GetValue("Assembly"));
            }
            using (var control = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsid + @"\Control"))
                Assert.NotNull(control);
            using (var progId = Registry.ClassesRoot.OpenSubKey(@"XdPdfSigner.MainWindow\CLSID"))
                Assert.Equal(clsid, progId.GetValue(null));
        }
    }
}
