using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using WebSocketSharp;
using Xunit;

namespace Security.Tests
{
    /// <summary>LocalWebSocketService as its users start it, on port 2012, over a key of the stand-in.</summary>
    public class Service : IDisposable
    {
        public readonly string KeyDir = Path.Combine(Path.GetTempPath(), "security-tests-key-" + Guid.NewGuid().ToString("N"));
        private readonly Process _process;
        private readonly string _binCopy;

        public Service() : this(null)
        {
        }

        /// <summary>With settings, the service runs from a copy of bin/ whose App.config holds them.</summary>
        protected Service(string settings)
        {
            Plug("rsa");
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            if (settings != null)
            {
                var copy = _binCopy = Path.Combine(Path.GetTempPath(), "security-tests-bin-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(copy);
                foreach (var file in Directory.GetFiles(bin)) System.IO.File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
                var config = Path.Combine(copy, "LocalWebSocketService.exe.config");
                System.IO.File.WriteAllText(config, System.IO.File.ReadAllText(config).Replace("<appSettings>", "<appSettings>" + settings)
                    .Replace("<add key=\"WithHCT\" value=\"false\" />", "").Replace("<add key=\"GMSeal\" value=\"false\" />", ""));
                bin = copy;
            }
            var info = new ProcessStartInfo("mono", "LocalWebSocketService.exe") { WorkingDirectory = bin, UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables["GX_UKEY_DIR"] = KeyDir;
            _process = Process.Start(info);
            Assert.Contains("Listening on port 2012", _process.StandardOutput.ReadLine());
            Thread.Sleep(1500);
        }

        /// <summary>Takes the key out (if one is in) and puts in a new one of the algorithm, as a person at the USB port does.</summary>
        public void Plug(string algorithm)
        {
            if (Directory.Exists(KeyDir))
            {
                Directory.Delete(KeyDir, true);
                WaitFor(() => Call("/CertInfo", "x")["CertInfolist"].Count() == 0);
            }
            var made = Keys.Insert(algorithm);
            Directory.Move(made, KeyDir);
            Environment.SetEnvironmentVariable("GX_UKEY_DIR", KeyDir);
            if (_process != null) WaitFor(() => Call("/CertInfo", "x")["CertInfolist"].Count() == 1);
        }

        public static void WaitFor(Func<bool> condition)
        {
            var until = DateTime.Now.AddSeconds(15);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out");
                Thread.Sleep(200);
            }
        }

        public string Send(string path, string message)
        {
            string answer = null;
            using (var done = new ManualResetEvent(false))
            using (var ws = new WebSocket("ws://127.0.0.1:2012" + path))
            {
                ws.OnMessage += (s, e) => { answer = e.Data; done.Set(); };
                ws.Connect();
                if (message != null) ws.Send(message);
                Assert.True(done.WaitOne(20000), "no answer from " + path);
            }
            return answer;
        }

        public JToken Call(string path, object input) => JToken.Parse(Send(path, input as string ?? JsonConvert.SerializeObject(input)));

        public string SignCertId => (string)Call("/CertInfo", "x")["CertInfolist"][0]["CertID"];
        public string EncCertId => (string)Call("/EncryptCertList", "x")["CertInfolist"][0]["CertID"];
        public byte[] File(string name) => System.IO.File.ReadAllBytes(Path.Combine(KeyDir, name));

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill();
            _process.WaitForExit();
            Directory.Delete(KeyDir, true);
            if (_binCopy != null) Directory.Delete(_binCopy, true);
        }
    }

    /// <summary>The service with WithHCT and GMSeal on, over a key that holds a GM seal.</summary>
    public sealed class HctService : Service
    {
        public static readonly byte[] GmSeal = Encoding.ASCII.GetBytes("GM seal package");

        public HctService() : base("<add key=\"WithHCT\" value=\"true\" /><add key=\"GMSeal\" value=\"true\" />")
        {
        }
    }

    public class HctServiceTests : IClassFixture<HctService>
    {
        private readonly HctService _s;
        public HctServiceTests(HctService service) { _s = service; }

