/*
 * Builds a seal hash from a maker certificate, a user certificate and a seal picture through
 * Ukey.GetSealHash, and returns the hash output and its digest as Base64 JSON. The maker
 * certificate always comes from SealAndCertDic by ID; the user certificate comes either from the
 * request's Base64 or from the same lookup. The picture is measured in millimetres and re-encoded
 * as PNG before the device call, which runs under Ukey.Lock. Empty or non-JSON input gets an early
 * error reply, and any later exception is reported as Unknown with its message.
 */
using NLog;
using Newtonsoft.Json;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;

namespace LocalWebSocketService
{
    class ComputeSealHashInput
    {
        public string MakerCertID { get; set; }
        public string UserCertID { get; set; }
        public string UserCertBase64{ get; set; }
        public string PicBase64 { get; set; }
        public string SealName { get; set; }
        public int SealType { get; set; }
        public string SealStartTime { get; set; }
        public string SealEndTime { get; set; }
    }
    class ComputeSealHashHandler : WebSocketSharp.Server.WebSocketBehavior
    {
        protected override void OnMessage(WebSocketSharp.MessageEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败},无传入数据")));
                return;
            }
            ComputeSealHashInput computeSealHashInput = null;
            try
            {
                computeSealHashInput = JsonConvert.DeserializeObject<ComputeSealHashInput>(e.Data);
            }
            catch (Exception ex)
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败},无法解析传入数据")));
                return;
            }
            try
            {
                byte[] makerCertBytes = null;
                byte[] userCertBytes = null;
                // IDs are upper-cased and trimmed before lookup. A null MakerCertID throws here
                // and ends up in the Unknown reply.
                var sealAndCert = SealAndCertDic.GetSealAndCert(computeSealHashInput.MakerCertID.ToUpper().Trim());
                if (sealAndCert == null)
                {
                    Send(JsonConvert.SerializeObject(new BaseResult<string>(ErrorCode.获取UKEY证书错误.ToString())));
                    return;
                }
                makerCertBytes = sealAndCert.CertBytes;

                // A supplied UserCertBase64 takes precedence; UserCertID is consulted only when it
                // is null or empty.
                if (!string.IsNullOrEmpty(computeSealHashInput.UserCertBase64))
                {
                    userCertBytes = Convert.FromBase64String(computeSealHashInput.UserCertBase64);
                }
                else
                {
                    sealAndCert = SealAndCertDic.GetSealAndCert(computeSealHashInput.UserCertID.ToUpper().Trim());
                    if (sealAndCert == null)
                    {
                        Send(JsonConvert.SerializeObject(new BaseResult<string>(ErrorCode.获取UKEY证书错误.ToString())));
                        return;
                    }
                    userCertBytes = sealAndCert.CertBytes;
                }
                var picBytes = Convert.FromBase64String(computeSealHashInput.PicBase64);
                var startTime = DateTime.Parse(computeSealHashInput.SealStartTime);
                var endTime = DateTime.Parse(computeSealHashInput.SealEndTime);
                var picWidth = 0;
                var picHeight = 0;
                using (var ms = new MemoryStream(picBytes))
                {
                    using (var newMs = new MemoryStream())
                    {
                        var bm = (Bitmap)Bitmap.FromStream(ms);
                        // Pixel size divided by DPI, times 25.4, gives millimetres rounded to the
                        // nearest integer. For example, 300 px at 300 dpi is 25.4 mm, sent as 25.
                        picWidth = (int)Math.Round(bm.Width / bm.HorizontalResolution * 25.4);
                        picHeight = (int)Math.Round(bm.Height / bm.VerticalResolution * 25.4);
                        // The decoded bitmap is disposed once MakeTransparent's result is in bm,
                        // and that result is disposed after being written to newMs as PNG. The
                        // source stream ms stays open throughout, as GDI+ requires for images
                        // loaded from a stream.
                        using (var decoded = bm) bm = ToolClass.MakeTransparent(decoded);
                        using (bm) bm.Save(newMs, ImageFormat.Png);
                        picBytes = newMs.ToArray();
                    }
                }

                var result = -1;
                // Output capacity is the sum of the three inputs plus 4096 bytes, e.g. 1000 + 1200
                // + 30000 + 4096 = 36296. hashOutLength and lengthOfDigest go in as capacities and
                // come back as the bytes actually written.
                var hashOut = new byte[makerCertBytes.Length + userCertBytes.Length + picBytes.Length + 4096];
                var hashOutLength = hashOut.Length;
                var digest = new byte[64];
                uint lengthOfDigest = (uint)digest.Length;
                
                lock (Ukey.Lock)
                {
                    Ukey.AutoReset.Set();
                    // SealName is passed as UTF-8 with one zero byte appended, so "AB" becomes 41
                    // 42 00; a null SealName throws into the Unknown reply. Both times are
                    // re-formatted to a fixed 24-hour yyyy-MM-dd HH:mm:ss pattern.
                    result = Ukey.GetSealHash(makerCertBytes, makerCertBytes.Length, userCertBytes, userCertBytes.Length,
                        hashOut, ref hashOutLength, digest, ref lengthOfDigest,
                        picBytes, picBytes.Length, picWidth, picHeight, "png",
                        computeSealHashInput.SealType, 1,
                        Encoding.UTF8.GetBytes(computeSealHashInput.SealName).Concat(new byte[1])
                            .ToArray(),
                        "{D27474B4-1324-AA95-24D4-7B554E15F3C4}", "ES", "BRITETOR",
                        startTime.ToString("yyyy-MM-dd HH:mm:ss"), endTime.ToString("yyyy-MM-dd HH:mm:ss"));
                    Ukey.AutoReset.Set();
                }
                
                if (result != 0)
                {
                    Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.计算哈希失败.ToString()}:{result}")));
                    return;
                }
                hashOut = hashOut.Take(hashOutLength).ToArray();
                digest = digest.Take((int)lengthOfDigest).ToArray();
                Send(JsonConvert.SerializeObject(new DataResult<string, string, string>(Convert.ToBase64String(hashOut),
                    Convert.ToBase64String(digest), ErrorCode.Ok.ToString())));
            }
            catch (Exception ex)
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>(ErrorCode.Unknown.ToString() + ";" + ex.Message)));
            }
        }
    }
}
