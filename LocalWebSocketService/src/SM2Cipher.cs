/*
 * Implements SM2 public-key encryption as a streaming cipher, and builds CMS enveloped data whose
 * content key is wrapped for each recipient through SMToolClass.Encrypt. An SM2Cipher instance
 * holds the state of one message. Call Init_enc (which returns C1) or Init_dec (which takes C1)
 * first, then Encrypt or Decrypt over the data in any number of chunks, then Dofinal once to
 * obtain C3. The generator encrypts the content with a fresh symmetric key and IV, then hands that
 * key to AddReceiverToEnvelopedData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using ECPoint = Org.BouncyCastle.Math.EC.ECPoint;

namespace LocalWebSocketService
{
    /// <summary>
    /// SM2 公钥加密 (GM/T 0003.4)：C1 = kG，(x2,y2) = kP，C2 = M ⊕ KDF(x2||y2)，C3 = SM3(x2||M||y2)。
    /// Encrypt/Decrypt 就地变换数据，Dofinal 给出 C3。
    /// </summary>
    public class SM2Cipher
    {
        /// <summary>
        /// 32-byte big-endian coordinates of the shared point; both the KDF and C3 consume them.
        /// </summary>
        private byte[] _x2;
        private byte[] _y2;
        private SM3Digest _c3;
        private uint _counter;
        private byte[] _keyStream;
        /// <summary>
        /// Next unused byte of _keyStream; when it equals the buffer length, the next block must be
        /// derived.
        /// </summary>
        private int _keyOffset;

        public ECPoint Init_enc(ECPoint userKey)
        {
            BigInteger k;
            var random = new SecureRandom();
            // Rejection sampling keeps k in [1, n−1]: a random value of n's bit length is redrawn
            // when it is zero or not below n.
            do
            {
                k = new BigInteger(SMToolClass.ecc_n.BitLength, random);
            } while (k.SignValue == 0 || k.CompareTo(SMToolClass.ecc_n) >= 0);
            Reset(userKey.Multiply(k).Normalize());
            return SMToolClass.ecc_point_g.Multiply(k).Normalize();
        }

        public void Init_dec(BigInteger userD, ECPoint c1)
        {
            // dB·C1 = dB·kG = kP, so the receiver derives the same keystream and hash input as the
            // sender.
            Reset(c1.Multiply(userD).Normalize());
        }

        public void Encrypt(byte[] data)
        {
            // C3 covers the plaintext, so encryption hashes before the XOR and Decrypt hashes
            // after it. Chunk boundaries do not matter, since the hash and the keystream carry
            // over between calls.
            _c3.BlockUpdate(data, 0, data.Length);
            Xor(data);
        }

        public void Decrypt(byte[] data)
        {
            Xor(data);
            _c3.BlockUpdate(data, 0, data.Length);
        }

        public void Dofinal(byte[] c3)
        {
            // Appending y2 completes SM3(x2 || M || y2); c3 needs 32 bytes starting at offset 0.
            _c3.BlockUpdate(_y2, 0, _y2.Length);
            _c3.DoFinal(c3, 0);
        }

        private void Reset(ECPoint p2)
        {
            _x2 = SMToolClass.To32Bytes(p2.AffineXCoord.ToBigInteger());
            _y2 = SMToolClass.To32Bytes(p2.AffineYCoord.ToBigInteger());
            _c3 = new SM3Digest();
            _c3.BlockUpdate(_x2, 0, _x2.Length);
            _counter = 1;
            _keyStream = new byte[32];
            // Starting at the end of the buffer forces the first Xor byte to derive block 1.
            _keyOffset = _keyStream.Length;
        }

        private void Xor(byte[] data)
        {
            for (var i = 0; i < data.Length; i++)
            {
                if (_keyOffset == _keyStream.Length)
                {
                    var kdf = new SM3Digest();
                    kdf.BlockUpdate(_x2, 0, _x2.Length);
                    kdf.BlockUpdate(_y2, 0, _y2.Length);
                    // The counter is appended as four big-endian bytes; a 70-byte message uses
                    // counters 1, 2 and 3 (96 bytes), leaving 26 bytes unused.
                    kdf.BlockUpdate(new[] { (byte)(_counter >> 24), (byte)(_counter >> 16), (byte)(_counter >> 8), (byte)_counter }, 0, 4);
                    kdf.DoFinal(_keyStream, 0);
                    _counter++;
                    _keyOffset = 0;
                }
                data[i] ^= _keyStream[_keyOffset++];
            }
        }
    }

    /// <summary>
    /// 以 SM2 加密会话密钥的 CMS 数字信封 (EnvelopedData，KeyTransRecipientInfo)。
    /// </summary>
    public class SM2CmsEnvelopedDataGenerator
    {
        /// <summary>SM2 公钥加密算法标识</summary>
        public const string Sm2EncryptionOid = "1.2.156.10197.1.301.3";

        private readonly SecureRandom _random;
        private readonly X509Certificate2Collection _recipients;

        public SM2CmsEnvelopedDataGenerator(X509Certificate2Collection recipients) : this(new SecureRandom(), recipients)
        {
        }

        public SM2CmsEnvelopedDataGenerator(SecureRandom random, X509Certificate2Collection recipients)
        {
            _random = random;
            _recipients = recipients;
        }

        public CmsEnvelopedData GenerateSM2CmsEnvelopedData(CmsProcessable content, string encryptionOid)
        {
            // The key generator and the cipher are both looked up by encryptionOid, which
            // BouncyCastle must know; the random 16-byte IV travels as the algorithm parameters.
            var key = GeneratorUtilities.GetKeyGenerator(encryptionOid).GenerateKey();
            var iv = new byte[16];
            _random.NextBytes(iv);
            var algorithm = new AlgorithmIdentifier(new DerObjectIdentifier(encryptionOid), new DerOctetString(iv));
            var cipher = CipherUtilities.GetCipher(algorithm.Algorithm);
            cipher.Init(true, ParameterUtilities.GetCipherParameters(algorithm.Algorithm,
                ParameterUtilities.CreateKeyParameter(algorithm.Algorithm, key), algorithm.Parameters.ToAsn1Object()));
            var plain = new MemoryStream();
            content.Write(plain);
            var encryptedContent = new EncryptedContentInfo(CmsObjectIdentifiers.Data, algorithm,
                new BerOctetString(cipher.DoFinal(plain.ToArray())));
            return AddReceiverToEnvelopedData(encryptedContent, new List<RecipientInfo>(), key);
        }

        /// <summary>
        /// 以原有接收方加上本生成器的接收方 (各自以其公钥加密 key) 组成新的信封。
        /// </summary>
        public CmsEnvelopedData AddReceiverToEnvelopedData(EncryptedContentInfo encryptedContent, List<RecipientInfo> recipientInfos, byte[] key)
        {
            // Existing recipients come first; a certificate listed twice yields two entries, and
            // an empty collection adds none.
            var recipients = new Asn1EncodableVector(recipientInfos.ToArray());
            foreach (var certificate in _recipients.Cast<X509Certificate2>())
            {
                var cert = new X509CertificateParser().ReadCertificate(certificate.RawData);
                // The raw subject public key bytes wrap the content key via SMToolClass.Encrypt,
                // and each recipient is identified by issuer and serial number.
                var publicKey = cert.CertificateStructure.SubjectPublicKeyInfo.PublicKeyData.GetBytes();
                recipients.Add(new RecipientInfo(new KeyTransRecipientInfo(
                    new RecipientIdentifier(new IssuerAndSerialNumber(cert.IssuerDN, cert.SerialNumber)),
                    new AlgorithmIdentifier(new DerObjectIdentifier(Sm2EncryptionOid)),
                    new DerOctetString(SMToolClass.Encrypt(publicKey, key)))));
            }
            var envelopedData = new EnvelopedData(null, new DerSet(recipients), encryptedContent, (Asn1Set)null);
            return new CmsEnvelopedData(new ContentInfo(CmsObjectIdentifiers.EnvelopedData, envelopedData));
        }
    }
}
