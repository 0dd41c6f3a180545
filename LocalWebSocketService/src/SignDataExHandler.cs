/*
 * Signs a client-supplied Base64 hash with the certificate stored under a given ID and replies
 * over the WebSocket with a Base64 signature or an error code. Each message is handled on its own:
 * parse the JSON, look up the certificate, call GX_Sign under the shared Ukey lock, then turn the
 * return code into one JSON reply.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace LocalWebSocketService {
    class SignDataExHandler : WebSocketBehavior {
        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Every path sends exactly one reply. Empty or unparseable input gets the 文件写入失败 code plus
        /// a reason.
        /// </summary>
        protected override void OnMessage(MessageEventArgs e) {
            if (string.IsNullOrEmpty(e.Data)) {
                Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败},无传入数据")));
                return;
            }

            SignDataExInput signDataExInput = null;
            try {
                signDataExInput = JsonConvert.DeserializeObject<SignDataExInput>(e.Data);
            }
            catch (Exception) {
                Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败},无法解析传入数据")));
                return;
            }

            try {
                // The ID is upper-cased and trimmed, so " abc" and "ABC" find the same entry. A
                // null CertID throws here and is answered by the final catch.
                var sealAncCert = SealAndCertDic.GetSealAndCert(signDataExInput.CertID.ToUpper().Trim());
                if (sealAncCert == null) {
                    Send(JsonConvert.SerializeObject(new BaseResult<string>(ErrorCode.获取UKEY证书错误.ToString())));
                    return;
                }

                var hash = Convert.FromBase64String(signDataExInput.HashBase64);

                // signLen goes in as the buffer capacity of 1024 and comes back by ref as the
                // length used to trim the buffer.
                byte[] signData = new byte[1024];
                int signLen = signData.Length;
                //签名
                int iRet;
                // Ukey.Lock is also taken by SignDataHandler, so GX_Sign calls from the two
                // handlers never overlap.
                lock (Ukey.Lock) {
                    Ukey.AutoReset.Set();
                    iRet = Ukey.GX_Sign(
                        sealAncCert.CertBytes,
                        signDataExInput.StrPin,
                        hash,
                        hash.Length,
                        signData,
                        ref signLen
                        );
                    Ukey.AutoReset.Set();
                }

                if (iRet == 10017) {
                    Send(JsonConvert.SerializeObject(new BaseResult<string>(ErrorCode.PIN码错误.ToString())));
                    return;
                }
                else if (iRet == 10019) {
                    Send(JsonConvert.SerializeObject(new BaseResult<string>(ErrorCode.Ukey未授权.ToString())));
                    return;
                }
                else if (iRet != 0) {
                    Send(JsonConvert.SerializeObject(new BaseResult<string>(ErrorCode.签名失败.ToString())));
                    // Only this unexpected-code branch logs the raw GX_Sign value.
                    logger.Error($"签名失败,GX_Sign返回值：{iRet}");
                    return;
                }

                // For example, a 256-byte result keeps just the first 256 of the 1024 bytes.
                signData = signData.Take(signLen).ToArray();

                Send(JsonConvert.SerializeObject(new {
                    SignMsgBase64 = Convert.ToBase64String(signData),
                    Error = ErrorCode.Ok.ToString()
                }));
            }
            catch (Exception ex) {
                // Bad Base64 in HashBase64 also lands here, and the exception message is appended
                // directly to the code.
                logger.Error(ex, "SignDataExHandler异常");
                Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败}{ex.Message}")));
            }
        }
    }
}
