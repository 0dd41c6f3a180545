/*
 * Obtains and checks timestamps from a TSA server through an ActiveX control hosted in a
 * short-lived TsaHostForm. Load checks the licence, configures the client from configuration keys,
 * logs in by password or by UKEY PIN, then requests a timestamp. The result is stored in Value as
 * the token's UTF-8 bytes plus its parsed time. The Verify overloads check a token against a file
 * or against a stream's text. Configuration and Licence must be set before use, and every failure
 * goes through SetLastError, with ActiveX error numbers turned into messages by GxTsaError.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Gallera.Licence;
using Gx.Utility.Debug;
using SynoVel.Configuration;
using SynoVel.Providers;
using AxTsaActiveXver4Lib;

namespace SynoVel.Tsa
{
    /// <summary>
    /// 时间戳提供器
    /// </summary>
    public class GxTsaDateTimeProvider : EnableError, IDateTimeProvider
    {
        /// <summary>
        /// InitializeClient reads the server address and both ports, and Defaults seeds them. The
        /// username, password and login-type keys are not seeded there.
        /// </summary>
        public const string ServerAddressConfigKey = "GxTsa.ServerAddrss";
        public const string ServerPortConfigKey = "GxTsa.ServerPort";
        public const string ValidationPortConfigKey = "GxTsa.ValidationPort";
        public const string UsernameConfigKey = "GxTsa.Username";
        public const string PasswordConfigKey = "GxTsa.Password";
        public const string LoginTypeConfigKey = "GxTsa.LoginType";

        private string _username;
        private string _password;
        private bool _savePassword;
        /// <summary>
        /// Load uses this value to choose between password login and UKEY login.
        /// </summary>
        private LoginType _loginType = LoginType.Password;
        /// <summary>
        /// Caches each UKEY's PIN by the key's serial ID for the lifetime of this provider
        /// instance, so the user is asked only once per key.
        /// </summary>
        private readonly Dictionary<string, string> _pinDictionary = new Dictionary<string, string>();

        private static readonly IDebugLogger _logger = Gx.Utility.Debug.DebugLogger.GetLogger();

        public Error Load(IPdfSigner pdfSigner)
        {
            // Both licence checks run before any ActiveX work and return without creating the host
            // form.
            if (!Licence.IsValid)
                return SetLastError(Error.LicenceNotValid, "许可证不合法，请确认UKEY已正确注册");
            if (!Licence.SupportProduct("tsa"))
                return SetLastError(Error.NoProductLicence, string.Format("UKEY未注册时间戳产品[{0}]使用许可", "tsa"));

            try
            {
                // Each call creates and disposes its own host form, so no client state or login
                // carries over between calls.
                using (var hostForm = new TsaHostForm())
                {
                    var tsaClient = hostForm.TsaActiveX;
                    // Each helper has already set LastError with its own message, so returning
                    // LastError passes that message on unchanged.
                    if (InitializeClient(tsaClient) != Error.Ok)
                        return LastError;

                    if (this._loginType == LoginType.Password)
                    {
                        if (LoginByUserName(tsaClient) != Error.Ok)
                            return LastError;
                    }
                    else
                    {
                        if (LoginByUkey(tsaClient) != Error.Ok)
                            return LastError;
                    }
                    if (RequestTsa(tsaClient, ((PdfSigner)pdfSigner).Content) != Error.Ok)
                        return LastError;

                    return SetLastError(Error.Ok);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed port or date parse in the helpers, becomes
                // Error.Unknown with the full exception text.
                return SetLastError(Error.Unknown, ex.ToString());
            }
        }

        public Error Verify(IPdfSigner pdfSigner, byte[] timestamp)
        {
            return Verify(((PdfSigner)pdfSigner).Content, timestamp);
        }

        public Error Verify(string filename, byte[] timestamp)
        {
            try
            {
                using (var hostForm = new TsaHostForm())
                {
                    var tsaClient = hostForm.TsaActiveX;

                    // The stored bytes are turned back into the token text with UTF-8, the reverse
                    // of how RequestTsa builds Value.Data.
                    var errorNumber = tsaClient.SOF_VerifyTimeStamp(filename, Encoding.UTF8.GetString(timestamp));
                    _logger.Log(string.Format("验证时间戳[{0:X8}]：{1}", errorNumber, filename));
                    // A nonzero result becomes Error.GxTsaError. For example, 0x0B000410 produces
                    // "验证时间戳失败: [0x0B000410] 验证不通过".
                    if (errorNumber != 0)
                        return GxTsaError(errorNumber, "验证时间戳");
                }
                return SetLastError(Error.Ok);
            }
            catch (Exception ex)
            {
                return SetLastError(Error.Unknown, ex.ToString());
            }
        }

        public Error Verify(Stream ms, byte[] timestamp)
        {
            // Reads from the stream's current position to its end. The reader is not disposed, so
            // the stream stays open, and an exception thrown here happens outside the try.
            var sr = new StreamReader(ms);
            var plainText = sr.ReadToEnd();
            try
            {
                using (var hostForm = new TsaHostForm())
                {
                    var tsaClient = hostForm.TsaActiveX;

                    var errorNumber = tsaClient.SOF_VerifyTimeStampByPlain(plainText, Encoding.UTF8.GetString(timestamp));
                    _logger.Log(string.Format("验证时间戳[{0:X8}]：{1}", errorNumber, ms));
                    if (errorNumber != 0)
                        return GxTsaError(errorNumber, "验证时间戳");
                }
                return SetLastError(Error.Ok);
            }
            catch (Exception ex)
            {
                return SetLastError(Error.Unknown, ex.ToString());
            }
        }

        private Error RequestTsa(AxTsaActiveXver4 tsaClient, string filename)
        {
            var requestString = tsaClient.SOF_CreateTimeStampRequest(filename);
            // The control reports failure through SOF_GetLastError instead of a return value, so
            // it is checked after each step.
            if (tsaClient.SOF_GetLastError() != 0)
                return GxTsaError(tsaClient.SOF_GetLastError(), "创建时间戳请求");

            var timeStampString = tsaClient.SOF_CreateTimeStampResponse(requestString);
            if (tsaClient.SOF_GetLastError() != 0)
                return GxTsaError(tsaClient.SOF_GetLastError(), "创建时间戳响应");

            // The returned text is parsed with DateTime.Parse under the current culture. If it
            // cannot be parsed, the method throws and Load's catch turns that into Error.Unknown.
            var dateTimeString = tsaClient.SOF_GetTimeStampInfo(timeStampString, 1);

            // Value is replaced only after both the request and the response succeed.
            Value = new DateTimeValue
            {
                Type = Type,
                Data = Encoding.UTF8.GetBytes(timeStampString),
                DateTime = DateTime.Parse(dateTimeString)
            };
            _logger.Log(string.Format("签发时间戳[{0:X8}]：{1}",
                 tsaClient.SOF_GetLastError(), filename));
            return SetLastError(Error.Ok);
        }

        private Error RequestTsa(AxTsaActiveXver4 tsaClient, Stream ms)
        {
            // Reads the stream as text in the same way as the stream Verify overload.
            var sr = new StreamReader(ms);
            var plainText = sr.ReadToEnd();
            var requestString = tsaClient.SOF_CreateTimeStampRequestByPlain(plainText);
            if (tsaClient.SOF_GetLastError() != 0)
                return GxTsaError(tsaClient.SOF_GetLastError(), "创建时间戳请求");

            var timeStampString = tsaClient.SOF_CreateTimeStampResponse(requestString);
            if (tsaClient.SOF_GetLastError() != 0)
                return GxTsaError(tsaClient.SOF_GetLastError(), "创建时间戳响应");

            var dateTimeString = tsaClient.SOF_GetTimeStampInfo(timeStampString, 1);

            Value = new DateTimeValue
            {
                Type = Type,
                Data = Encoding.UTF8.GetBytes(timeStampString),
                DateTime = DateTime.Parse(dateTimeString)
            };
            _logger.Log(string.Format("签发时间戳[{0:X8}]：{1}",
                tsaClient.SOF_GetLastError(), ms));
            return SetLastError(Error.Ok);
        }

        private Error LoginByUkey(AxTsaActiveXver4 tsaClient)
        {
            string ukeyPin = null;
            string serialId;
            // The UKEY is opened only to read its serial ID, and it is released before any PIN
            // prompt appears.
            using (var ukey = new Gallera.Licence.Ukey(true))
            {
                serialId = ukey.ReadSerialId();
                if (this._pinDictionary.ContainsKey(serialId))
                {
                    ukeyPin = this._pinDictionary[serialId];
                }
            }
            if (ukeyPin == null)
            {
                using (var form = new UkeyPinForm(null))
                {
                    // Cancelling the prompt returns Error.OperationCanceled and caches nothing.
                    if (form.ShowDialog() != DialogResult.OK)
                        return SetLastError(Error.OperationCanceled);
                    ukeyPin = form.Pin;
                }
            }
            var errorNumber = tsaClient.LoginByUKey(ukeyPin);
            if (errorNumber != 0)
                return GxTsaError(errorNumber, "使用UKEY登录");
            // The PIN is cached only after a successful login, so a rejected PIN is asked for
            // again next time.
            this._pinDictionary[serialId] = ukeyPin;

            return SetLastError(Error.Ok);
        }

        private Error LoginByUserName(AxTsaActiveXver4 tsaClient)
        {
            // If the username or password keys were never set, the null values from Query are
            // passed to the control as they are.
            var errorNumber = tsaClient.LoginByUsername(
                            Configuration.Query(UsernameConfigKey),
                            Configuration.Query(PasswordConfigKey));
            if (errorNumber == 0)
                return SetLastError(Error.Ok);
            return GxTsaError(errorNumber, "使用密码登录");
        }

        private Error InitializeClient(AxTsaActiveXver4 tsaClient)
        {
            // The ports are parsed with int.Parse, so a non-numeric value throws, and Load reports
            // it as Error.Unknown. The defaults are "8080" and "443".
            var errorNumber = tsaClient.SetSystemParameter(
                  Configuration.Query(ServerAddressConfigKey),
                  int.Parse(Configuration.Query(ServerPortConfigKey)),
                  int.Parse(Configuration.Query(ValidationPortConfigKey)));
            if (errorNumber == 0)
                return Error.Ok;
            return GxTsaError(errorNumber, "配置参数");
        }

        public Error GxTsaError(int errorNumber, string description)
        {
            // Argument {1}, the description, comes first in the text. For example, error 6 from
            // password login gives "使用密码登录失败: [0x00000006] 用户名或密码错误".
            return SetLastError(Error.GxTsaError,
                     string.Format("{1}失败: [0x{0:X8}] {2}", errorNumber, description, ToDescription(errorNumber)));
        }

        private static string ToDescription(int errorNumber)
        {
            switch (errorNumber)
            {
                case 0x00000000: return "成功";
                case 0x00000001: return "文件路径为空";
                case 0x00000002: return "文件打开失败";
                case 0x00000003: return "用户名或密码为空";
                case 0x00000004: return "连接服务器失败";
                case 0x00000005: return "服务器没有响应";
                case 0x00000006: return "用户名或密码错误";
                case 0x00000007: return "载入UKEY驱动文件失败";
                case 0x00000008: return "载入UKEY验证函数失败";
                case 0x00000009: return "UKEY认证失败";
                case 0x0000000A: return "载入UKEY设备列表失败";
                case 0x0000000B: return "载入UKEY设备列表函数失败";
                case 0x0000000C: return "UKEY设备列表为空";
                case 0x0000000D: return "载入UKey连接函数失败";
                case 0x0B000403: return "输入参数为空";
                case 0x0B000409: return "签发时间戳失败";
                case 0x0B000410: return "验证不通过";
                case 0x0B000419: return "不支持的参数";
            }

            // Used for every code not listed above.
            return "未知错误码";
        }

        #region IDateTimeProvider接口

        /// <summary>
        /// 获取类型
        /// </summary>
        public DateTimeType Type
        {
            // Fixed value, which RequestTsa copies into each DateTimeValue it creates.
            get { return DateTimeType.GxTsa; }
        }

        /// <summary>
        /// 获取时间戳的值
        /// </summary>
        public DateTimeValue Value { get; set; }

        public IConfiguration Configuration { get; set; }

        public GxLicence Licence { get; set; }
        #endregion
    }
}
