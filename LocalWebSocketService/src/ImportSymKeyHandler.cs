/*
 * Imports two encrypted symmetric keys, an application key and a data key, into the device for the
 * certificate named by CertID. It replies Ok only when both imports return 0. Both Base64 strings
 * are decoded before the certificate lookup, so malformed Base64 fails as Unknown before the
 * device is touched.
 */
using NLog;
using Newtonsoft.Json;
using System;
using System.Management;
using System.Threading;

namespace LocalWebSocketService
{
    class ImportSymKeyHandler : WebSocketSharp.Server.WebSocketBehavior
    {
        protected override void OnMessage(WebSocketSharp.MessageEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败},无传入数据")));
                return;
            }
            ImportSymKeyInput input = null;
            try
            {
                input = JsonConvert.DeserializeObject<ImportSymKeyInput>(e.Data);
            }
            catch (Exception)
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败},无法解析传入数据")));
                return;
            }
            try
            {
                var appSymKey = Convert.FromBase64String(input.AppSymKeyEncBase64);
                var dataSymKey = Convert.FromBase64String(input.DataSymKeyEncBase64);
                var sealAndCert = SealAndCertDic.GetSealAndCert(input.CertID.ToUpper().Trim());
                if (sealAndCert == null)
                {
                    Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.获取UKEY证书错误}")));
                    return;
                }
                int result = -1;
                lock(Ukey.Lock)
                {
                    // Each import takes Ukey.Lock separately, so another session's device call can
                    // run between the two.
                    result = Ukey.GX_ImportSymmKey(sealAndCert.CertBytes, 162, appSymKey, appSymKey.Length);
                }
                // If the first import fails, the second is never attempted. If the second fails,
                // the first import remains in effect, since nothing here undoes it.
                if (result != 0)
                {
                    Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败.ToString()}:{result}")));
                    return;
                }
                result = -1;
                lock (Ukey.Lock)
                {
                    result = Ukey.GX_ImportSymmKey(sealAndCert.CertBytes, 166, dataSymKey, dataSymKey.Length);
                }
                if (result != 0)
                {
                    Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败.ToString()}:{result}")));
                    return;
                }
                Send(JsonConvert.SerializeObject(new BaseResult<string>(ErrorCode.Ok.ToString())));
            }
            catch (Exception ex)
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>(ErrorCode.Unknown.ToString() + ";" + ex.Message)));
            }
        }
    }

    /// <summary>
    /// CertID is matched after upper-casing and trimming, so its case and surrounding spaces don't
    /// matter; a null CertID throws into the Unknown reply.
    /// </summary>
    class ImportSymKeyInput
    {
        public string CertID { get; set; }
        public string AppSymKeyEncBase64 { get; set; }
        public string DataSymKeyEncBase64 { get; set; }
    }
}
