/*
 * WebSocket endpoint that verifies a Base64 signature over Base64 data, using the certificate
 * stored for CertID. It replies with a JSON BaseResult holding Ok, 签名验证失败, or a lookup or parse
 * error.
 */
using System;
using Newtonsoft.Json;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace LocalWebSocketService
{
    /// <summary>
    /// 以UKEY证书验证数据的签名：SM2 证书用 SMToolClass，其余按证书的签名算法 (RSA)。
    /// </summary>
    class VerifySigHandler : WebSocketBehavior
    {
        protected override void OnMessage(MessageEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败},无传入数据")));
                return;
            }
            VerifySigInput input = null;
            try
            {
                input = JsonConvert.DeserializeObject<VerifySigInput>(e.Data);
            }
            catch (Exception)
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败},无法解析传入数据")));
                return;
            }
            try
            {
                // The lookup key is CertID upper-cased and trimmed, matching the other handlers.
                var sealAndCert = SealAndCertDic.GetSealAndCert(input.CertID.ToUpper().Trim());
                if (sealAndCert == null)
                {
                    Send(JsonConvert.SerializeObject(new BaseResult<string>(ErrorCode.获取UKEY证书错误.ToString())));
                    return;
                }
                // Bad Base64 throws FormatException, which the catch reports as 签名验证失败 with the
                // message appended.
                var data = Convert.FromBase64String(input.DataBase64);
                var signature = Convert.FromBase64String(input.SignatureBase64);
                var cert = new X509CertificateParser().ReadCertificate(sealAndCert.CertBytes);
                bool valid;
                // The branch depends on the OID of the algorithm that signed the certificate, not
                // on anything in the request.
                if (cert.SigAlgOid == "1.2.156.10197.1.501")
                {
                    valid = SMToolClass.Verify(data, signature, sealAndCert.CertBytes);
                }
                else
                {
                    // The signer is chosen by the certificate's signature algorithm name and keyed
                    // with the certificate's public key, so the data must have been signed with
                    // that same algorithm.
                    var signer = SignerUtilities.GetSigner(cert.SigAlgName);
                    signer.Init(false, cert.GetPublicKey());
                    signer.BlockUpdate(data, 0, data.Length);
                    valid = signer.VerifySignature(signature);
                }
                Send(JsonConvert.SerializeObject(new BaseResult<string>(valid ? ErrorCode.Ok.ToString() : ErrorCode.签名验证失败.ToString())));
            }
            catch (Exception ex)
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>(ErrorCode.签名验证失败.ToString() + ";" + ex.Message)));
            }
        }
    }

    /// <summary>
    /// Request body; all three properties are required, and a null one ends in the catch.
    /// </summary>
    class VerifySigInput
    {
        public string CertID { get; set; }
        public string DataBase64 { get; set; }
        public string SignatureBase64 { get; set; }
    }
}
