/*
 * Computes a digest of Base64 input data in the form that the certificate for CertID calls for,
 * and returns it Base64-encoded in a JSON DataResult. The certificate's DER bytes come from
 * SealAndCertDic and are parsed with BouncyCastle. Its signature algorithm picks between SM3
 * through SMToolClass and a digest resolved by name through DigestUtilities for RSA certificates.
 * Every failure is answered with a JSON BaseResult holding an error-code string.
 */
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;
using System.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace LocalWebSocketService
{
    class HashHandler : WebSocketBehavior
    {
        protected override void OnMessage(MessageEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                this.Send(JsonConvert.SerializeObject(new BaseResult<string>(string.Format("{0},输入信息为空",ErrorCode.文件写入失败))));
                return;

            }
            HashInput input = null;
            byte[] data = null;
            try
            {
                // A JSON body of null leaves input null, so reading DataBase64 throws here; that
                // case and invalid Base64 are both reported as unparseable input.
                input = JsonConvert.DeserializeObject<HashInput>(e.Data);
                data = Convert.FromBase64String(input.DataBase64);
            }
            catch (Exception)
            { 
                this.Send(JsonConvert.SerializeObject(new BaseResult<string>(string.Format("{0},无法解析输入数据", ErrorCode.文件写入失败))));
                return;
            }
         
            // A null CertID is mapped to an empty string, so the lookup gets a non-null key and
            // simply misses.
            var Cert = SealAndCertDic.GetSealAndCert((input.CertID ?? "").ToUpper().Trim());
            if (Cert == null)
            {
                this.Send(JsonConvert.SerializeObject(new BaseResult<string>(string.Format("{0}", ErrorCode.获取UKEY证书错误))));
                return;
            }
            var parser = new X509CertificateParser();
            X509Certificate certificate = parser.ReadCertificate(Cert.CertBytes);
            byte[] hashValue ;
            // Certificates with this signature OID take the SM3 path, which is given the
            // DER-encoded certificate alongside the data.
            if (certificate.SigAlgOid == "1.2.156.10197.1.501")
            {
                hashValue = SMToolClass.GetSM3(data, certificate.GetEncoded());
            }
            else if (certificate.SigAlgName?.ToUpper()?.Contains("RSA") == true && DigestUtilities.GetObjectIdentifier(certificate.SigAlgName.ToUpper().Replace("RSA","").Replace("WITH","")) != null)
            {
                // The digest name is derived by upper-casing the algorithm name and stripping RSA
                // and WITH, e.g. SHA256WITHRSA becomes SHA256. The condition above has already
                // checked that DigestUtilities knows that name.
                IDigest digest = DigestUtilities.GetDigest(certificate.SigAlgName.ToUpper().Replace("RSA","").Replace("WITH",""));
                digest.BlockUpdate(data, 0, data.Length);
                // The output buffer is sized by the digest itself, so SHA256 yields 32 bytes and
                // SHA512 yields 64.
                hashValue = new byte[digest.GetDigestSize()];
                digest.DoFinal(hashValue, 0);
            }
            else
            {
                // Any other algorithm is refused, such as a non-RSA, non-SM3 certificate or an RSA
                // name whose remainder DigestUtilities does not recognise.
                this.Send(JsonConvert.SerializeObject(new BaseResult<string>(string.Format("{0}", ErrorCode.不支持的算法))));
                return;
            }
           
            // The Base64 hash goes first and the Ok code second in the DataResult.
            this.Send(JsonConvert.SerializeObject(new DataResult<string, string>(Convert.ToBase64String(hashValue), string.Format("{0}", ErrorCode.Ok))));
            return;
        }
    }

    /// <summary>
    /// Request shape pairing a certificate ID with a Base64 hash and a PIN.
    /// </summary>
    class SignDataExInput
    {
        public string CertID { get; set; }
        public string HashBase64 { get; set; }
        public string StrPin { get; set; }
    }

    class HashInput
    {
        public string CertID { get; set; }
        public string DataBase64 { get; set; }

    }
}
