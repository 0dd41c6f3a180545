// Stand-in for the time-stamp client control (TsaActiveXver4) and the time-stamp server it talks
// to: the server's part runs here. Tokens are real RFC 3161 time-stamp tokens over the SHA-256 of a
// file or a text, signed by this stand-in's own TSA key (made on first use). Its folder is
// GX_TSA_DIR (default: LocalApplicationData/GxTsa): tsa.p12 holds the TSA key and certificate,
// users.txt the accounts LoginByUsername accepts, one "name:password" a line.
// Error codes are those GxTsaDateTimeProvider.ToDescription lists.
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

namespace AxTsaActiveXver4Lib
{
    public class AxTsaActiveXver4 : Control, ISupportInitialize
    {
        private const int EmptyPath = 0x1, FileOpenFailed = 0x2, EmptyUser = 0x3, WrongUser = 0x6, UkeyAuthFailed = 0x9,
            NoUkey = 0xC, EmptyInput = 0x0B000403, IssueFailed = 0x0B000409, NotVerified = 0x0B000410, BadParameter = 0x0B000419;

        private int _lastError;
        private bool _loggedIn;

        /// <summary>
        /// OcxState is only stored in this stub and never used, unlike a Windows Forms AxHost,
        /// where state set before EndInit is loaded into the ActiveX control when the control is
        /// created.
        /// </summary>
        public AxHost.State OcxState { get; set; }

        public void BeginInit() { }

        public void EndInit() { }

        public static string Folder
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("GX_TSA_DIR");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GxTsa");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public int SOF_GetLastError() => _lastError;

        public int SetSystemParameter(string address, int port, int validationPort)
        {
            return _lastError = string.IsNullOrEmpty(address) || port <= 0 || validationPort <= 0 ? BadParameter : 0;
        }

