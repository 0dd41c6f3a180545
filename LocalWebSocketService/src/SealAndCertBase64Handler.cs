/*
 * Answers a message whose whole text is a certificate ID, not JSON, with a JSON SealAndCertBase64
 * carrying the Base64 seal image and the certificate held in SealAndCertDic. The error field
 * always holds an ErrorCode name, which is Ok on full success.
 */
using Newtonsoft.Json;
using System;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace LocalWebSocketService
{
    /// <summary>
    /// Reply object. All strings default to empty, so fields not set on an error path serialize as
    /// "" rather than null.
    /// </summary>
    class SealAndCertBase64
    {
        public string CertSeal { get; set; } = string.Empty;
        public string CertBase64 { get; set; } = string.Empty;
        public string error { get; set; } = string.Empty;
    }

    class CertSeal
    {
        public string certificate { get; set; } = string.Empty;

        public string picdata { get; set; } = string.Empty;
    }

    class SealAndCertBase64Handler : WebSocketBehavior
    {
        protected override void OnMessage(MessageEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                this.Send(JsonConvert.SerializeObject(new SealAndCertBase64() { error = ErrorCode.文件写入失败.ToString() }));
                return;
            }
            
            // The ID is upper-cased and trimmed to match the upper-case serial-number keys that
            // SealAndCertDic stores.
            SealAndCert sealAndCert = SealAndCertDic.GetSealAndCert(e.Data.ToUpper().Trim());
            if (sealAndCert == null)
            {
                this.Send(JsonConvert.SerializeObject(new SealAndCertBase64() { error = ErrorCode.获取UKEY证书错误.ToString() }));
                return;
            }
            // A certificate whose seal could not be read still returns its certificate Base64,
            // with CertSeal left empty and the seal error code.
            if (sealAndCert.SealBytes == null)
            {
                this.Send(JsonConvert.SerializeObject(new SealAndCertBase64() { CertBase64 = Convert.ToBase64String(sealAndCert.CertBytes), error = ErrorCode.获取UKEY印章图片错误.ToString() }));
                return;
            }

            var res = new SealAndCertBase64() { CertSeal = Convert.ToBase64String(sealAndCert.SealBytes), CertBase64 = Convert.ToBase64String(sealAndCert.CertBytes), error = ErrorCode.Ok.ToString() };

            this.Send(JsonConvert.SerializeObject(res));
        }
    }
}
