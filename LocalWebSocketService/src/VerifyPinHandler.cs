/*
 * Checks a PIN against the device for the certificate named in a JSON VerifyPinInput. It follows
 * the same lookup and locked Ukey call pattern as ChangePinHandler, but uses GX_VerifyUkey, which
 * returns a boolean. Replies are plain-text ErrorCode names.
 */
using Newtonsoft.Json;
using System;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace LocalWebSocketService
{
    class VerifyPinHandler : WebSocketBehavior
    {
        protected override void OnMessage(MessageEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                this.Send(ErrorCode.文件写入失败.ToString());
                return;
            }
            VerifyPinInput input = null;
            try
            {
                input = JsonConvert.DeserializeObject<VerifyPinInput>(e.Data);
            }
            catch (Exception)
            {
                this.Send(ErrorCode.文件写入失败.ToString());
                return;
            }
            try
            {
                // A null CertID or a JSON body of null throws here and is answered by the catch
                // below.
                var Cert = SealAndCertDic.GetSealAndCert(input.CertID.ToUpper().Trim());
                if (Cert == null)
                {
                    this.Send(ErrorCode.获取UKEY证书错误.ToString());
                    return;
                }
                bool pinValid = false;
                lock (Ukey.Lock)
                {
                    Ukey.AutoReset.Set();
                    pinValid = Ukey.GX_VerifyUkey(Cert.CertBytes, input.Pin) ;
                    Ukey.AutoReset.Set();
                }

                // This call gives no retry count, so the failure reply carries only the code.
                if (!pinValid)
                {
                    this.Send($"{ErrorCode.PIN码错误}");
                    return;
                }
                this.Send($"{ErrorCode.Ok}");
                return;
            }
            catch (Exception ex)
            {
                // The exception message is appended directly after the code, with no separator.
                this.Send($"{ErrorCode.文件写入失败}{ex.Message}");
                return;
            }
        }
    }
}