        [Fact]
        public void GmSealAndTheHctTriggerInsteadOfUsbEvents()
        {
            var id = _s.SignCertId;
            Assert.Equal("获取UKEY印章图片错误", (string)_s.Call("/SealAndCertBase64", id)["error"]);
            Assert.Equal("Ok", (string)_s.Call("/WriteAuth", new { CertID = id, FileName = "_BRITETOR_GMSEAL_", DataBase64 = Convert.ToBase64String(HctService.GmSeal) })["error"]);
            var held = _s.KeyDir + ".out";
            Directory.Move(_s.KeyDir, held);
            Thread.Sleep(2500);
            Assert.Single(_s.Call("/CertInfo", "x")["CertInfolist"]);
            using (var udp = new UdpClient()) udp.Send(new byte[] { 1 }, 1, "127.0.0.1", 2013);
            Service.WaitFor(() => _s.Call("/CertInfo", "x")["CertInfolist"].Count() == 0);
            Directory.Move(held, _s.KeyDir);
            using (var udp = new UdpClient()) udp.Send(new byte[] { 1 }, 1, "127.0.0.1", 2013);
            Service.WaitFor(() => _s.Call("/CertInfo", "x")["CertInfolist"].Count() == 1);
            Assert.Equal(Convert.ToBase64String(HctService.GmSeal), (string)_s.Call("/SealAndCertBase64", id)["CertSeal"]);
        }
    }

    [Collection("service")]
    public class ServiceTests : IClassFixture<Service>
    {
        private readonly Service _s;
        public ServiceTests(Service service)
        {
            _s = service;
            if (!Directory.Exists(_s.KeyDir) || System.IO.File.Exists(Path.Combine(_s.KeyDir, "sm2"))) _s.Plug("rsa");
        }

        private static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        [Fact]
        public void KeyInformation()
        {
            var id = _s.SignCertId;
            Assert.Equal(new X509Certificate2(_s.File("sign.der")).SerialNumber, id);
            Assert.Contains("测试用户 sign", (string)_s.Call("/CertInfo", "x")["CertInfolist"][0]["CertCN"]);
            Assert.Equal(Encoding.ASCII.GetString(_s.File("serial")).Trim(), (string)_s.Call("/SerialId", id)["result"]);
            var products = _s.Call("/Products", id);
            Assert.Equal("Ok", (string)products["error"]);
            Assert.Equal("", (string)products["result"]);
            Assert.Equal(Convert.ToBase64String(_s.File("enc.der")), (string)_s.Call("/EncryptCertBase64", _s.EncCertId)["result"]);
            Assert.Equal("Ok", _s.Send("/Refresh", null));
            using (var other = new TcpClient())
                Assert.ThrowsAny<SocketException>(() => other.Connect("127.0.0.2", 2012));
        }

        [Fact]
        public void SealPictureComesWithItsWhiteMadeTransparent()
        {
            var answer = _s.Call("/SealAndCertBase64", _s.SignCertId);
            Assert.Equal(Convert.ToBase64String(_s.File("sign.der")), (string)answer["CertBase64"]);
            using (var seal = new Bitmap(new MemoryStream(Convert.FromBase64String((string)answer["CertSeal"]))))
            {
                Assert.Equal(0, seal.GetPixel(100, 100).A);
                Assert.Equal(Color.FromArgb(255, 255, 0, 0), seal.GetPixel(100, 12));
            }
        }

        [Fact]
        public void SignsWithTheKeyAfterThePin()
        {
            var id = _s.SignCertId;
            var data = B64("签名原文");
            var hash = (string)_s.Call("/Hash", new { CertID = id, DataBase64 = data })["result"];
            Assert.Equal(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("签名原文")), Convert.FromBase64String(hash));
            var signed = _s.Call("/SignDataEx", new { CertID = id, HashBase64 = hash, StrPin = Keys.Pin });
            Assert.Equal("Ok", (string)signed["Error"]);
            Assert.Equal("{\"error\":\"Ok\"}", _s.Send("/VerifySig", JsonConvert.SerializeObject(new { CertID = id, DataBase64 = data, SignatureBase64 = signed["SignMsgBase64"] })));
            Assert.Contains("签名验证失败", _s.Send("/VerifySig", JsonConvert.SerializeObject(new { CertID = id, DataBase64 = B64("改过的"), SignatureBase64 = signed["SignMsgBase64"] })));
            Assert.Equal("PIN码错误", (string)_s.Call("/SignDataEx", new { CertID = id, HashBase64 = hash, StrPin = "000000" })["error"]);

