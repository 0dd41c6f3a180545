using System;
using System.Linq;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace LocalWebSocketService
{
    class ReadUkeyHandler : WebSocketBehavior
    {
        protected override void OnMessage(MessageEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败},无传入数据")));
                return;
            }
            ReadUkeyInput input = null;
            try
            {
                input = JsonConvert.DeserializeObject<ReadUkeyInput>(e.Data);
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
                var data = new byte[4 * 1024 * 1024];
                var length = data.Length;
                var result = -1;
                lock (Ukey.Lock)
                {
                    Ukey.AutoReset.Set();
                    result = Ukey.GX_RedNumAuth(sealAndCert.CertBytes, input.FileName, data, ref length);
                    Ukey.AutoReset.Set();
                }
                if (result != 0)
                {
                    Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件读取失败}:{result}")));
                    return;
                }
                Send(JsonConvert.SerializeObject(new DataResult<string, string>(Convert.ToBase64String(data.Take(length).ToArray()), ErrorCode.Ok.ToString())));
            }
            catch (Exception ex)
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>(ErrorCode.Unknown.ToString() + ";" + ex.Message)));
            }
        }
    }

    class ReadUkeyInput
    {
        public string CertID { get; set; }
        public string FileName { get; set; }
    }
}
