/*
 * Parses an existing seal, sent as Base64 in JSON, with Ukey.GetSealInfo and returns its
 * certificates, picture and descriptive fields as one DataResult. All outputs go to fixed-size
 * buffers and StringBuilders that the native call fills, and the byte arrays are then cut to the
 * lengths it reports. Empty or non-JSON input gets an early error reply, and any other exception
 * becomes an Unknown reply.
 */
using NLog;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;

namespace LocalWebSocketService
{
    class GetSealInfoInput
    {
        public string SealBase64 { get; set; }
    }
    class GetSealInfoHandler : WebSocketSharp.Server.WebSocketBehavior
    {
        protected override void OnMessage(WebSocketSharp.MessageEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败},无传入数据")));
                return;
            }
            GetSealInfoInput input = null;
            try
            {
                input = JsonConvert.DeserializeObject<GetSealInfoInput>(e.Data);
            }
            catch (Exception)
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.文件写入失败},无法解析传入数据")));
                return;
            }
            try
            {
                var sealBytes = Convert.FromBase64String(input.SealBase64);
                // Capacities are fixed rather than derived from the seal: 2048 bytes per
                // certificate, 2 MiB (2,097,152 bytes) for the picture and 512 for certCNOut. Each
                // length variable goes in as the capacity and comes back as the bytes written.
                var userCertOut = new byte[2048];
                var lengthOfUserCertOut = userCertOut.Length;
                var makerCertOut = new byte[2048];
                var lengthOfMakerCertOut = makerCertOut.Length;
                var picOut = new byte[2 * 1024 * 1024];
                var lengthOfPicOut = picOut.Length;
                
                // StringBuilder capacities of 64 or 32 characters bound the text fields the call
                // writes back.
                var userSignTimeOut = new StringBuilder(64);
                var makerSignTimeOut = new StringBuilder(64);
                var sealIdOut = new StringBuilder(64);
                var versionNoOut = 0;
                var sealLevelOut = 0;
                var timeStampOut = new StringBuilder(32);
                var picDataLenOut = 0;
                var picTypeOut = 0;
                // picTypeBuffer is read as a zero-terminated string, so bytes 70 6E 67 00 ...
                // decode to "png". If it holds no zero byte, all 64 bytes are decoded.
                var picTypeBuffer = new byte[64];

                var sealKeyIdOut = new StringBuilder(64);
                var certSerialOut = new StringBuilder(64);
                var sealHashOut = new StringBuilder(64);
                var certCNOut = new byte[512];
                var lengthOfCertCNOut = certCNOut.Length;

                var result = -1;
                // The device is called under Ukey.Lock with AutoReset set on both sides, matching
                // the other seal handlers.
                lock (Ukey.Lock)
                {
                    Ukey.AutoReset.Set();
                    result = Ukey.GetSealInfo(sealBytes, sealBytes.Length, userCertOut, ref lengthOfUserCertOut, 
                        makerCertOut, ref lengthOfMakerCertOut, picOut, ref lengthOfPicOut,
                        ref versionNoOut, ref sealLevelOut, 
                        timeStampOut, ref picDataLenOut, ref picTypeOut, picTypeBuffer,
                        userSignTimeOut, makerSignTimeOut, sealIdOut, sealKeyIdOut,
                        certSerialOut, sealHashOut,
                        certCNOut, ref lengthOfCertCNOut
                    );
                    Ukey.AutoReset.Set();
                }
                if (result != 0)
                {
                    Send(JsonConvert.SerializeObject(new BaseResult<string>($"{ErrorCode.获取印章信息失败.ToString()}:{result}")));
                    return;
                }
                userCertOut = userCertOut.Take(lengthOfUserCertOut).ToArray();
                makerCertOut = makerCertOut.Take(lengthOfMakerCertOut).ToArray();
                picOut = picOut.Take(lengthOfPicOut).ToArray();
                // The status code is the first argument here, whereas the compute handlers pass it
                // last. picDataLenOut is sent as a string but picTypeOut as an int, and certCNOut
                // is sent as Base64 of its raw bytes rather than as decoded text.
                Send(JsonConvert.SerializeObject(new DataResult<string, string, string, string, int, int, string, string, int, string, string, string, string, string, string, string, string>(ErrorCode.Ok.ToString(),
                    Convert.ToBase64String(userCertOut),
                    Convert.ToBase64String(makerCertOut),
                    Convert.ToBase64String(picOut),
                    versionNoOut, sealLevelOut, timeStampOut.ToString(), picDataLenOut.ToString(), picTypeOut,
                    Encoding.UTF8.GetString(picTypeBuffer.TakeWhile(s => !s.Equals((byte)0)).ToArray()),
                    userSignTimeOut.ToString(),
                    makerSignTimeOut.ToString(),
                    sealIdOut.ToString(), sealKeyIdOut.ToString(), certSerialOut.ToString(), sealHashOut.ToString(),
                    Convert.ToBase64String(certCNOut.Take(lengthOfCertCNOut)
                        .ToArray()))));
            }
            catch (Exception ex)
            {
                Send(JsonConvert.SerializeObject(new BaseResult<string>(ErrorCode.Unknown.ToString() + ";" + ex.Message)));
            }
        }
    }
}
