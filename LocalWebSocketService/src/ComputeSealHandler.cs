/*
 * Takes a JSON request holding a seal without its signature and a signature, both Base64, and has
 * Ukey.GetSealData combine them into seal data. The result goes back to the client as Base64 in
 * JSON. Empty or unparsable input gets an early error reply. Every later failure is caught and
 * reported as Unknown with the exception message; this includes bad Base64, a missing field, or a
 * JSON body of null, which deserializes to a null input.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using WebSocketSharp;
using WebSocketSharp.Server;
using NLog;
using System.Xml.Serialization;
using System.Management;
using System.Windows.Forms;
using System.Threading;
using Org.BouncyCastle.Asn1.X509;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1;
using Newtonsoft.Json.Serialization;
using System.Drawing.Imaging;
using Org.BouncyCastle.Asn1.X9;

namespace LocalWebSocketService
{
    class ComputeSealHandler : WebSocketBehavior
    {
        protected override void OnMessage(MessageEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败},无传入数据")));
                return;
            }
            ComputeSealInput computeSealInput = null;
            try
            {
                computeSealInput = JsonConvert.DeserializeObject<ComputeSealInput>(e.Data);
            }
            catch (Exception ex)
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败},无法解析传入数据")));
                return;
            }
            try
            {
                var sealWithoutSigBytes = Convert.FromBase64String(computeSealInput.SealWithoutSigBase64);
                var sigBytes = Convert.FromBase64String(computeSealInput.SigBase64);
                var result = -1;
                // The output buffer is the input length plus 2048 bytes, and lengthOfSealDataOut
                // passes that capacity in by ref and comes back as the bytes written. For example,
                // a 3000-byte input gives a 5048-byte buffer; if 3200 is reported, only those 3200
                // bytes are encoded and sent.
                var sealDataOut = new byte[sealWithoutSigBytes.Length + 2048];
                var lengthOfSealDataOut = sealDataOut.Length;
                // Ukey.Lock keeps device calls from concurrent sessions from overlapping.
                // AutoReset is set before and after the call while the lock is held.
                lock (Ukey.Lock)
                {
                    Ukey.AutoReset.Set();
                    result = Ukey.GetSealData(sealWithoutSigBytes, sealWithoutSigBytes.Length, sigBytes,
                        sigBytes.Length, sealDataOut, ref lengthOfSealDataOut);
                    Ukey.AutoReset.Set();
                }
                if(result != 0)
                {
                    Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.计算印章数据失败.ToString()}:{result}")));
                    return;
                }
                sealDataOut = sealDataOut.Take(lengthOfSealDataOut).ToArray();
                Send(JsonConvert.SerializeObject(new DataResult<string, string>(Convert.ToBase64String(sealDataOut), ErrorCode.Ok.ToString())));
            }
            catch (Exception ex)
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>(ErrorCode.Unknown.ToString() + ";" + ex.Message)));
            }
        }
    }

    class ComputeSealInput
    {
        public string SealWithoutSigBase64 { get; set; }
        public string SigBase64 { get; set; }
    }
}