            var auth = _s.Call("/Auth", new { CertID = id, ConnectionId = "conn-1", StrPin = Keys.Pin });
            var rsa = (RSACryptoServiceProvider)new X509Certificate2(_s.File("sign.der")).PublicKey.Key;
            Assert.True(rsa.VerifyData(Encoding.UTF8.GetBytes("conn-1"), "SHA1", Convert.FromBase64String((string)auth["result"])));

            var request = new { digestMessages = new[] { new { hashData = hash, fileUniqueId = "f1", signUniqueId = "s1" } } };
            var signData = _s.Call("/SignData", new { CertID = id, strpin = Keys.Pin, signdataHash = JsonConvert.SerializeObject(request) });
            Assert.Equal("Ok", (string)signData["error"]);
        }

        [Fact]
        public void PinIsCheckedCountedAndChanged()
        {
            var id = _s.SignCertId;
            Assert.Equal("Ok", _s.Send("/VerifyPin", JsonConvert.SerializeObject(new { CertID = id, Pin = Keys.Pin })));
            Assert.Equal("PIN码错误", _s.Send("/VerifyPin", JsonConvert.SerializeObject(new { CertID = id, Pin = "1" })));
            Assert.Equal("9", Encoding.ASCII.GetString(_s.File("retries")).Trim());
            Assert.Equal("Ok", _s.Send("/VerifyEncryptPin", JsonConvert.SerializeObject(new { CertID = _s.EncCertId, Pin = Keys.Pin })));
            Assert.Equal("获取UKEY证书错误", _s.Send("/VerifyEncryptPin", JsonConvert.SerializeObject(new { CertID = id, Pin = Keys.Pin })));
            Assert.Contains("Ok", _s.Send("/ChangePin", JsonConvert.SerializeObject(new { CertID = id, OldPin = Keys.Pin, NewPin = "87654321" })));
            Assert.Equal("PIN码错误", _s.Send("/VerifyPin", JsonConvert.SerializeObject(new { CertID = id, Pin = Keys.Pin })));
            Assert.Contains("Ok", _s.Send("/ChangePin", JsonConvert.SerializeObject(new { CertID = id, OldPin = "87654321", NewPin = Keys.Pin })));
            Assert.Equal("文件写入失败", _s.Send("/ChangePin", "{}"));
        }

