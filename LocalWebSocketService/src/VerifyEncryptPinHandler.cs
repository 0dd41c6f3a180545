/*
 * WebSocket endpoint that checks a PIN against the UKEY encryption certificate named by CertID.
 * Unlike the JSON replies of the other handlers here, it answers with a bare ErrorCode name: Ok,
 * PIN码错误 or 获取UKEY证书错误. Empty, unparsable or failing requests get 文件写入失败.
 */
using Newtonsoft.Json;
using System;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace LocalWebSocketService
{
    class VerifyEncryptPinHandler : WebSocketBehavior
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
                // CertID is upper-cased and trimmed before lookup; a null CertID throws and is
                // answered by the catch below.
                var cert = SealAndCertDic.GetEncryptCert(input.CertID.ToUpper().Trim());
                if (cert == null)
                {
                    this.Send(ErrorCode.获取UKEY证书错误.ToString());
                    return;
                }
                bool pinValid = false;
                // The UKEY call runs under Ukey.Lock, with Ukey.AutoReset.Set signalled before and
                // after it.
                lock (Ukey.Lock)
                {
                    Ukey.AutoReset.Set();
                    pinValid = Ukey.GX_VerifyUkeyEncrypt(cert, input.Pin);
                    Ukey.AutoReset.Set();
                }
                this.Send(pinValid ? $"{ErrorCode.Ok}" : $"{ErrorCode.PIN码错误}");
            }
            catch (Exception ex)
            {
                this.Send($"{ErrorCode.文件写入失败}{ex.Message}");
            }
        }
    }
}
