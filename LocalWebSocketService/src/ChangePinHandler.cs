/*
 * Handles a WebSocket message carrying a JSON ChangePinInput. It finds the stored certificate for
 * CertID in SealAndCertDic, then calls Ukey.GX_ChangePin under Ukey.Lock with the certificate
 * bytes and both PINs. Replies are plain-text ErrorCode names rather than JSON, and a failed
 * change has the Remain value appended.
 */
using Newtonsoft.Json;
using System;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace LocalWebSocketService
{
    class ChangePinHandler : WebSocketBehavior
    {
        protected override void OnMessage(MessageEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                this.Send(ErrorCode.文件写入失败.ToString());
                return;
            }
            ChangePinInput input = null;
            try
            {
                input = JsonConvert.DeserializeObject<ChangePinInput>(e.Data);
            }
            catch (Exception)
            {
                this.Send(ErrorCode.文件写入失败.ToString());
                return;
            }
            try
            {
                // A JSON body of null leaves input null, and a missing CertID makes ToUpper throw;
                // both fall into the catch below and are answered with 文件写入失败.
                var Cert = SealAndCertDic.GetSealAndCert(input.CertID.ToUpper().Trim());
                if (Cert == null)
                {
                    this.Send(ErrorCode.获取UKEY证书错误.ToString());
                    return;
                }
                int Remain = 0;
                int Ret = 0;
                // Ukey.Lock serializes the device calls in these files. Ukey.AutoReset is
                // signalled immediately before and after the call, the same pattern GetCertList
                // and GetSealBytesByCert use.
                lock (Ukey.Lock)
                {
                    Ukey.AutoReset.Set();
                    Ret = Ukey.GX_ChangePin(Cert.CertBytes, input.OldPin, input.NewPin, ref Remain);
                    Ukey.AutoReset.Set();

                }
                // Any nonzero Ret is reported as PIN码错误 followed by the Remain value that
                // GX_ChangePin wrote through its ref parameter, e.g. "PIN码错误,剩余重试次数：2" when Remain
                // is 2.
                if (Ret != 0)
                {
                    this.Send($"{ErrorCode.PIN码错误},剩余重试次数：{Remain}");
                    return;
                }
                this.Send($"{ErrorCode.Ok}");
                return;
            }
            catch (Exception)
            {
                this.Send(ErrorCode.文件写入失败.ToString());
            }
        }
    }

    class VerifyPinInput
    {
        public string CertID { get; set; }
        public string Pin { get; set; }
    }

    class ChangePinInput
    {
        public string CertID { get; set; }
        public string OldPin { get; set; }
        public string NewPin { get; set; }
    }
}
