/*
 * WebSocket endpoint that stores already encrypted electronic seal data on the UKEY holding the
 * certificate for CertID. It does no encryption itself and passes the decoded bytes straight
 * through.
 */
using System;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace LocalWebSocketService
{
    /// <summary>
    /// 将加密的电子印章数据写入UKEY，由 /ReadESeal 以导入的对称密钥解密读出。
    /// </summary>
    class WriteESealHandler : WebSocketBehavior
    {
        protected override void OnMessage(MessageEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败},无传入数据")));
                return;
            }
            WriteESealInput input = null;
            try
            {
                input = JsonConvert.DeserializeObject<WriteESealInput>(e.Data);
            }
            catch (Exception)
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败},无法解析传入数据")));
                return;
            }
            try
            {
                var sealAndCert = SealAndCertDic.GetSealAndCert(input.CertID.ToUpper().Trim());
                if (sealAndCert == null)
                {
                    Send(JsonConvert.SerializeObject(new BaseResult<string>(ErrorCode.获取UKEY证书错误.ToString())));
                    return;
                }
                // Decoding errors go to the outer catch and are reported as Unknown with the
                // exception message.
                var encData = Convert.FromBase64String(input.ESealEncBase64);
                // The -1 start value is always overwritten before it is read, because an exception
                // skips straight to the catch.
                var result = -1;
                lock (Ukey.Lock)
                {
                    result = Ukey.GX_WriteESealData(sealAndCert.CertBytes, encData, encData.Length);
                }
                // Any nonzero device status is echoed after a colon.
                if (result != 0)
                {
                    Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败}:{result}")));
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
    /// Request body: the certificate ID used for lookup and the encrypted seal as Base64.
    /// </summary>
    class WriteESealInput
    {
        public string CertID { get; set; }
        public string ESealEncBase64 { get; set; }
    }
}
