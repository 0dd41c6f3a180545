/*
 * Verifies a Base64 seal through Ukey.VerifySealData, optionally against a root certificate and
 * the bytes from CrlBase64. It replies Ok when the call returns 0, or 印章数据验证错误 with the code
 * otherwise. Empty or non-JSON input gets an early error reply, and other exceptions become
 * Unknown with their message.
 */
using NLog;
using Newtonsoft.Json;
using System;
using System.Management;
using System.Threading;

namespace LocalWebSocketService
{
    class VerifySealDataInput
    {
        public string SealBase64 { get; set; }
        public string RootCertBase64 { get; set; }
        public string CrlBase64 { get; set; }
    }
    class VerifySealDataHandler : WebSocketSharp.Server.WebSocketBehavior
    {
        protected override void OnMessage(WebSocketSharp.MessageEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败},无传入数据")));
                return;
            }
            VerifySealDataInput input = null;
            try
            {
                input = JsonConvert.DeserializeObject<VerifySealDataInput>(e.Data);
            }
            catch (Exception)
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败},无法解析传入数据")));
                return;
            }
            try
            {
                var sealBytes = Convert.FromBase64String(input.SealBase64);
                // RootCertBase64 and CrlBase64 are optional: a null or empty value passes a null
                // array with length 0. SealBase64 is required, and a null value throws into the
                // Unknown reply.
                var rootCertBytes = string.IsNullOrEmpty(input.RootCertBase64) ? null : Convert.FromBase64String(input.RootCertBase64);
                var crlBytes = string.IsNullOrEmpty(input.CrlBase64) ? null : Convert.FromBase64String(input.CrlBase64);
                var result = -1;
                // The call runs under Ukey.Lock with AutoReset set before and after, as in the
                // other seal handlers, so it does not overlap another handler's call that also
                // takes the lock.
                lock (Ukey.Lock)
                {
                    Ukey.AutoReset.Set();     

                    result = Ukey.VerifySealData(sealBytes, sealBytes.Length, rootCertBytes, rootCertBytes == null ? 0 : rootCertBytes.Length, crlBytes, crlBytes == null ? 0 : crlBytes.Length);

                    Ukey.AutoReset.Set();
                }
                if(result != 0)
                {
                    Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.印章数据验证错误.ToString()}:{result}")));
                    return;
                }
                Send(JsonConvert.SerializeObject(new BaseResult<string>(ErrorCode.Ok.ToString())));
            }
            catch(Exception ex)
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>(ErrorCode.Unknown.ToString() + ";" + ex.Message)));
            }
        }
    }
}
