/*
 * WebSocket endpoint that writes a seal picture and its descriptive fields (seal ID, names, size)
 * to the UKEY holding the certificate for CertID. It replies with a JSON BaseResult of Ok, a
 * nonzero device status, or an error.
 */
using System;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace LocalWebSocketService
{
    class WritePicHandler : WebSocketBehavior
    {
        protected override void OnMessage(MessageEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败},无传入数据")));
                return;
            }
            WritePicInput input = null;
            try
            {
                input = JsonConvert.DeserializeObject<WritePicInput>(e.Data);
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
                // The picture bytes are passed on as decoded, with no image check; Width and
                // Height come from the request and are not measured.
                var picBytes = Convert.FromBase64String(input.PicBase64);
                var result = -1;
                lock (Ukey.Lock)
                {
                    // Same Ukey.Lock and AutoReset.Set bracketing as WriteAuthHandler.WriteFile.
                    Ukey.AutoReset.Set();
                    // String fields missing from the JSON arrive as null and go to the device call
                    // unchanged; the length is passed as uint.
                    result = Ukey.GX_WriPicAuth(sealAndCert.CertBytes, input.SealID, input.SealName, input.CompName,
                        input.MakeSealName, input.Width, input.Height, picBytes, (uint)picBytes.Length);
                    Ukey.AutoReset.Set();
                }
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

    class WritePicInput
    {
        public string CertID { get; set; }
        public string SealID { get; set; }
        public string SealName { get; set; }
        public string CompName { get; set; }
        public string MakeSealName { get; set; }
        /// <summary>
        /// Width and Height default to 0 when the JSON omits them.
        /// </summary>
        public int Width { get; set; }
        public int Height { get; set; }
        public string PicBase64 { get; set; }
    }
}
