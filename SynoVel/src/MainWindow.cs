/*
 * ActiveX user control whose COM registration is written by hand. When the assembly is registered
 * for COM, Register records the class under its CLSID and ProgId in HKEY_CLASSES_ROOT, so hosts
 * can create it through the .NET runtime.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace XdPdfSigner
{
    /// <summary>
    /// 签章控件 (ActiveX)
    /// </summary>
    [ComVisible(true)]
    [Guid("6B1E0C54-7F0A-4C53-9E5B-3C2F2E8A4D71")]
    [ProgId("XdPdfSigner.MainWindow")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class MainWindow : UserControl
    {
        /// <summary>
        /// 在 HKEY_CLASSES_ROOT 下写入控件的 COM 注册信息。
        /// </summary>
        [ComRegisterFunction]
        public static void Register(Type type)
        {
            // The "B" format gives the GUID in braces, upper-cased here.
            var clsid = type.GUID.ToString("B").ToUpperInvariant();
            var progId = Marshal.GenerateProgIdForType(type);
            using (var key = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + clsid))
            {
                key.SetValue(null, type.FullName);
                using (var server = key.CreateSubKey("InprocServer32"))
                {
                    // mscoree.dll is the runtime shim that loads the assembly named below;
                    // CodeBase lets it be found by file path.
                    server.SetValue(null, "mscoree.dll");
                    server.SetValue("ThreadingModel", "Apartment");
                    server.SetValue("Class", type.FullName);
                    server.SetValue("Assembly", type.Assembly.FullName);
                    server.SetValue("RuntimeVersion", type.Assembly.ImageRuntimeVersion);
                    server.SetValue("CodeBase", type.Assembly.CodeBase);
                }
                using (var id = key.CreateSubKey("ProgId"))
                    id.SetValue(null, progId);
                // An empty Control subkey marks the class as an ActiveX control.
                key.CreateSubKey("Control").Close();
            }
            // The ProgId key points back to the CLSID so the control can be found by name.
            using (var key = Registry.ClassesRoot.CreateSubKey(progId))
            {
                key.SetValue(null, type.FullName);
                using (var id = key.CreateSubKey("CLSID"))
                    id.SetValue(null, clsid);
            }
        }
    }
}
