/*
 * Serves the digest-message signing endpoint. A request carries a certificate ID, a PIN and a JSON
 * string of digest messages. The first digest is signed with the stored certificate through
 * GX_Sign, and the reply echoes that digest's file and sign IDs alongside the Base64 signature.
 * Lock handling and return-code mapping match SignDataExHandler, but this handler logs nothing.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace LocalWebSocketService {

    /// <summary>
    /// 签名
    /// </summary>
    class SignDataHandler : WebSocketBehavior {
        protected override void OnMessage(MessageEventArgs e) {
            if (string.IsNullOrEmpty(e.Data)) {
                Send(JsonConvert.SerializeObject(new BaseResult<string>(ErrorCode.文件写入失败.ToString())));
                return;
            }
            SignDataInput signInput = null;
            SigndataHash signdataHash = null;
            try {
                signInput = JsonConvert.DeserializeObject<SignDataInput>(e.Data);
                // SigndataHash arrives as a JSON string inside the JSON request, so it is
                // deserialized a second time. A failure at either stage gets the same 文件写入失败
                // reply.
                signdataHash = JsonConvert.DeserializeObject<SigndataHash>(signInput.SigndataHash);
            }
            catch (Exception) {
                Send(JsonConvert.SerializeObject(new BaseResult<string>(ErrorCode.文件写入失败.ToString())));
                return;
            }
            // A missing CertID becomes an empty string, so it fails the lookup and returns the
            // certificate error instead of throwing.
            var sealAncCert = SealAndCertDic.GetSealAndCert((signInput.CertID ?? "").ToUpper().Trim());
            if (sealAncCert == null) {
                Send(JsonConvert.SerializeObject(new BaseResult<string>(ErrorCode.获取UKEY证书错误.ToString())));
                return;
            }
            try {
                // Only digestMessages[0] is signed. A null or empty list throws and is answered by
                // the catch below, and any further entries are not read.
                var hash = Convert.FromBase64String(signdataHash.digestMessages[0].hashData);

                byte[] signData = new byte[1024];
                int signLen = signData.Length;
                //签名
                int iRet;
                // Shares Ukey.Lock with SignDataExHandler, so only one GX_Sign call runs at a time
                // across both endpoints.
                lock (Ukey.Lock) {
                    Ukey.AutoReset.Set();
                    iRet = Ukey.GX_Sign(
                        sealAncCert.CertBytes,
                        signInput.strpin,
                        hash,
                        hash.Length,
                        signData,
                        ref signLen
                        );
                    Ukey.AutoReset.Set();
                }

                // 10017 is reported as a PIN error and 10019 as an unauthorized key. Any other
                // non-zero code is reported as a signing failure.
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
                    return;
                }

                // signLen, passed in as 1024, holds the written byte count on return, and only
                // that prefix is Base64-encoded.
                signData = signData.Take(signLen).ToArray();

                // The reply holds a single digest message that copies fileUniqueId and
                // signUniqueId from the first input entry, pairing the signature with its file.
                var signDataReturn = new SignDataReturn {
                    signMsgs = new SignMsgs {
                        digestMessages = new List<ReturnDigestMessage> {
                            new ReturnDigestMessage {
                                clientSignData = Convert.ToBase64String(signData),
                                 fileUniqueId =signdataHash.digestMessages[0].fileUniqueId,
                                 signUniqueId = signdataHash.digestMessages[0].signUniqueId
                            }
                        }
                    },
                    error = ErrorCode.Ok.ToString()
                };
                Send(JsonConvert.SerializeObject(signDataReturn));
            }
            catch (Exception ex) {
                // Errors here, such as bad Base64 in hashData, return 文件写入失败 followed directly by
                // the exception text.
                Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败}{ex.Message}")));
            }
        }
    }

    /// <summary>
    /// Json.NET matches these property names without regard to case by default, so "strpin" or
    /// "StrPin" both bind.
    /// </summary>
    class SignDataInput {
        public string SigndataHash { get; set; }
        /// <summary>
        /// UKey的编号
        /// </summary>
        public string CertID { get; set; }
        /// <summary>
        /// UKey的PIN码
        /// </summary>
        public string strpin { get; set; }
    }

    /// <summary>
    /// 各个摘要消息
    /// </summary>
    public class SigndataHash {
        /// <summary>
        /// 签章的各个摘要消息
        /// </summary>
        public List<InputDigestMessage> digestMessages { get; set; }
    }
    /// <summary>
    /// Of these fields, the handler reads hashData, fileUniqueId and signUniqueId.
    /// </summary>
    public class InputDigestMessage {
        /// <summary>
        /// 本次请求唯一ID
        /// </summary>
        public string signUniqueId { get; set; }
        /// <summary>
        ///本次请求中的每个文件的唯一ID
        /// </summary>
        public string fileUniqueId { get; set; }
        /// <summary>
        /// 摘要值
        /// </summary>
        public string hashData { get; set; }
        /// <summary>
        /// 当前正在处理的请求序号
        /// </summary>
        public int num { get; set; }
        /// <summary>
        /// 待签名文件大小
        /// </summary>
        public int fileSize { get; set; }
    }

    /// <summary>
    /// Serialized with the lower-case property names as declared. error starts empty and is set to
    /// the Ok code's name on success.
    /// </summary>
    class SignDataReturn {
        public SignMsgs signMsgs { get; set; }
        public string error { get; set; } = string.Empty;
    }
    /// <summary>
    /// 各个摘要消息
    /// </summary>
    public class SignMsgs {
        /// <summary>
        /// 各个摘要消息
        /// </summary>
        public List<ReturnDigestMessage> digestMessages { get; set; }
    }

    /// <summary>
    /// Built only on the success path, with clientSignData holding the Base64 signature.
    /// </summary>
    public class ReturnDigestMessage {
        /// <summary>
        /// 本次请求唯一ID
        /// </summary>
        public string signUniqueId { get; set; }
        /// <summary>
        ///本次请求中的每个文件的唯一ID
        /// </summary>
        public string fileUniqueId { get; set; }
        /// <summary>
        /// 签名数据
        /// </summary>
        public string clientSignData { get; set; }
    }
}
