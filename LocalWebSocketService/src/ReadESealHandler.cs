/*
 * Reads an electronic-seal record stored on the device for one certificate and returns both the
 * raw bytes and a decoded ESealInfo. Unlike the JSON handlers, the message text itself is the
 * certificate ID. The handler looks that certificate up in SealAndCertDic and reads up to 2048
 * bytes with Ukey.GX_ReadESealData under Ukey.Lock. It then trims the buffer to the reported
 * length and passes it to DecodeESeal, which maps the positions of a DER sequence onto ESealInfo
 * properties.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using NLog;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace LocalWebSocketService
{
    class ReadESealHandler : WebSocketBehavior
    {
        protected override void OnMessage(MessageEventArgs e)
        {
            // Only a null or empty message is rejected up front; whitespace-only text passes and
            // is trimmed to an empty ID for the lookup.
            if (string.IsNullOrEmpty(e.Data))
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败},无传入数据")));
                return;
            }            

            // The ID is upper-cased and trimmed before lookup, outside the try. An ID not found
            // gets the 获取UKEY证书错误 reply.
            var sealAndCert = SealAndCertDic.GetSealAndCert(e.Data.ToUpper().Trim());
            if (sealAndCert == null)
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>(ErrorCode.获取UKEY证书错误.ToString())));
                return;
            }
            try
            {
                var buflen = 2048;
                var buffer = new byte[buflen];                
                var bufferLength = buffer.Length;
                var result = -1;
                lock (Ukey.Lock)
                {
                    // bufferLength enters as the 2048-byte capacity and returns as the number of
                    // bytes read.
                    result = Ukey.GX_ReadESealData(sealAndCert.CertBytes, 166, 1025, buffer, ref bufferLength);
                }                
                // A zero or negative length counts as a failed read even when the call returns 0,
                // and the reply carries the call's result code.
                if (result != 0 || bufferLength <= 0)
                {
                    Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败.ToString()}:{result}")));
                    return;
                }
                buffer = buffer.Take(bufferLength).ToArray();
                var esealInfo = DecodeESeal(buffer);
                // Null means the bytes were not a DER sequence or could not be parsed. An empty
                // sequence still yields a non-null ESealInfo with every property null, which is
                // reported as Ok.
                if (esealInfo == null)
                {
                    Send(JsonConvert.SerializeObject(new BaseResult<string>(ErrorCode.文件读取失败.ToString())));
                    return;
                }
                // The reply carries the original bytes as Base64 next to the decoded fields, so
                // elements this decoder skips are still available to the client.
                Send(JsonConvert.SerializeObject(new ReadESealResult<string, ESealInfo, string>(ErrorCode.Ok.ToString(), esealInfo, Convert.ToBase64String(buffer))));
            }
            catch (Exception ex)
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>(ErrorCode.Unknown.ToString() + ";" + ex.Message)));
            }
        }
        /// <summary>
        /// Reads only the first ASN.1 object from sealBytes; if it is a sequence, element i fills a
        /// fixed property after checks on the sequence length and the element's string type.
        /// Indices 0, 2, 3, 4, 6, 7 and 8 must be IA5String, and 1, 5 and 9 to 15 must be
        /// UTF8String; an element of any other type leaves its property null without failing. For
        /// example, a three-element sequence of IA5, UTF8, UTF8 sets DeviceCode and YZMC but leaves
        /// YZBM null, since index 2 is not IA5. Elements past index 15 are ignored.
        /// </summary>
        public ESealInfo DecodeESeal(byte[] sealBytes)
        {
            try
            {
                var esealInfo = new ESealInfo();
                using (var ms = new MemoryStream(sealBytes))
                {
                    // A top-level object that is not a sequence falls through to the final return
                    // null. Any parse exception is caught and also returns null.
                    if (new Asn1InputStream(ms).ReadObject() is Asn1Sequence asn1SequenceData)
                    {
                        if (asn1SequenceData.Count > 0)
                        {
                            if (asn1SequenceData[0] is DerIA5String deviceCode)
                            {
                                esealInfo.DeviceCode = deviceCode.GetString();
                            }
                        }
                        if (asn1SequenceData.Count > 1)
                        {
                            if(asn1SequenceData[1] is DerUtf8String yzmc)
                            {
                                esealInfo.YZMC = yzmc.GetString();
                            }
                        }
                        if (asn1SequenceData.Count > 2)
                        {
                            if (asn1SequenceData[2] is DerIA5String yzbm)
                            {
                                esealInfo.YZBM = yzbm.GetString();
                            }
                        }
                        if (asn1SequenceData.Count > 3)
                        {
                            if (asn1SequenceData[3] is DerIA5String yzzzdwbm)
                            {
                                esealInfo.YZZZDWBM = yzzzdwbm.GetString();
                            }
                        }
                        if (asn1SequenceData.Count > 4)
                        {
                            if (asn1SequenceData[4] is DerIA5String yzlxdm)
                            {
                                esealInfo.YZLXDM = yzlxdm.GetString();
                            }
                        }
                        if (asn1SequenceData.Count > 5)
                        {
                            if (asn1SequenceData[5] is DerUtf8String jbr_xm)
                            {
                                esealInfo.JBR_XM = jbr_xm.GetString();
                            }
                        }
                        if (asn1SequenceData.Count > 6)
                        {
                            if (asn1SequenceData[6] is DerIA5String jbr_zjlx)
                            {
                                esealInfo.JBR_ZJLX = jbr_zjlx.GetString();
                            }
                        }
                        if (asn1SequenceData.Count > 7)
                        {
                            if (asn1SequenceData[7] is DerIA5String jbr_zjhm)
                            {
                                esealInfo.JBR_ZJHM = jbr_zjhm.GetString();
                            }
                        }
                        if (asn1SequenceData.Count > 8)
                        {
                            if (asn1SequenceData[8] is DerIA5String zzrq)
                            {
                                esealInfo.ZZRQ = zzrq.GetString();
                            }
                        }
                        if (asn1SequenceData.Count > 9)
                        {
                            if (asn1SequenceData[9] is DerUtf8String yzsydw_dwmc)
                            {
                                esealInfo.YZSYDW_DWMC = yzsydw_dwmc.GetString();
                            }
                        }
                        if (asn1SequenceData.Count > 10)
                        {
                            if (asn1SequenceData[10] is DerUtf8String yzsydw_dwssmzwzmc)
                            {
                                esealInfo.YZSYDW_DWSSMZWZMC = yzsydw_dwssmzwzmc.GetString();
                            }
                        }
                        if (asn1SequenceData.Count > 11)
                        {
                            if (asn1SequenceData[11] is DerUtf8String yzsydw_dwywmc)
                            {
                                esealInfo.YZSYDW_DWYWMC = yzsydw_dwywmc.GetString();
                            }
                        }
                        if (asn1SequenceData.Count > 12)
                        {
                            if (asn1SequenceData[12] is DerUtf8String yzzzdw_dwmc)
                            {
                                esealInfo.YZZZDW_DWMC = yzzzdw_dwmc.GetString();
                            }
                        }
                        if (asn1SequenceData.Count > 13)
                        {
                            if (asn1SequenceData[13] is DerUtf8String yzzzdw_dwssmzwzmc)
                            {
                                esealInfo.YZZZDW_DWSSMZWZMC = yzzzdw_dwssmzwzmc.GetString();
                            }
                        }
                        if (asn1SequenceData.Count > 14)
                        {
                            if (asn1SequenceData[14] is DerUtf8String yzzzdw_dwywmc)
                            {
                                esealInfo.YZZZDW_DWYWMC = yzzzdw_dwywmc.GetString();
                            }
                        }
                        if (asn1SequenceData.Count > 15)
                        {
                            if (asn1SequenceData[15] is DerUtf8String yzsydw_tyshxydm)
                            {
                                esealInfo.YZSYDW_TYSHXYDM = yzsydw_tyshxydm.GetString();
                            }
                        }
                        // Returning here means any sequence counts as success, even one whose
                        // elements all had unexpected types.
                        return esealInfo;
                    }
                }
            }
            catch(Exception ex)
            {
                return null;
            }
            return null;
        }
    }

    /// <summary>
    /// Properties serialize under these exact names. Each one corresponds to one sequence position
    /// in DecodeESeal, in declaration order from DeviceCode at 0 to YZSYDW_TYSHXYDM at 15.
    /// </summary>
    public class ESealInfo
    {
        public string DeviceCode { get; set; }
        public string YZMC { get; set; }
        public string YZBM { get; set; }
        public string YZZZDWBM { get; set; }
        public string YZLXDM { get; set; }
        public string JBR_XM { get; set; }
        public string JBR_ZJLX { get; set; }
        public string JBR_ZJHM { get; set; }
        public string ZZRQ { get; set; }
        public string YZSYDW_DWMC { get; set; }
        public string YZSYDW_DWSSMZWZMC { get; set; }
        public string YZSYDW_DWYWMC { get; set; }
        public string YZZZDW_DWMC { get; set; }
        public string YZZZDW_DWSSMZWZMC { get; set; }
        public string YZZZDW_DWYWMC { get; set; }
        public string YZSYDW_TYSHXYDM { get; set; }
    }
}
