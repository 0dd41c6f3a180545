/*
 * WebSocket endpoint that writes caller-supplied bytes into a named file on the UKEY holding the
 * certificate for CertID, and replies with a JSON BaseResult. WriteFile is the shared low-level
 * step and is also used by WriteUkeyHandler.
 */
using System;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace LocalWebSocketService
{
    class WriteAuthHandler : WebSocketBehavior
    {
        protected override void OnMessage(MessageEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败},无传入数据")));
                return;
            }
            WriteAuthInput input = null;
            try
            {
                input = JsonConvert.DeserializeObject<WriteAuthInput>(e.Data);
            }
            catch (Exception)
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败},无法解析传入数据")));
                return;
            }
            try
            {
                // Parse failures and a missing certificate both return before any UKEY access.
                var sealAndCert = SealAndCertDic.GetSealAndCert(input.CertID.ToUpper().Trim());
                if (sealAndCert == null)
                {
                    Send(JsonConvert.SerializeObject(new BaseResult<string>(ErrorCode.获取UKEY证书错误.ToString())));
                    return;
                }
                var result = WriteFile(sealAndCert.CertBytes, input.FileName, Convert.FromBase64String(input.DataBase64));
                // A nonzero return from the UKEY library is passed back after the colon.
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

        /// <summary>
        /// 向UKEY写入命名文件
        /// </summary>
        internal static int WriteFile(byte[] certBytes, string fileName, byte[] data)
        {
            // Ukey.Lock serialises access with the other handlers that take it. AutoReset.Set is
            // signalled before and after the call, and the lock is released even if the call
            // throws.
            lock (Ukey.Lock)
            {
                Ukey.AutoReset.Set();
                var result = Ukey.GX_WriNumAuth(certBytes, fileName, data, data.Length);
                Ukey.AutoReset.Set();
                return result;
            }
        }
    }

    /// <summary>
    /// Request body; DataBase64 is decoded whole, and its length is passed as the write length.
    /// </summary>
    class WriteAuthInput
    {
        public string CertID { get; set; }
        public string FileName { get; set; }
        public string DataBase64 { get; set; }
    }
}
