using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using UKeyInfo;

namespace Gallera.Licence
{
    /// <summary>
    /// 一次打开的UKEY会话，基于 CardApi (ReadKeyDll.dll)。Dispose 时断开设备。
    /// </summary>
    public class Ukey : IDisposable
    {
        /// <summary>
        /// UKEY中保存用户注册信息的文件名。
        /// </summary>
        public const string UserInfoFileName = "UserInfo";

        /// <summary>
        /// 最近一次验证通过的用户PIN，签名时再交给设备。
        /// </summary>
        public static string lastUserPinCode;

        private readonly StringBuilder _device = new StringBuilder(128);

        public Ukey(bool throwOnError)
        {
            var handle = IntPtr.Zero;
            if (CardApi.ListHW(_device) == 0 || CardApi.ConnectDevAndBeginTransaction(_device, ref handle) == 0)
            {
                if (throwOnError) throw new ReadError(KeyErrorMessage);
                handle = IntPtr.Zero;
            }
            Handle = handle;
        }

        public IntPtr Handle { get; private set; }

        public string KeyErrorMessage =>
            string.Format("[{0:X8}]{1}", CardApi.QueryLastError(), CardApi.QueryLastErrorDetail());

        public string ReadSerialId()
        {
            var buffer = new byte[64];
            if (CardApi.GetSerialID(Handle, buffer) == 0) throw new ReadError(KeyErrorMessage);
            return Encoding.ASCII.GetString(buffer).TrimEnd('\0');
        }

        public X509Certificate2 ReadCertificate()
        {
            var cert = new byte[10 * 1024];
            var length = (uint)cert.Length;
            if (CardApi.ReadCertFromUKey(Handle, new StringBuilder(256), cert, ref length) == 0)
                throw new ReadError(KeyErrorMessage);
            Array.Resize(ref cert, (int)length);
            return new X509Certificate2(cert);
        }

        /// <summary>
        /// 读取UKEY中的注册信息文件 (XML)。
        /// </summary>
        public UserInfo ReadUserInfo()
        {
            uint length = 0;
            if (CardApi.GetFileSizeFromUKey(Handle, UserInfoFileName, ref length) == 0)
                throw new ReadError(KeyErrorMessage);
            var data = new byte[length];
            if (CardApi.ReadFileFromUKey(Handle, UserInfoFileName, data, ref length) == 0)
                throw new ReadError(KeyErrorMessage);
            try
            {
                return global::RegisterInformationV2.RegisterInformationV2.FromXml(Encoding.UTF8.GetString(data, 0, (int)length));
            }
            catch (Exception ex)
            {
                throw new RegisterInformationParseException(ex.Message, ex);
            }
        }

        public byte[] ReadImageBytes()
        {
            var buffer = new byte[1024000];
            uint length = (uint)buffer.Length;
            if (!CardApi.GetPicfromKey(buffer, ref length, lastUserPinCode) || length == 0)
                throw new ReadError("UKEY中没有印章图片");
            Array.Resize(ref buffer, (int)length);
            return buffer;
        }

        public Bitmap ReadBitmap()
        {
            return new Bitmap(new MemoryStream(ReadImageBytes()));
        }

        /// <summary>
        /// 检查UKEY已连接且带有可读的证书。
        /// </summary>
        public void Validate()
        {
            if (Handle == IntPtr.Zero) throw new ReadError("UKEY未连接");
            ReadCertificate();
        }

        public void Dispose()
        {
            if (Handle != IntPtr.Zero) CardApi.DisconnectDevAndRelease(Handle);
            Handle = IntPtr.Zero;
        }

        /// <summary>
        /// 弹出PIN对话框，在UKEY上验证，通过后记入 lastUserPinCode。
        /// </summary>
        public static bool TriggerPassword(X509Certificate2 certificate)
        {
            using (var form = new Form { Text = "UKEY密码", Width = 320, Height = 140, StartPosition = FormStartPosition.CenterScreen })
            {
                var label = new Label { Text = certificate.GetNameInfo(X509NameType.SimpleName, false), Left = 10, Top = 10, Width = 290 };
                var box = new TextBox { PasswordChar = '*', Left = 10, Top = 35, Width = 200 };
                var ok = new Button { Text = "确定", Left = 220, Top = 33, DialogResult = DialogResult.OK };
                form.Controls.AddRange(new Control[] { label, box, ok });
                form.AcceptButton = ok;
                if (form.ShowDialog() != DialogResult.OK) return false;
                using (var ukey = new Ukey(false))
                {
                    uint retry = 0;
                    if (ukey.Handle == IntPtr.Zero || CardApi.VerifyUserPincode(ukey.Handle, box.Text, ref retry) == 0)
                        return false;
                }
                lastUserPinCode = box.Text;
                return true;
            }
        }

        public class ReadError : Exception
        {
            public ReadError(string message) : base(message)
            {
            }
        }
    }
}