        public int LoginByUsername(string user, string password)
        {
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password)) return _lastError = EmptyUser;
            var users = Path.Combine(Folder, "users.txt");
            _loggedIn = File.Exists(users) && File.ReadAllLines(users).Any(l => l.Trim() == user + ":" + password);
            return _lastError = _loggedIn ? 0 : WrongUser;
        }

        public int LoginByUKey(string pin)
        {
            var device = new StringBuilder(128);
            var handle = IntPtr.Zero;
            uint retries = 0;
            if (ListHW(device) == 0 || ConnectDevAndBeginTransaction(device, ref handle) == 0) return _lastError = NoUkey;
            _loggedIn = VerifyUserPincode(handle, pin, ref retries) != 0;
            DisconnectDevAndRelease(handle);
            return _lastError = _loggedIn ? 0 : UkeyAuthFailed;
        }

        public string SOF_CreateTimeStampRequest(string filename)
        {
            if (string.IsNullOrEmpty(filename)) return Fail(EmptyPath);
            byte[] data;
            try { data = File.ReadAllBytes(filename); }
            catch (Exception) { return Fail(FileOpenFailed); }
            return Request(data);
        }

        public string SOF_CreateTimeStampRequestByPlain(string text)
        {
            return string.IsNullOrEmpty(text) ? Fail(EmptyInput) : Request(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>The server's part: issues a token for the request, once logged in.</summary>
        public string SOF_CreateTimeStampResponse(string request)
        {
            if (string.IsNullOrEmpty(request)) return Fail(EmptyInput);
            if (!_loggedIn) return Fail(IssueFailed);
            try
            {
                var store = Authority();
                var alias = store.Aliases.Cast<string>().First(store.IsKeyEntry);
                var cert = store.GetCertificate(alias).Certificate;
                var generator = new TimeStampTokenGenerator(store.GetKey(alias).Key, cert, TspAlgorithms.Sha256, "1.2.156.1.8888");
                generator.SetCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new[] { cert })));
                var response = new TimeStampResponseGenerator(generator, TspAlgorithms.Allowed)
                    .Generate(new TimeStampRequest(Convert.FromBase64String(request)), new BigInteger(64, new SecureRandom()), DateTime.UtcNow);
                if (response.TimeStampToken == null) return Fail(IssueFailed);
                _lastError = 0;
                return Convert.ToBase64String(response.TimeStampToken.GetEncoded());
            }
            catch (Exception)
            {
                return Fail(IssueFailed);
            }
        }

        /// <summary>1 time, 2 signature, 3 certificate (base64), 4 hash algorithm, 5 serial number, 6 hash (base64)</summary>
        public string SOF_GetTimeStampInfo(string timestamp, int type)
        {
            if (string.IsNullOrEmpty(timestamp)) return Fail(EmptyInput);
            var token = new TimeStampToken(new CmsSignedData(Convert.FromBase64String(timestamp)));
            var info = token.TimeStampInfo;
            _lastError = 0;
            switch (type)
            {
                case 1: return info.GenTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                case 2: return Convert.ToBase64String(token.ToCmsSignedData().GetSignerInfos().GetSigners().Cast<SignerInformation>().First().GetSignature());
                case 3: return Convert.ToBase64String(SignerCertificate(token).GetEncoded());
                case 4: return DigestUtilities.GetAlgorithmName(new DerObjectIdentifier(info.MessageImprintAlgOid));
                case 5: return info.SerialNumber.ToString();
                case 6: return Convert.ToBase64String(info.GetMessageImprintDigest());
                default: return Fail(BadParameter);
            }
        }

        public int SOF_VerifyTimeStamp(string filename, string timestamp)
        {
            if (string.IsNullOrEmpty(filename)) return _lastError = EmptyPath;
            byte[] data;
            try { data = File.ReadAllBytes(filename); }
            catch (Exception) { return _lastError = FileOpenFailed; }
            return Verify(data, timestamp);
        }

        public int SOF_VerifyTimeStampByPlain(string text, string timestamp)
        {
            return text == null ? _lastError = EmptyInput : Verify(Encoding.UTF8.GetBytes(text), timestamp);
        }

        private int Verify(byte[] data, string timestamp)
        {
            if (string.IsNullOrEmpty(timestamp)) return _lastError = EmptyInput;
            try
            {
                var token = new TimeStampToken(new CmsSignedData(Convert.FromBase64String(timestamp)));
                token.Validate(SignerCertificate(token));
                var digest = DigestUtilities.CalculateDigest(new DerObjectIdentifier(token.TimeStampInfo.MessageImprintAlgOid), data);
                return _lastError = digest.SequenceEqual(token.TimeStampInfo.GetMessageImprintDigest()) ? 0 : NotVerified;
            }
            catch (Exception)
            {
                return _lastError = NotVerified;
            }
        }

        private string Request(byte[] data)
        {
            var generator = new TimeStampRequestGenerator();
            generator.SetCertReq(true);
            _lastError = 0;
            return Convert.ToBase64String(generator.Generate(TspAlgorithms.Sha256, DigestUtilities.CalculateDigest("SHA256", data),
                new BigInteger(64, new SecureRandom())).GetEncoded());
        }

        private string Fail(int error)
        {
            _lastError = error;
            return string.Empty;
        }

        private static X509Certificate SignerCertificate(TimeStampToken token)
        {
            return token.GetCertificates("Collection").GetMatches(token.SignerID).Cast<X509Certificate>().First();
        }

        /// <summary>The TSA's key and certificate, made on first use.</summary>
        private static Pkcs12Store Authority()
        {
            var path = Path.Combine(Folder, "tsa.p12");
            var password = "gx-tsa".ToCharArray();
            var store = new Pkcs12StoreBuilder().Build();
            if (File.Exists(path))
            {
                using (var file = File.OpenRead(path))
                    store.Load(file, password);
                return store;
            }
            var keys = new RsaKeyPairGenerator();
            keys.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            var pair = keys.GenerateKeyPair();
            var name = new X509Name("CN=GX Time Stamp Authority (stand-in)");
            var certGen = new X509V3CertificateGenerator();
            certGen.SetSerialNumber(BigInteger.One);
            certGen.SetIssuerDN(name);
            certGen.SetSubjectDN(name);
            certGen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certGen.SetNotAfter(DateTime.UtcNow.AddYears(20));
            certGen.SetPublicKey(pair.Public);
            certGen.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.IdKPTimeStamping));
            var cert = certGen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private));
            store.SetKeyEntry("tsa", new AsymmetricKeyEntry(pair.Private), new[] { new X509CertificateEntry(cert) });
            using (var file = File.Create(path))
                store.Save(file, password, new SecureRandom());
            return store;
        }

        [DllImport("ReadKeyDll.dll")]
        private static extern int ListHW(StringBuilder name);

        [DllImport("ReadKeyDll.dll")]
        private static extern int ConnectDevAndBeginTransaction(StringBuilder name, ref IntPtr handle);

        [DllImport("ReadKeyDll.dll")]
        private static extern int VerifyUserPincode(IntPtr handle, string pin, ref uint retries);

        [DllImport("ReadKeyDll.dll")]
        private static extern int DisconnectDevAndRelease(IntPtr handle);
    }
}
