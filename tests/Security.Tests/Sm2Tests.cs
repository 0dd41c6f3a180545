/*
 * Tests the SM2 encryption helpers on keys placed by `Keys.Insert`, and the PIN prompt served over
 * a local WebSocket. The cipher and envelope tests read the recipient's PEM private key from the
 * same directory that holds the DER certificate. The PIN test queues a scripted answer with
 * `Dialogs.Answer` before each request, so the dialog the handler opens is answered without a
 * person.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using LocalWebSocketService;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using WebSocketSharp;
using WebSocketSharp.Server;
using Xunit;

namespace Security.Tests
{
    public class Sm2Tests
    {
        /// <summary>
        /// Reads `&lt;role&gt;.key` from the key directory as PEM and returns its private scalar; a
        /// key that is not EC makes the cast throw.
        /// </summary>
        private static BigInteger PrivateKey(string dir, string role)
        {
            using (var reader = new StreamReader(Path.Combine(dir, role + ".key")))
                return ((ECPrivateKeyParameters)new PemReader(reader).ReadObject()).D;
        }

        [Fact]
        public void CipherRoundTripsAndRefusesATamperedText()
        {
            var dir = Keys.Insert("sm2");
            var publicKey = new X509Certificate2(Path.Combine(dir, "enc.der")).GetPublicKey();
            var plain = Encoding.UTF8.GetBytes(new string('密', 50));
            var cipher = SMToolClass.Encrypt(publicKey, plain);
            // The cipher adds a fixed 96 bytes to any plaintext: 50 three-byte UTF-8 characters
            // give 150 bytes, so 246 are expected.
            Assert.Equal(96 + plain.Length, cipher.Length);
            var d = SMToolClass.To32Bytes(PrivateKey(dir, "enc"));
            Assert.Equal(plain, SMToolClass.Decrypt(d, cipher));
            // Flipping a single bit must make `Decrypt` return null rather than altered plaintext.
            cipher[100] ^= 1;
            Assert.Null(SMToolClass.Decrypt(d, cipher));
        }

        [Fact]
        public void EnvelopeRoundTripsAndTakesANewRecipient()
        {
            var first = Keys.Insert("sm2");
            var second = Keys.Insert("sm2");
            var firstCert = new X509Certificate2(Path.Combine(first, "enc.der"));
            var secondCert = new X509Certificate2(Path.Combine(second, "enc.der"));
            var content = Encoding.UTF8.GetBytes("数字信封内容");
            var envelope = SMToolClass.CreateEnvelopedData(new X509Certificate2Collection(firstCert), content);
            var firstKey = SMToolClass.To32Bytes(PrivateKey(first, "enc"));
            Assert.Equal(content, SMToolClass.UnpackEnvelopedData(firstCert, firstKey, envelope));
            // A second key pair that was not a recipient cannot open the envelope and gets null.
            Assert.Null(SMToolClass.UnpackEnvelopedData(secondCert, SMToolClass.To32Bytes(PrivateKey(second, "enc")), envelope));

            // The session key is recovered from the first recipient's entry, so new recipients can
            // be added without re-encrypting the content.
            var sessionKey = SMToolClass.Decrypt(firstKey, SMToolClass.GetEncryptedKeyFromEnvelopedData(firstCert, envelope));
            var widened = SMToolClass.AddRecipientInfosToEnvelopedData(new X509Certificate2Collection(secondCert), envelope, sessionKey);
            Assert.Equal(content, SMToolClass.UnpackEnvelopedData(secondCert, SMToolClass.To32Bytes(PrivateKey(second, "enc")), widened));
            // The widened envelope must still open for the original recipient.
            Assert.Equal(content, SMToolClass.UnpackEnvelopedData(firstCert, firstKey, widened));
        }

        [Fact]
        public void PromptPinAsksUntilTheKeyAcceptsOrTheUserCancels()
        {
            Keys.Insert("rsa");
            SealAndCertDic.Update();
            var id = SealAndCertDic.GetSignCertList().Single().SerialNumber;
            var server = new WebSocketServer(2112);
            server.AddWebSocketService<PromptPinHandler>("/PromptPin");
            server.Start();
            try
            {
                // Opens a fresh socket, sends the certificate serial number, and blocks up to 20
                // seconds for the single reply the handler sends.
                string Ask()
                {
                    string answer = null;
                    using (var done = new ManualResetEvent(false))
                    using (var ws = new WebSocket("ws://127.0.0.1:2112/PromptPin"))
                    {
                        ws.OnMessage += (s, e) => { answer = e.Data; done.Set(); };
                        ws.Connect();
                        ws.Send(id);
                        Assert.True(done.WaitOne(20000));
                    }
                    return answer;
                }
                Dialogs.Answer(Keys.Pin);
                Assert.Equal("{\"result\":\"" + Keys.Pin + "\",\"error\":\"Ok\"}", Ask());
                // Cancelling the dialog must yield an error-only JSON reply, and the button
                // pressed is recorded.
                Dialogs.Answer(null, System.Windows.Forms.DialogResult.Cancel);
                Assert.Equal("{\"error\":\"用户取消\"}", Ask());
                Assert.Equal("取消", Dialogs.LastButton);
            }
            finally
            {
                // Stopping in `finally` frees port 2112 even when an assertion fails.
                server.Stop();
            }
        }
    }
}
