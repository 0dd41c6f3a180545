using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace LocalWebSocketService
{
    internal class DecryptHandler : WebSocketBehavior
    {
        protected override void OnMessage(MessageEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                Send(JsonConvert.SerializeObject(new { error = $"{ErrorCode.文件写入失败},无传入数据" }));
                return;
            }

            DecryptInput input = null;
            try
            {
                input = JsonConvert.DeserializeObject<DecryptInput>(e.Data);
            }
            catch (Exception ex)
            {
                Send(JsonConvert.SerializeObject(new { error = $"{ErrorCode.文件写入失败},无法解析传入数据" }));
                return;
            }

            try
            {
                var cert = SealAndCertDic.GetEncryptCert(input.CertID.ToUpper().Trim());
                if (cert == null)
                {
                    Send(JsonConvert.SerializeObject(new { error = ErrorCode.获取UKEY证书错误.ToString() }));
                    return;
                }
                var inDataBase64 = Convert.FromBase64String(input.DataBase64);
                var r = -1;
                var outData = new byte[inDataBase64.Length];
                var len = (uint)outData.Length;

                lock (Ukey.Lock)
                {
                    Ukey.AutoReset.Set();
                    r = Ukey.GX_Decrypt(cert, inDataBase64, (uint)inDataBase64.Length, input.StrPin, outData, ref len);
                    Ukey.AutoReset.Set();
                }
                if (r != 0)
                {
                    Send(JsonConvert.SerializeObject(new { error = ErrorCode.解密失败.ToString() }));
                    return;
                }
                outData = outData.Take((int)len).ToArray();
                Send(JsonConvert.SerializeObject(new { result = Convert.ToBase64String(outData), error = ErrorCode.Ok.ToString() }));
            }
            catch (Exception ex)
            {
                Send(JsonConvert.SerializeObject(new { error = ErrorCode.Unknown.ToString() }));
            }

        }


    }
    class ProductsHandler : WebSocketBehavior
    {
        protected override void OnMessage(MessageEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                Send(JsonConvert.SerializeObject(new { error = $"{ErrorCode.文件写入失败},无传入数据" }));
                return;
            }
            var cert = SealAndCertDic.GetSealAndCert(e.Data.ToUpper().Trim());
            if (cert == null)
            {
                Send(JsonConvert.SerializeObject(new { error = ErrorCode.获取UKEY证书错误.ToString() }));
                return;
            }
            try
            {
                var result = -1;
                var strBuiler = new StringBuilder(128);
                lock (Ukey.Lock)
                {
                    Ukey.AutoReset.Set();
                    result = Ukey.GX_GetProducts(cert.CertBytes, strBuiler);
                    Ukey.AutoReset.Set();
                }

                if (result != 0)
                {
                    Send(JsonConvert.SerializeObject(new { error = $"{ErrorCode.文件写入失败},错误码:{result}" }));
                    return;
                }

                Send(JsonConvert.SerializeObject(new { result = strBuiler.ToString(), error = $"{ErrorCode.Ok}" }));
            }
            catch (Exception ex)
            {
                Send(JsonConvert.SerializeObject(new { error = $"{ErrorCode.文件写入失败},错误信息:{ex.Message}" }));
            }
        }

    }

    public class RegisterUkeyReturn
    {
        public string StandardKeyBase64 { get; set; }
        public string KeyForHaitaiBase64 { get; set; }
        public List<string> SupportedProducts { get; set; }
    }

    class EncryptCertBase64Handler : WebSocketBehavior
    {
        protected override void OnMessage(MessageEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                Send(JsonConvert.SerializeObject(new SealAndCertBase64 { error = ErrorCode.文件写入失败.ToString() }));
                return;
            }
            var cert = SealAndCertDic.GetEncryptCert(e.Data.ToUpper().Trim());
            if (cert == null)
            {
                Send(JsonConvert.SerializeObject(new SealAndCertBase64 { error = ErrorCode.获取UKEY证书错误.ToString() }));
                return;
            }
            Send(JsonConvert.SerializeObject(new
            {
                error = ErrorCode.Ok.ToString(),
                result = Convert.ToBase64String(cert)
            }));
        }
    }

    class SerialIdHandler : WebSocketBehavior
    {
        protected override void OnMessage(MessageEventArgs e)
        {

            if (string.IsNullOrEmpty(e.Data))
            {
                Send(JsonConvert.SerializeObject(new { error = $"{ErrorCode.文件写入失败},无传入数据" }));
                return;
            }
            var cert = SealAndCertDic.GetSealAndCert(e.Data.ToUpper().Trim());
            if (cert == null)
            {
                Send(JsonConvert.SerializeObject(new { error = ErrorCode.获取UKEY证书错误.ToString() }));
                return;
            }
            try
            {
                var result = -1;
                var strBuiler = new StringBuilder(128);
                lock (Ukey.Lock)
                {
                    Ukey.AutoReset.Set();
                    result = Ukey.GX_GetUkeySerialID(cert.CertBytes, strBuiler);
                    Ukey.AutoReset.Set();
                }
                if (result != 0)
                {
                    Send(JsonConvert.SerializeObject(new { error = $"{ErrorCode.文件写入失败},错误码:{result}" }));
                    return;
                }

                Send(JsonConvert.SerializeObject(new { result = strBuiler.ToString(), error = $"{ErrorCode.Ok}" }));
            }
            catch (Exception ex)
            {
                Send(JsonConvert.SerializeObject(new { error = $"{ErrorCode.文件写入失败},错误信息:{ex.Message}" }));
                return;
            }
        }

    }
    class PromptPinHandler : WebSocketBehavior
    {
        protected override void OnMessage(MessageEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                Send(JsonConvert.SerializeObject(new { error = ErrorCode.文件写入失败.ToString() }));
                return;
            }
            try
            {
                var cert = SealAndCertDic.GetSealAndCert(e.Data.ToUpper().Trim());
                if (cert == null)
                {
                    Send(JsonConvert.SerializeObject(new { error = ErrorCode.获取UKEY证书错误.ToString() }));
                    return;
                }
                string strPin;
                while (true)
                {
                    strPin = PinCodeForm.GetInstance().GetPinCode();

                    if (strPin == null)
                    {
                        Send(JsonConvert.SerializeObject(new { error = ErrorCode.用户取消.ToString() }));
                        return;
                    }
                    var r = false;
                    lock (Ukey.Lock)
                    {
                        Ukey.AutoReset.Set();
                        r = Ukey.GX_VerifyUkey(cert.CertBytes, strPin);
                        Ukey.AutoReset.Set();
                    }
                    if (r)
                    {
                        break;
                    }
                    MessageBox.Show("Pin码错误,请重新输入");
                }
                Send(JsonConvert.SerializeObject(new { result = strPin, error = ErrorCode.Ok.ToString() }));
            }
            catch (Exception ex)
            {
                Send(JsonConvert.SerializeObject(new { error = ErrorCode.文件写入失败.ToString() }));
                return;
            }
        }
    }



    class AuthHandler : WebSocketBehavior
    {
        protected override void OnMessage(MessageEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                Send(JsonConvert.SerializeObject(new { error = $"{ErrorCode.文件写入失败},无传入数据" }));
                return;
            }
            AuthInput input = null;
            try
            {
                input = JsonConvert.DeserializeObject<AuthInput>(e.Data);
            }
            catch (Exception ex)
            {
                Send(JsonConvert.SerializeObject(new { error = $"{ErrorCode.文件写入失败},无法解析传入数据" }));
                return;
            }

            try
            {
                var cert = SealAndCertDic.GetSealAndCert(input.CertID.ToUpper().Trim());
                if (cert == null)
                {
                    Send(JsonConvert.SerializeObject(new { error = ErrorCode.获取UKEY证书错误.ToString() }));
                    return;
                }
                var cert2 = new System.Security.Cryptography.X509Certificates.X509Certificate2(cert.CertBytes);
                byte[] hashBytes = null;

                if (cert2.SignatureAlgorithm.FriendlyName?.ToUpper().Contains("RSA") ?? false)
                {
                    var sha1Obj = System.Security.Cryptography.SHA1.Create();
                    hashBytes = sha1Obj.ComputeHash(Encoding.UTF8.GetBytes(input.ConnectionId));
                }
                else if (cert2.SignatureAlgorithm.Value == "1.2.156.10197.1.501")
                {
                    hashBytes = SMToolClass.GetSM3(Encoding.UTF8.GetBytes(input.ConnectionId), cert.CertBytes);
                }
                else
                {
                    Send(JsonConvert.SerializeObject(new { error = ErrorCode.不支持的算法.ToString() }));
                    return;
                }

                var signdata = new byte[1024];
                var signdataLen = signdata.Length;

                var result = 0;
                lock (Ukey.Lock)
                {
                    Ukey.AutoReset.Set();
                    result = Ukey.GX_Sign(cert.CertBytes, input.StrPin, hashBytes, hashBytes.Length, signdata, ref signdataLen);
                    Ukey.AutoReset.Set();
                }
                if (result == 10017)
                {
                    Send(JsonConvert.SerializeObject(new { error = ErrorCode.PIN码错误.ToString() }));
                    return;
                }
                if (result == 10019)
                {
                    Send(JsonConvert.SerializeObject(new { error = ErrorCode.Ukey未授权.ToString() }));
                    return;
                }
                if (result != 0)
                {
                    Send(JsonConvert.SerializeObject(new { error = ErrorCode.签名失败.ToString() }));
                    return;
                }
                signdata = signdata.Take(signdataLen).ToArray();
                Send(JsonConvert.SerializeObject(new { result = Convert.ToBase64String(signdata), error = ErrorCode.Ok.ToString() }));
                return;
            }
            catch (Exception ex)
            {
                Send(JsonConvert.SerializeObject(new { error = ErrorCode.Unknown.ToString() }));
            }
        }
    }

    class AuthInput
    {
        public string CertID { get; set; }
        public string ConnectionId { get; set; }
        public string StrPin { get; set; }
    }

    class DecryptInput
    {
        public string CertID { get; set; }
        public string DataBase64 { get; set; }
        public string StrPin { get; set; }
    }
}
