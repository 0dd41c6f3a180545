/*
 * Implements SM2 signing, verification and public-key encryption on the SM2 recommended curve with
 * SM3 hashing, plus CMS enveloped-data helpers that wrap a symmetric content key for certificate
 * holders. A public key can arrive as a certificate, as raw 32-byte X and Y coordinates, as a
 * point or as a key pair. Each overload reduces its input to X and Y bytes and forwards it to the
 * coordinate overload, which validates the point on the curve. Signing and verifying both hash the
 * message behind the Z value from GetZ, so both sides need the same userId and curve constants.
 * Signatures are 64 bytes (r followed by s), and encrypted data is laid out as point, hash, then
 * ciphertext. The envelope methods find the recipient by certificate serial number, unwrap the
 * content key with Decrypt or a caller function, and decrypt the content in GetOriginalData.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Crypto.IO;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Security;
using Math = System.Math;
using ECPoint = Org.BouncyCastle.Math.EC.ECPoint;
using ECCurve = Org.BouncyCastle.Math.EC.ECCurve;

namespace LocalWebSocketService
{
    /// <summary>
    /// Every member is static, so the class keeps no instance state; the shared curve fields are
    /// read-only and are built once, when the class is first used.
    /// </summary>
    public class SMToolClass
    {
        #region 变量定义

        /// <summary> 国标定义的userId  </summary>
        public static readonly byte[] userId = System.Text.Encoding.ASCII.GetBytes("1234567812345678");
        /// <summary> 椭圆曲线公钥密码算法推荐曲线参数  </summary>
        public static readonly BigInteger ecc_a = new BigInteger("FFFFFFFEFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF00000000FFFFFFFFFFFFFFFC", 16);
        public static readonly BigInteger ecc_b = new BigInteger("28E9FA9E9D9F5E344D5A9E4BCF6509A7F39789F515AB8F92DDBCBD414D940E93", 16);
        public static readonly BigInteger ecc_gx = new BigInteger("32C4AE2C1F1981195F9904466A39C9948FE30BBFF2660BE1715A4589334C74C7", 16);
        public static readonly BigInteger ecc_gy = new BigInteger("BC3736A2F4F6779C59BDCEE36B692153D0A9877CC62A474002DF32E52139F0A0", 16);
        public static readonly BigInteger ecc_n = new BigInteger("FFFFFFFEFFFFFFFFFFFFFFFFFFFFFFFF7203DF6B21C6052B53BBF40939D54123", 16);
        public static readonly BigInteger ecc_p = new BigInteger("FFFFFFFEFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF00000000FFFFFFFFFFFFFFFF", 16);
        /// <summary>
        /// Builds the curve y² = x³ + a·x + b over the prime field of ecc_p; G (from ecc_gx,
        /// ecc_gy) with order ecc_n completes the domain parameters that the signing and
        /// verification arithmetic use and that GetZ hashes.
        /// </summary>
        public static readonly ECCurve ecc_curve = new FpCurve(ecc_p, ecc_a, ecc_b);
        public static readonly ECPoint ecc_point_g = new FpPoint(ecc_curve, ecc_curve.FromBigInteger(ecc_gx), ecc_curve.FromBigInteger(ecc_gy));
        public static readonly ECDomainParameters ecc_bc_spec = new ECDomainParameters(ecc_curve, ecc_point_g, ecc_n);

        #endregion
        
        #region 签名
        /// <summary> SM3算法进行SM2签名和验签的测试。 </summary>
        private static bool TestSignVerify(AsymmetricCipherKeyPair key)
        {
            // Four fixed bytes are enough, because the test only checks that a signature made with
            // the pair verifies against the pair's own public key.
            byte[] sourceString = new byte[] { 1, 2, 3, 4 };
            byte[] sign_bytes = Sm2Sign(sourceString, key);
            // The result of this check through the point overload is discarded; only the second
            // check, through raw coordinates, decides the return value.
            Verify(sourceString, sign_bytes, ((ECPublicKeyParameters)key.Public).Q);

            // 国密格式的公钥
            byte[] x = To32Bytes(((ECPublicKeyParameters)key.Public).Q.AffineXCoord.ToBigInteger());
            byte[] y = To32Bytes(((ECPublicKeyParameters)key.Public).Q.AffineYCoord.ToBigInteger());

            return Verify(sourceString, sign_bytes, x, y);
        }

        /// <summary> 计算SM2中P256曲线中的Hv摘要。 《SM2椭圆曲线公钥密码算法第2部分：数字签名算法》第63页的3）Z=H(ENTL||ID||a||b||xG||yG||xa||ya) 。 </summary>
        public static byte[] GetZ(ECPoint ecPoint)
        {
            // The Z input is ENTL (2 bytes), the 16-byte userId, then six 32-byte values: a, b,
            // Gx, Gy and the key's X and Y, for 2 + 16 + 192 = 210 bytes.
            var lst = new List<byte>();
            // ENTL is the ID length in bits as a big-endian 16-bit value: 16 bytes × 8 = 128 =
            // 0x0080, giving bytes 00 80. BitConverter uses machine byte order, which is
            // little-endian on common platforms, so Reverse puts the high byte first.
            lst.AddRange(BitConverter.GetBytes((short)(userId.Length * 8)).Reverse());
            lst.AddRange(userId);
            lst.AddRange(To32Bytes(ecc_a));
            lst.AddRange(To32Bytes(ecc_b));
            lst.AddRange(To32Bytes(ecc_gx));
            lst.AddRange(To32Bytes(ecc_gy));
            // The key coordinates are read in affine form, so the point must be normalized or
            // built from affine values, as ValidatePoint and a key pair's Q provide.
            lst.AddRange(To32Bytes(ecPoint.AffineXCoord.ToBigInteger()));
            lst.AddRange(To32Bytes(ecPoint.AffineYCoord.ToBigInteger()));
            var sm3 = new SM3Digest();
            sm3.BlockUpdate(lst.ToArray(), 0, lst.ToArray().Length);
            var hash = new byte[32];
            // SM3 always produces 32 bytes, which is why the output buffer has that fixed size.
            sm3.DoFinal(hash, 0);
            return hash;
        }

        /// <summary> 获取进行SM3运算后的摘要 </summary>
        public static byte[] GetSM3(byte[] msg, byte[] certBytes)
        {
            // For an EC certificate, GetPublicKey returns the encoded point, expected here as 0x04
            // followed by a 32-byte X and a 32-byte Y.
            byte[] publicKeyBytes = new X509Certificate2(certBytes).GetPublicKey();
            // Dropping the leading format byte leaves 64 bytes; Skip(64 − 64) then yields X and
            // Skip(64 − 32) yields Y. A compressed key or a key of another size would be split at
            // the wrong places.
            publicKeyBytes = publicKeyBytes.Skip(1).Take(64).ToArray();
            byte[] publicKeyX = publicKeyBytes.Skip(publicKeyBytes.Length - 32 - 32).Take(32).ToArray();
            byte[] publicKeyY = publicKeyBytes.Skip(publicKeyBytes.Length - 32).Take(32).ToArray();
            return GetSM3(msg, publicKeyX, publicKeyY);
        }

        /// <summary> 获取进行SM3运算后的摘要 </summary>
        /// <param name="msg">原文</param>
        /// <param name="publicKeyX">公钥X坐标</param>
        /// <param name="publicKeyY">公钥Y坐标</param>
        public static byte[] GetSM3(byte[] msg, byte[] publicKeyX, byte[] publicKeyY)
        {
            // ValidatePoint throws for coordinates that are not on the curve, so a bad key fails
            // here before any hashing.
            var ecPoint = ecc_curve.ValidatePoint(new BigInteger(1, publicKeyX), new BigInteger(1, publicKeyY));
            var sm3 = new SM3Digest();
            // The digest is e = SM3(Z || msg). This is the value VerifySM3 expects as sm3Bytes, so
            // a caller can hash once and verify later.
            byte[] z = GetZ(ecPoint);
            sm3.BlockUpdate(z, 0, z.Length);
            sm3.BlockUpdate(msg, 0, msg.Length);
            var hash = new byte[32];
            sm3.DoFinal(hash, 0);
            return hash;
        }

        /// <summary> 签名 </summary>
        public static byte[] Sm2Sign(byte[] msg, byte[] privateBytes, byte[] certBytes)
        {
            // The private key is never checked against this public key, so the two must belong
            // together or the signature will not verify.
            byte[] publicKeyBytes = new X509Certificate2(certBytes).GetPublicKey();
            // Same layout as in GetSM3: after dropping 0x04, the first 32 bytes are X and the last
            // 32 are Y.
            publicKeyBytes = publicKeyBytes.Skip(1).Take(64).ToArray();
            byte[] publicKeyX = publicKeyBytes.Skip(publicKeyBytes.Length - 32 - 32).Take(32).ToArray();
            byte[] publicKeyY = publicKeyBytes.Skip(publicKeyBytes.Length - 32).Take(32).ToArray();
            return Sm2Sign(msg, privateBytes, publicKeyX, publicKeyY);
        }

        /// <summary> 签名 </summary>
        public static byte[] Sm2Sign(byte[] msg, byte[] privateBytes, byte[] publicKeyX, byte[] publicKeyY)
        {
            // The public key enters the signature only through Z; d must be its matching private
            // key, because verification recomputes Z from the public key.
            var ecPoint = ecc_curve.ValidatePoint(new BigInteger(1, publicKeyX), new BigInteger(1, publicKeyY));
            // The sign argument 1 reads the bytes as unsigned big-endian, so a leading byte of
            // 0x80 or above does not make d negative.
            var d = new BigInteger(1, privateBytes);

            var sm3 = new SM3Digest();
            byte[] z = GetZ(ecPoint);
            sm3.BlockUpdate(z, 0, z.Length);
            sm3.BlockUpdate(msg, 0, msg.Length);
            var hash = new byte[32];
            sm3.DoFinal(hash, 0);
            // e is the digest read as an unsigned 256-bit number; it is not reduced on its own,
            // only together with x1 below.
            var e = new BigInteger(1, hash);

            BigInteger k;
            ECPoint p;
            BigInteger r;
            BigInteger s;
            var random = new SecureRandom();

            while (true)
            {
                // Draws a uniform number with as many bits as n and rejects 0 and anything ≥ n, so
                // k ends up in [1, n − 1]; since n is just below 2^256, few draws are rejected.
                k = new BigInteger(ecc_n.BitLength, random);
                if (k.SignValue == 0 || k.CompareTo(ecc_n) >= 0) continue;
                // Normalize gives affine coordinates, so AffineXCoord below is the true x1 of k·G.
                p = ecc_point_g.Multiply(k).Normalize();

                // r = (e + x1) mod n, the first half of the signature.
                r = e.Add(p.AffineXCoord.ToBigInteger());
                r = r.Mod(ecc_n);

                if (r.Equals(BigInteger.Zero)) continue;
                // Both r = 0 and r + k = n restart the loop with a fresh k, as the SM2 signing
                // steps require.
                if (r.Add(k).Equals(ecc_n)) continue;

                // s = (1 + d)⁻¹ · (k − r·d) mod n; when d = n − 1, d + 1 is a multiple of n and
                // has no inverse.
                var da_1 = d.Add(BigInteger.One).ModInverse(ecc_n);
                s = r.Multiply(d);
                // BouncyCastle's Mod returns a non-negative result, so a negative k − r·d wraps
                // into [0, n − 1].
                s = k.Subtract(s).Mod(ecc_n);
                s = da_1.Multiply(s).Mod(ecc_n);

                if (!s.Equals(BigInteger.Zero)) break;
            }

            // The output is 64 bytes: r, then s, each left-padded to 32 bytes by To32Bytes.
            return To32Bytes(r).Concat(To32Bytes(s)).ToArray();
        }

        /// <summary> 签名 </summary>
        public static byte[] Sm2Sign(byte[] msg, AsymmetricCipherKeyPair keypair)
        {
            // The casts throw if the pair is not an EC key pair.
            var publicKey = (ECPublicKeyParameters)keypair.Public;
            var privateKey = (ECPrivateKeyParameters)keypair.Private;

            byte[] publicX = To32Bytes(publicKey.Q.AffineXCoord.ToBigInteger());
            byte[] publicY = To32Bytes(publicKey.Q.AffineYCoord.ToBigInteger());
            // The keys become fixed 32-byte arrays, so the byte-array overload, which hashes the
            // public coordinates into Z, sees the same values a certificate would give.
            byte[] privateD = To32Bytes(privateKey.D);

            return Sm2Sign(msg, privateD, publicX, publicY);
        }

        /// <summary> 验签 </summary>
        public static bool Verify(byte[] msg, byte[] signData, ECPoint publicKey)
        {
            // Both overloads that take an ECPoint read its affine coordinates, so the point is
            // expected to be normalized.
            byte[] publicX = To32Bytes(publicKey.AffineXCoord.ToBigInteger());
            byte[] publicY = To32Bytes(publicKey.AffineYCoord.ToBigInteger());
            return Verify(msg, signData, publicX, publicY);
        }

        /// <summary> 验签 </summary>
        public static bool Verify(byte[] msg, byte[] signData, byte[] certBytes)
        {
            byte[] publicKeyBytes = new X509Certificate2(certBytes).GetPublicKey();
            publicKeyBytes = publicKeyBytes.Skip(1).Take(64).ToArray();
            byte[] publicKeyX = publicKeyBytes.Skip(publicKeyBytes.Length - 32 - 32).Take(32).ToArray();
            byte[] publicKeyY = publicKeyBytes.Skip(publicKeyBytes.Length - 32).Take(32).ToArray();
            return Verify(msg, signData, publicKeyX, publicKeyY);
        }

        /// <summary> 验签 </summary>
        public static bool Verify(byte[] msg, byte[] signData, byte[] publicKeyX, byte[] publicKeyY)
        {
            // This validation throws for an off-curve key; VerifySM3 validates again from the same
            // bytes.
            var ecPoint = ecc_curve.ValidatePoint(new BigInteger(1, publicKeyX), new BigInteger(1, publicKeyY));

            var sm3 = new SM3Digest();
            byte[] z = GetZ(ecPoint);
            sm3.BlockUpdate(z, 0, z.Length);
            sm3.BlockUpdate(msg, 0, msg.Length);
            var hash = new byte[32];
            sm3.DoFinal(hash, 0);

            // Verification is split in two so that a digest made elsewhere with GetSM3 can be
            // checked by VerifySM3 directly.
            return VerifySM3(hash, signData, publicKeyX, publicKeyY);
        }

        /// <summary> 验签 </summary>
        public static bool VerifySM3(byte[] sm3Bytes, byte[] signData, ECPoint publicKey)
        {
            byte[] publicX = To32Bytes(publicKey.AffineXCoord.ToBigInteger());
            byte[] publicY = To32Bytes(publicKey.AffineYCoord.ToBigInteger());
            return VerifySM3(sm3Bytes, signData, publicX, publicY);
        }

        /// <summary> 使用SM3摘要值验签 </summary>
        /// <param name="sm3Bytes">GetSM3 的值</param>
        /// <param name="signData">签名后的 signData</param>
        /// <param name="certBytes">cer证书对应byte</param>
        public static bool VerifySM3(byte[] sm3Bytes, byte[] signData, byte[] certBytes)
        {
            // Uses the same 0x04 || X || Y split as GetSM3.
            byte[] publicKeyBytes = new X509Certificate2(certBytes).GetPublicKey();
            publicKeyBytes = publicKeyBytes.Skip(1).Take(64).ToArray();
            byte[] publicKeyX = publicKeyBytes.Skip(publicKeyBytes.Length - 32 - 32).Take(32).ToArray();
            byte[] publicKeyY = publicKeyBytes.Skip(publicKeyBytes.Length - 32).Take(32).ToArray();
            return VerifySM3(sm3Bytes, signData, publicKeyX, publicKeyY);
        }

        /// <summary> 验签 </summary>
        public static bool VerifySM3(byte[] sm3Bytes, byte[] signData, byte[] publicKeyX, byte[] publicKeyY)
        {
            var ecPoint = ecc_curve.ValidatePoint(new BigInteger(1, publicKeyX), new BigInteger(1, publicKeyY));

            // A 128-byte signature is read as r and s in two 64-byte fields. Bytes 32–63 and
            // 96–127, the low 32 bytes of each field, are kept, giving the 64-byte r||s form that
            // Sm2Sign produces.
            if (signData.Length == 128)
                signData = signData.Skip(32).Take(32).Concat(signData.Skip(96).Take(32)).ToArray();

            // Any other length is split at byte 32 as it is: a shorter array gives a shorter r or
            // s, and bytes beyond 64 are ignored.
            var r = signData.Take(32).ToArray();
            var s = signData.Skip(32).Take(32).ToArray();

            var rBigInt = new BigInteger(1, r);
            var sBigInt = new BigInteger(1, s);
            var ebigInt = new BigInteger(1, sm3Bytes);

            // r and s must lie in [1, n − 1]; values outside fail before any point arithmetic.
            if (rBigInt.SignValue <= 0 || rBigInt.CompareTo(ecc_n) >= 0) return false;
            if (sBigInt.SignValue <= 0 || sBigInt.CompareTo(ecc_n) >= 0) return false;

            // t = (r + s) mod n. A t of 0 would make the check independent of the public key, so
            // it is rejected.
            var t = rBigInt.Add(sBigInt).Mod(ecc_n);
            if (t.Equals(BigInteger.Zero)) return false;

            // Computes s·G + t·P, which equals k·G for a valid signature: from s·(1 + d) = k − r·d
            // it follows that s + t·d = k.
            var pp = ecc_point_g.Multiply(sBigInt);

            pp = pp.Add(ecPoint.Multiply(t));

            // R = (e + x1) mod n; the signature holds exactly when R equals r, which mirrors how
            // Sm2Sign built r from the same x1.
            var xx = ebigInt.Add(pp.Normalize().XCoord.ToBigInteger()).Mod(ecc_n);

            return rBigInt.Equals(xx);
        }
        #endregion
        
        #region 加解密
        /// <summary> ECC方案的数据加密。加密后内格式：椭圆曲线点（64字节）+SM3哈希摘要（32字节）+加密后内容（任意） </summary>
        public static byte[] Encrypt(byte[] publicKey, byte[] data)
        {
            // A null or empty key or data gives null instead of an exception.
            if (publicKey == null || publicKey.Length == 0)
            {
                return null;
            }
            if (data == null || data.Length == 0)
            {
                return null;
            }
            // source is what ends up as the ciphertext part of the output, and only source goes to
            // the cipher, so the caller's data array is left as it was.
            byte[] source = new byte[data.Length];
            Array.Copy(data, 0, source, 0, data.Length);
            SM2Cipher sM2Cipher = new SM2Cipher();


            // DecodePoint takes an encoded point such as 0x04 || X || Y, not the bare 64
            // coordinate bytes that the other methods use.
            ECPoint p2 = ecc_curve.DecodePoint(publicKey);


            // Init_enc returns C1; then Encrypt and Dofinal run on the same instance in this
            // order, and Dofinal fills the 32-byte C3 hash.
            ECPoint c1 = sM2Cipher.Init_enc(p2);
            sM2Cipher.Encrypt(source);
            byte[] hashbyte = new byte[32];
            sM2Cipher.Dofinal(hashbyte);
            // Dropping C1's leading format byte gives the layout C1 || C3 || C2, which Decrypt
            // splits apart again.
            return c1.GetEncoded().Skip(1).Concat(hashbyte).Concat(source).ToArray();
        }

        /// <summary> ECC方案的数据解密 </summary>
        /// <param name="privateKey">私钥</param>
        /// <param name="encryptedData">加密数据: 椭圆曲线点（64字节）+SM3哈希摘要（32字节）+加密后内容（任意）</param>
        /// <returns></returns>
        public static byte[] Decrypt(byte[] privateKey, byte[] encryptedData)
        {
            if (privateKey == null || privateKey.Length == 0)
            {
                return null;
            }

            if (encryptedData == null || encryptedData.Length == 0)
            {
                return null;
            }
            
            // Fixed split: 64 bytes of C1 (X then Y), 32 bytes of C3, and the rest as ciphertext;
            // input shorter than 96 bytes just yields short or empty parts.
            byte[] c1Bytes = encryptedData.Take(64).ToArray();
            byte[] c3 = encryptedData.Skip(c1Bytes.Length).Take(32).ToArray();
            byte[] cipherText = encryptedData.Skip(c1Bytes.Length + c3.Length).ToArray();
           
            BigInteger userD = new BigInteger(1, privateKey);
            // Rebuilds C1 from its coordinates; ValidatePoint throws if they are not on the curve.
            var c1 = ecc_curve.ValidatePoint(new BigInteger(1, c1Bytes.Take(32).ToArray()), new BigInteger(1, c1Bytes.Skip(32).Take(32).ToArray()));

            SM2Cipher sm2 = new SM2Cipher();
            // The mirror of Encrypt's sequence: initialize with d and C1, process the ciphertext,
            // then compute the hash.
            sm2.Init_dec(userD, c1);
            sm2.Decrypt(cipherText);
            byte[] c3Computed = new byte[32];
            sm2.Dofinal(c3Computed);

            // The recomputed hash must match C3. ConstantTimeAreEqual does not stop at the first
            // differing byte, and a mismatch or length difference returns null rather than data.
            if (!Org.BouncyCastle.Utilities.Arrays.ConstantTimeAreEqual(c3, c3Computed))
            {
                return null;
            }

            // cipherText went through sm2.Decrypt and is returned as the plaintext, so the cipher
            // transforms it in place.
            return cipherText;
        }
        #endregion
        
        #region 数字信封
        /// <summary> 数字信封创建加密数据 </summary>
        /// <param name="x509Certificate2Collection">收信方证书列表</param>
        /// <param name="contentBytes">数据原文</param>
        /// <param name="encryptionOid">加密对象算法ID</param>
        public static byte[] CreateEnvelopedData(X509Certificate2Collection x509Certificate2Collection, byte[] contentBytes, string encryptionOid = "2.16.840.1.101.3.4.1.2")
        {
            // Each certificate in the collection becomes a recipient of the content key.
            var envelopedDataGenerator = new SM2CmsEnvelopedDataGenerator(
                new SecureRandom(), x509Certificate2Collection);
            var content = new CmsProcessableByteArray(contentBytes);
            // This call fixes the content cipher to AES-128-CBC.
            var envelopedData = envelopedDataGenerator.GenerateSM2CmsEnvelopedData(content, CmsEnvelopedGenerator.Aes128Cbc);
            return envelopedData.GetEncoded();
        }

        /// <summary> 解密数字信封 </summary>
        /// <param name="cert">cer证书</param>
        /// <param name="privateKeyBytes">私钥自己保存</param>
        /// <param name="envelopedDataBytes">数字信封加密数据</param>
        /// <returns></returns>
        public static byte[] UnpackEnvelopedData(X509Certificate2 cert, byte[] privateKeyBytes, byte[] envelopedDataBytes)
        {
            // CmsEnvelopedData checks the outer ContentInfo, and the inner EnvelopedData gives
            // direct access to the recipients and the encrypted content.
            var envelopedData = Org.BouncyCastle.Asn1.Cms.EnvelopedData.GetInstance(new CmsEnvelopedData(envelopedDataBytes).ContentInfo.Content);
            // The .NET certificate is converted to a BouncyCastle one only to read its serial
            // number.
            var certP = new X509CertificateParser().ReadCertificate(cert.RawData);

            foreach (var o in envelopedData.RecipientInfos.ToArray())
            {
                // Each recipient is read as a key-transport entry identified by issuer and serial
                // number.
                var data = Org.BouncyCastle.Asn1.Cms.KeyTransRecipientInfo.GetInstance(RecipientInfo.GetInstance(o).Info);   
                // Only serial numbers are compared, as decimal strings, and the first match wins;
                // null is returned when no recipient matches.
                if (IssuerAndSerialNumber.GetInstance(data.RecipientIdentifier.ID).SerialNumber.ToString() == certP.SerialNumber.ToString())
                {
                    byte[] sessionKey = data.EncryptedKey.GetOctets(); //对称密钥
                    // Decrypt expects the C1 || C3 || C2 layout and returns null when its hash
                    // check fails.
                    byte[] session = Decrypt(privateKeyBytes, sessionKey);  //私钥解密对称密钥

                    // GetOriginalData decrypts with the algorithm and parameters named in the
                    // envelope and returns null on any exception.
                    return GetOriginalData(
                        envelopedData.EncryptedContentInfo.EncryptedContent.GetOctets(),
                        envelopedData.EncryptedContentInfo.ContentEncryptionAlgorithm,
                        session);
                }
            }

            return null;
        }

        /// <summary> 解密数字信封 </summary>
        /// <param name="cert">cer证书</param>
        /// <param name="envelopedDataBytes">数字信封加密数据</param>
        /// <param name="decryptFunc">解密对称密钥的方法，返回解密后的对称密钥</param>
        /// <returns></returns>
        public static byte[] UnpackEnvelopedData(X509Certificate2 cert, byte[] envelopedDataBytes, Func<byte[], byte[]> decryptFunc)
        {
            // Parsing and matching are the same as in the private-key overload; only the
            // unwrapping of the content key is left to the caller.
            var envelopedData = Org.BouncyCastle.Asn1.Cms.EnvelopedData.GetInstance(new CmsEnvelopedData(envelopedDataBytes).ContentInfo.Content);
            var certP = new X509CertificateParser().ReadCertificate(cert.RawData);

            foreach (var o in envelopedData.RecipientInfos.ToArray())
            {
                var data = Org.BouncyCastle.Asn1.Cms.KeyTransRecipientInfo.GetInstance(RecipientInfo.GetInstance(o).Info);
                if (IssuerAndSerialNumber.GetInstance(data.RecipientIdentifier.ID).SerialNumber.ToString() == certP.SerialNumber.ToString())
                {
                    byte[] sessionKey = data.EncryptedKey.GetOctets(); //对称密钥
                    // decryptFunc receives the encrypted key bytes and must return the plain
                    // symmetric key; a null result short-circuits to null.
                    byte[] session = decryptFunc.Invoke(sessionKey);  //私钥解密对称密钥

                    return session == null ? null : GetOriginalData(
                        envelopedData.EncryptedContentInfo.EncryptedContent.GetOctets(),
                        envelopedData.EncryptedContentInfo.ContentEncryptionAlgorithm,
                        session);
                }
            }

            return null;
        }

        /// <summary> 获取数字信封中的受信方加密后的对称密钥 </summary>
        /// <param name="cert">cer证书</param>
        /// <param name="envelopedDataBytes">数字信封加密数据</param>
        public static byte[] GetEncryptedKeyFromEnvelopedData(X509Certificate2 cert, byte[] envelopedDataBytes)
        {
            // Returns the wrapped key for the matching recipient, so it can be unwrapped
            // separately, for example with Decrypt or inside a decryptFunc.
            var envelopedData = Org.BouncyCastle.Asn1.Cms.EnvelopedData.GetInstance(new CmsEnvelopedData(envelopedDataBytes).ContentInfo.Content);
            var certP = new X509CertificateParser().ReadCertificate(cert.RawData);

            foreach (var o in envelopedData.RecipientInfos.ToArray())
            {
                var data = Org.BouncyCastle.Asn1.Cms.KeyTransRecipientInfo.GetInstance(RecipientInfo.GetInstance(o).Info);
                if (IssuerAndSerialNumber.GetInstance(data.RecipientIdentifier.ID).SerialNumber.ToString() == certP.SerialNumber.ToString())
                {
                    return data.EncryptedKey.GetOctets(); // 对称密钥
                }
            }
            
            return null;
        }

        /// <summary> 为数字信封增加接收方并继续保留原有接收方信息 </summary>
        /// <param name="x509Certificate2Collection">新增收信方证书</param>
        /// <param name="envelopedDataBytes">数字信封加密数据(原有)</param>
        /// <param name="key">对称密钥</param>
        public static byte[] AddRecipientInfosToEnvelopedData(X509Certificate2Collection x509Certificate2Collection, byte[] envelopedDataBytes, byte[] key)
        {
            var envelopedDataGenerator = new SM2CmsEnvelopedDataGenerator(x509Certificate2Collection);
            var envelopedData = Org.BouncyCastle.Asn1.Cms.EnvelopedData.GetInstance(new CmsEnvelopedData(envelopedDataBytes).ContentInfo.Content);

            // The existing recipient entries and encrypted content are carried over and passed
            // with key to the generator. The content is not re-encrypted, so key must be the
            // symmetric key the content was encrypted with for new recipients to read it.
            return envelopedDataGenerator.AddReceiverToEnvelopedData(envelopedData.EncryptedContentInfo, envelopedData.RecipientInfos.ToArray().ToList().Select(s => RecipientInfo.GetInstance(s)).ToList(), key).GetEncoded();
        }

        /// <summary>
        /// 读取数字信封内保存的原文信息
        /// </summary>
        private static byte[] GetOriginalData(byte[] encryptedContent, AlgorithmIdentifier algorithmIdentifier, byte[] key)
        {
            try
            {
                // The cipher is chosen from the algorithm OID stored in the envelope.
                var cipher = CipherUtilities.GetCipher(algorithmIdentifier.Algorithm);

                var parameters = algorithmIdentifier.Parameters?.ToAsn1Object();

                ICipherParameters cipherParameters = ParameterUtilities.CreateKeyParameter(algorithmIdentifier.Algorithm, key);

                // When the algorithm carries parameters, for CBC ciphers the IV, they are combined
                // with the key; an absent or ASN.1 NULL value means none were stored.
                if (parameters != null && !(parameters is Org.BouncyCastle.Asn1.Asn1Null))
                    cipherParameters = ParameterUtilities.GetCipherParameters(algorithmIdentifier.Algorithm, cipherParameters, parameters);
                else
                {
                    var algOid = algorithmIdentifier.Algorithm.Id;
                    if ((algOid.Equals(CmsEnvelopedGenerator.DesEde3Cbc))
                        || (algOid.Equals(CmsEnvelopedGenerator.IdeaCbc))
                        || (algOid.Equals(CmsEnvelopedGenerator.Cast5Cbc)))
                    {
                        // For these three CBC ciphers with 8-byte blocks, a missing IV is replaced
                        // by eight zero bytes.
                        cipherParameters = new ParametersWithIV(cipherParameters, new byte[8]);
                    }
                }

                cipher.Init(false, cipherParameters);
                // CipherStream decrypts while it is read; the wrapping streams only expose the
                // plaintext, which ReadAll collects in full.
                var inputStream = new CmsProcessableInputStream(new CipherStream(new MemoryStream(encryptedContent), cipher, null)).GetInputStream();
                var typedStream = new CmsTypedStream(inputStream);
                return Streams.ReadAll(typedStream.ContentStream);
            }
            catch (Exception)
            {
                // Any exception, for example from an unknown algorithm OID or a key of the wrong
                // length, becomes null, so callers cannot tell the causes apart.
                return null;
            }
        }
        #endregion

        /// <summary> BigInteger 转 byte数组, 默认长度32位, 不足补零; 33位时去掉首字节. </summary>
        public static byte[] To32Bytes(BigInteger bigInteger)
        {
            // ToByteArray gives big-endian two's complement with a sign bit, so a positive value
            // whose top bit is set needs one extra leading zero byte.
            byte[] t = bigInteger.ToByteArray();

            // Example: a 256-bit value starting with 0xFF gives 33 bytes (00 FF …), and dropping
            // the leading zero leaves 32.
            if (t.Length == 33)
            {
                t = t.Skip(1).ToArray();
            }
            else if (t.Length < 32)
            {
                // Example: the value 1 gives the single byte 01, padded with 31 zero bytes in
                // front; a 32-byte result passes unchanged, and so does anything longer than 33
                // bytes.
                var bytes = new List<byte>(32);
                var prefix = new byte[32 - t.Length];
                bytes.AddRange(prefix);
                bytes.AddRange(t);
                t = bytes.ToArray();
            }

            return t;
        }

        /// <summary> 数字信封 测试 </summary>
        public static void Test()
        {
            // Reads a certificate and a document from fixed local paths, so it only runs where
            // those files exist.
            byte[] cer = File.ReadAllBytes(@"d:\1.cer");
            X509Certificate2Collection certificates = new X509Certificate2Collection();
            certificates.Add(new X509Certificate2(cer));
            byte[] pdf = File.ReadAllBytes(@"d:\1.pdf");

            byte[] encryptedKey = Convert.FromBase64String("8KcJ2YYzKD1zLxuT+dx1mg==");
            // Builds an envelope for the certificate and then adds the same certificate again as a
            // recipient with a fixed key; the result is discarded.
            AddRecipientInfosToEnvelopedData(certificates, CreateEnvelopedData(certificates, pdf), encryptedKey);
        }
    }
}