        [Fact]
        public void DecryptsWithTheEncryptionKey()
        {
            var rsa = (RSACryptoServiceProvider)new X509Certificate2(_s.File("enc.der")).PublicKey.Key;
            var cipher = Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes("机密"), false));
            var answer = _s.Call("/Decrypt", new { CertID = _s.EncCertId, DataBase64 = cipher, StrPin = Keys.Pin });
            Assert.Equal("机密", Encoding.UTF8.GetString(Convert.FromBase64String((string)answer["result"])));
            Assert.Equal("解密失败", (string)_s.Call("/Decrypt", new { CertID = _s.EncCertId, DataBase64 = cipher, StrPin = "1" })["error"]);
        }

        [Fact]
        public void SealPackageIsMadeSignedReadAndVerified()
        {
            var id = _s.SignCertId;
            var picture = (string)_s.Call("/SealAndCertBase64", id)["CertSeal"];
            var hash = _s.Call("/ComputeSealHash", new { MakerCertID = id, UserCertID = id, PicBase64 = picture, SealName = "合同专用章", SealType = 2, SealStartTime = "2024-01-01", SealEndTime = "2030-12-31" });
            var signature = _s.Call("/SignDataEx", new { CertID = id, HashBase64 = hash["result2"], StrPin = Keys.Pin })["SignMsgBase64"];
            var seal = (string)_s.Call("/ComputeSeal", new { SealWithoutSigBase64 = hash["result"], SigBase64 = signature })["result"];

            var info = _s.Call("/GetSealInfo", new { SealBase64 = seal });
            Assert.Equal("Ok", (string)info["error"]);
            Assert.Equal(Convert.ToBase64String(_s.File("sign.der")), (string)info["result"]);
            Assert.Equal("合同专用章", (string)info["result9"]);
            Assert.Equal("2030-12-31 00:00:00", (string)info["result14"]);
            Assert.Equal((string)signature, (string)info["result16"]);

            Assert.Equal("Ok", (string)_s.Call("/VerifySealData", new { SealBase64 = seal, RootCertBase64 = Convert.ToBase64String(_s.File("ca.der")) })["error"]);
            var other = Keys.Insert("rsa");
            Assert.Contains("印章数据验证错误:-3", (string)_s.Call("/VerifySealData", new { SealBase64 = seal, RootCertBase64 = Convert.ToBase64String(System.IO.File.ReadAllBytes(Path.Combine(other, "ca.der"))) })["error"]);
            var changed = Convert.FromBase64String(seal);
            changed[changed.Length - 80] ^= 1;
            Assert.Contains("印章数据验证错误", (string)_s.Call("/VerifySealData", new { SealBase64 = Convert.ToBase64String(changed) })["error"]);
        }

        [Fact]
        public void WritesToTheKeyAreReadBack()
        {
            Assert.Equal("Ok", (string)_s.Call("/WriteAuth", new { CertID = _s.SignCertId, FileName = "auth1", DataBase64 = B64("授权") })["error"]);
            Assert.Equal(B64("授权"), (string)_s.Call("/ReadUkey", new { CertID = _s.SignCertId, FileName = "auth1" })["result"]);
            Assert.StartsWith("文件读取失败", (string)_s.Call("/ReadUkey", new { CertID = _s.SignCertId, FileName = "none" })["error"]);
            var register = new { StandardKeyBase64 = B64("<register/>"), KeyForHaitaiBase64 = "", SupportedProducts = new[] { "pdf" } };
            Assert.Equal("Ok", (string)_s.Call("/WriteUkey", new { CertID = _s.SignCertId, Register = register })["error"]);
            Assert.Equal(B64("<register/>"), (string)_s.Call("/ReadUkey", new { CertID = _s.SignCertId, FileName = "UserInfo" })["result"]);
            Assert.Equal("", (string)_s.Call("/Products", _s.SignCertId)["result"]);
        }

        [Fact]
        public void WrittenPictureIsServedAfterReinsert()
        {
            var id = _s.SignCertId;
            var picture = Convert.ToBase64String(System.IO.File.ReadAllBytes(Path.Combine(Keys.Repository, "tests/Security.Tests/seal.png")));
            Assert.Equal("Ok", (string)_s.Call("/WritePic", new { CertID = id, SealID = "s1", SealName = "公章", CompName = "测试单位", MakeSealName = "制章", Width = 40, Height = 40, PicBase64 = picture })["error"]);
            var keyDir = _s.KeyDir;
            var held = keyDir + ".out";
            Directory.Move(keyDir, held);
            Service.WaitFor(() => _s.Call("/CertInfo", "x")["CertInfolist"].Count() == 0);
            Directory.Move(held, keyDir);
            Service.WaitFor(() => _s.Call("/CertInfo", "x")["CertInfolist"].Count() == 1);
            using (var seal = new Bitmap(new MemoryStream(Convert.FromBase64String((string)_s.Call("/SealAndCertBase64", id)["CertSeal"]))))
                Assert.Equal(64, seal.Width);
        }

        [Fact]
        public void ESealIsImportedWrittenAndRead()
        {
            var id = _s.SignCertId;
            var rsa = (RSACryptoServiceProvider)new X509Certificate2(_s.File("enc.der")).PublicKey.Key;
            var key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            var wrapped = Convert.ToBase64String(rsa.Encrypt(key, false));
            Assert.Equal("Ok", (string)_s.Call("/ImportSymKey", new { CertID = id, AppSymKeyEncBase64 = wrapped, DataSymKeyEncBase64 = wrapped })["error"]);
            var eseal = new DerSequence(new DerIA5String("DEV1"), new DerUtf8String("测试印章"), new DerIA5String("4401000000001")).GetEncoded();
            var sm4 = new PaddedBufferedBlockCipher(new SM4Engine(), new Pkcs7Padding());
            sm4.Init(true, new KeyParameter(key));
            Assert.Equal("Ok", (string)_s.Call("/WriteESeal", new { CertID = id, ESealEncBase64 = Convert.ToBase64String(sm4.DoFinal(eseal)) })["error"]);
            var read = _s.Call("/ReadESeal", id);
            Assert.Equal("测试印章", (string)read["result"]["YZMC"]);
            Assert.Equal(Convert.ToBase64String(eseal), (string)read["data"]);
        }

        [Fact]
        public void GeneratesASealPicture()
        {
            var answer = _s.Call("/GeneratePic", new { CompanyName = "测试科技有限公司", SealName = "合同专用章", Size = 240 });
            using (var seal = new Bitmap(new MemoryStream(Convert.FromBase64String((string)answer["result"]))))
            {
                Assert.Equal(240, seal.Width);
                Assert.Equal(Color.FromArgb(255, 255, 0, 0), seal.GetPixel(120, 120));
                Assert.True(Enumerable.Range(60, 120).Any(x => Enumerable.Range(20, 20).Any(y => seal.GetPixel(x, y).G < 128)), "company text drawn along the top arc");
            }
        }

        [Fact]
        public void BadInputGetsItsError()
        {
            Assert.Contains("文件写入失败", _s.Send("/Hash", ""));
            Assert.Contains("文件写入失败", _s.Send("/WriteAuth", "{not json"));
            Assert.Contains("获取UKEY证书错误", _s.Send("/ReadUkey", "{\"CertID\":\"00\",\"FileName\":\"a\"}"));
            Assert.Contains("获取UKEY证书错误", _s.Send("/SealAndCertBase64", "00"));
            Assert.Contains("文件写入失败", _s.Send("/WriteESeal", ""));
            Assert.Contains("获取UKEY证书错误", _s.Send("/VerifySig", "{\"CertID\":\"00\"}"));
        }

        [Fact]
        public void Sm2KeyHashesSignsAndDecrypts()
        {
            _s.Plug("sm2");
            System.IO.File.WriteAllText(Path.Combine(_s.KeyDir, "sm2"), "");
            var id = _s.SignCertId;
            var data = B64("国密");
            var hash = (string)_s.Call("/Hash", new { CertID = id, DataBase64 = data })["result"];
            Assert.Equal(LocalWebSocketService.SMToolClass.GetSM3(Encoding.UTF8.GetBytes("国密"), _s.File("sign.der")), Convert.FromBase64String(hash));
            var signature = _s.Call("/SignDataEx", new { CertID = id, HashBase64 = hash, StrPin = Keys.Pin })["SignMsgBase64"];
            Assert.Equal(64, Convert.FromBase64String((string)signature).Length);
            Assert.Equal("{\"error\":\"Ok\"}", _s.Send("/VerifySig", JsonConvert.SerializeObject(new { CertID = id, DataBase64 = data, SignatureBase64 = signature })));
            var publicKey = new X509Certificate2(_s.File("enc.der")).GetPublicKey();
            var cipher = LocalWebSocketService.SMToolClass.Encrypt(publicKey, Encoding.UTF8.GetBytes("国密机密"));
            var answer = _s.Call("/Decrypt", new { CertID = _s.EncCertId, DataBase64 = Convert.ToBase64String(cipher), StrPin = Keys.Pin });
            Assert.Equal("国密机密", Encoding.UTF8.GetString(Convert.FromBase64String((string)answer["result"])));
        }
    }
}
