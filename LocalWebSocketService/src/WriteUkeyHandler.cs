/*
 * WebSocket endpoint that takes a registration result and writes its StandardKeyBase64 bytes into
 * the UKEY file named by UserInfoFileName, using the same locked write as WriteAuthHandler.
 */
using System;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace LocalWebSocketService
{
    /// <summary>
    /// 将注册结果 (RegisterUkeyReturn) 中的用户注册信息写入UKEY。
    /// </summary>
    class WriteUkeyHandler : WebSocketBehavior
    {
        /// <summary>UKEY中保存用户注册信息的文件名</summary>
        public const string UserInfoFileName = "UserInfo";

        protected override void OnMessage(MessageEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败},无传入数据")));
                return;
            }
            WriteUkeyInput input = null;
            try
            {
                input = JsonConvert.DeserializeObject<WriteUkeyInput>(e.Data);
            }
            catch (Exception)
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败},无法解析传入数据")));
                return;
            }
            try
            {
                // Certificate lookup comes first, so an unknown CertID never touches the UKEY.
                var sealAndCert = SealAndCertDic.GetSealAndCert(input.CertID.ToUpper().Trim());
                if (sealAndCert == null)
                {
                    Send(JsonConvert.SerializeObject(new BaseResult<string>(ErrorCode.获取UKEY证书错误.ToString())));
                    return;
                }
                // Reuses WriteAuthHandler.WriteFile, so locking and AutoReset signalling are
                // identical. A missing Register object throws and is reported as Unknown with the
                // message.
                var result = WriteAuthHandler.WriteFile(sealAndCert.CertBytes, UserInfoFileName,
                    Convert.FromBase64String(input.Register.StandardKeyBase64));
                // A nonzero device status is reported after the colon.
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

    class WriteUkeyInput
    {
        public string CertID { get; set; }
        /// <summary>
        /// The handler reads only StandardKeyBase64 from this object.
        /// </summary>
        public RegisterUkeyReturn Register { get; set; }
    }
}
