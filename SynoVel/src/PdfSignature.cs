/*
 * Holds one signature record for a PDF. It keeps the signer's certificate, a signature over a
 * document digest (SignatureBytes), and a second signature over the record's own serialized bytes
 * (SelfSignatureBytes), plus stamp, user, host and time data. Records are serialized with
 * BinaryFormatter and framed as payload, magic string and length, and ParseTailBytes reads that
 * tail back. Signing always goes through the hardware key via CardApi. Verification uses the
 * SM3/SM2 CardApi routines when the certificate's algorithm OID equals the one compared here, and
 * SHA1 RSA PKCS#1 otherwise. Fields marked NonSerialized are runtime state that callers must
 * rebuild after FromBytes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Gallera.Licence;
using Gx.Utility;
using UKeyInfo;
using SynoVel.Providers;

namespace SynoVel
{
    [Serializable]
    [ComVisible(false)]
    public class PdfSignature
    {
        /// <summary>
        /// TailLength 20 is these 16 ASCII characters plus the 4-byte Int32 length that
        /// ToBytesWithLength appends.
        /// </summary>
        public const string MagicString = "SignatureV02LeN:";
        public const int TailLength = 20;
        /// <summary>
        /// Capacity of the card output and digest buffers; the card reports the actual signature
        /// length through signatureLength.
        /// </summary>
        public const int MAX_SIGNATURE_LENTH = 1024;

        /// <summary>
        /// 签名编号
        /// </summary>
        public int Number { get; set; }

        public bool IsLastVerified { get; set; }

        public byte[] CertificateBytes { get; set; }
        public byte[] SignatureBytes { get; set; }
        public bool IsTimeFromInternet { get; set; }
        public DateTime SignTime { get; set; }
        public PdfStamp Stamp { get; set; }
        public UserInfo UserInformation { get; set; }
        public byte[] SelfSignatureBytes { get; set; }
        public HostInformation HostInformation { get; set; }
        /// <summary>
        /// Serialized link to the parent, because Parent itself is NonSerialized and is lost on
        /// FromBytes.
        /// </summary>
        public int ParentSignatureNumber { get; set; }

        /// <summary>
        /// When this is Invalid, VerifyStream returns false before doing any cryptography.
        /// </summary>
        public SignatureValidation ValidationByParent { get; set; }

        public SignatureValidation SelfValidationByParent { get; set; }
        /// <summary>
        /// Raw time data taken from the DateTimeValue passed to NewInstance, together with SignTime
        /// and DateTimeType.
        /// </summary>
        public byte[] Timestamp { get; set; }

        private DateTimeType _dateTimeType;

        public DateTimeType DateTimeType
        {
            get { return _dateTimeType; }
            internal set { _dateTimeType = value; }
        }

        /// <summary>
        /// NewInstance sets this to the same digest that SignHashValue signs.
        /// </summary>
        public byte[] OriginalDocHash { get; set; }

        /// <summary>
        /// Not serialized: ToBytes writes Number as 0 for a counter-signature, and FromBytes sets
        /// this flag back from Number == 0.
        /// </summary>
        [NonSerialized] private bool _isCounterSignature;

        public bool IsCounterSignature
        {
            get { return _isCounterSignature; }
            set { _isCounterSignature = value; }
        }

        // ReSharper disable once InconsistentNaming
        [NonSerialized] private Signature _signature;

        /// <summary>
        /// 对外输出COM对象
        /// </summary>
        /// <returns></returns>
        public Signature Sig
        {
            // Created on first access and cached, so ToComObject returns the same wrapper every
            // time.
            get { return _signature ?? (_signature = new Signature {PdfSignature = this}); }
        }


        [NonSerialized] private bool _isDrawed;

        /// <summary>
        /// 是否已绘制图章
        /// </summary>
        public bool IsDrawed
        {
            get { return _isDrawed; }
            set { _isDrawed = value; }
        }

        [NonSerialized] private PdfSignature _parent;

        public PdfSignature Parent
        {
            get { return _parent; }
            set { _parent = value; }
        }

        /// <summary>
        /// Stays null until the first AddChild, so callers reading Children must handle null.
        /// </summary>
        [NonSerialized] private List<PdfSignature> _children;

        public List<PdfSignature> Children
        {
            get { return _children; }
        }

        public void AddChild(PdfSignature signature)
        {
            if (_children == null)
            {
                _children = new List<PdfSignature>();
            }
            _children.Add(signature);
        }

        /// <summary>
        /// A record with a stamp is a normal signature; one without a stamp is an export signature.
        /// </summary>
        public SignatureType Type
        {
            get
            {
                // ReSharper disable once ConvertIfStatementToReturnStatement
                if (Stamp != null) return SignatureType.NormalSignature;
                return SignatureType.ExportSignature;

            }
        }

        public bool HasChild()
        {
            return _children != null && _children.Count > 0;
        }

        /// <summary>
        /// A signature that has children attached cannot be deleted.
        /// </summary>
        public bool CanDelete()
        {
            return !HasChild();
        }

        public bool ShouldDrawStamp()
        {
            return Stamp != null;
        }

        [NonSerialized] private SignatureValidation _validation;
        [NonSerialized] private SignatureValidation _selfValidation;
        // ReSharper disable once InconsistentNaming

        public SignatureValidation Validation
        {
            get { return _validation; }
            set { _validation = value; }
        }

        public SignatureValidation SelfValidation
        {
            get { return _selfValidation; }
            set { _selfValidation = value; }
        }

        public static PdfSignature FromBytes(byte[] bytes)
        {
            // Deserialization resolves types through PdfSignatureBind as the formatter's binder.
            BinaryFormatter bf = new BinaryFormatter {Binder = new PdfSignatureBind()};
            var stream = new MemoryStream(bytes);
            try
            {
                var value = (PdfSignature) bf.Deserialize(stream);
                // Number 0 on disk marks a counter-signature, and the flag is rebuilt here because
                // it is not serialized.
                value.IsCounterSignature = value.Number == 0;
                return value;
            }
            catch (Exception ex)
            {
                // Any read failure is shown in a message box together with the calling assembly,
                // and null is returned instead of an exception.
                MessageBox.Show(ex.Message + @"  " + "\r\n" + Assembly.GetCallingAssembly(), @"读取错误");
                return null;
            }
            finally
            {
                stream?.Dispose();
            }
        }

        public bool IsValid
        {
            // True only when both the document check and the self-signature check have been marked
            // Valid.
            get { return Validation == SignatureValidation.Valid && SelfValidation == SignatureValidation.Valid; }
        }

        /// <summary>
        /// A counter-signature is serialized with Number 0, and its real number is restored
        /// afterwards. For example, number 3 is written as 0 and reads back as 0 with
        /// IsCounterSignature true.
        /// </summary>
        public byte[] ToBytes()
        {
            int sno = Number;
            if (IsCounterSignature) Number = 0;
            byte[] ret;
            var bf = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                bf.Serialize(stream, this);
                ret = stream.ToArray();
            }
            if (IsCounterSignature) Number = sno;
            return ret;
        }

        /// <summary>
        /// Produces the exact bytes that SignSelf signs and VerifySelf checks, by serializing with
        /// SelfSignatureBytes cleared and then restoring it. Both sides must go through this
        /// method, or the bytes will not match.
        /// </summary>
        private byte[] ToBytesWithoutSelfSignature()
        {
            byte[] tempBytes = SelfSignatureBytes;
            SelfSignatureBytes = null;
            var ret = ToBytes();
            SelfSignatureBytes = tempBytes;
            return ret;
        }

        /// <summary>
        /// The layout is record, then the 16-byte magic string, then the record length as an Int32
        /// in machine byte order. For example, a 900-byte record gives 920 bytes, and the last 20
        /// of them form the tail.
        /// </summary>
        public byte[] ToBytesWithLength()
        {
            byte[] signatureBytes = ToBytes();
            byte[] magicBytes = Encoding.ASCII.GetBytes(MagicString);
            byte[] lengthBytes = BitConverter.GetBytes(signatureBytes.Length);
            var result = new byte[signatureBytes.Length + magicBytes.Length + lengthBytes.Length];
            
            signatureBytes.CopyTo(result, 0);
            magicBytes.CopyTo(result, signatureBytes.Length);
            lengthBytes.CopyTo(result, signatureBytes.Length + magicBytes.Length);
            return result;
        }

        public X509Certificate2 Certificate
        {
            // Every get parses CertificateBytes into a new X509Certificate2, so the verify methods
            // parse it several times per call.
            get { return new X509Certificate2(CertificateBytes); }
            set
            {
                CertificateBytes = value.RawData;
            }
        }

        /// <summary>
        /// A child delegates to its parent, so the document check always uses the root's
        /// SignatureBytes and certificate. A child that its parent marked Invalid fails
        /// immediately.
        /// </summary>
        public bool VerifyStream(Stream s)
        {
            if (ValidationByParent == SignatureValidation.Invalid) return false;
            if (Parent == null)
            {
                return VerifyStream(s, SignatureBytes);
            }
            else
            {
                return Parent.VerifyStream(s);
            }
        }

        /// <summary>
        /// The SM branch hashes from the stream's current position to its end and leaves the stream
        /// at 0. The RSA branch hashes the whole stream from 0 and restores the previous position.
        /// </summary>
        private Boolean VerifyStream(Stream s, byte[] signedBytes)
        {
            if (Certificate.SignatureAlgorithm.Value == "1.2.156.10197.1.501")
            {
                // Z is derived from the certificate and fed into SM3 before the content, so the
                // digest depends on the signer's certificate as well as the document.
                byte[] Z = new byte[32];
                CardApi.ComputeSM3_Z(Certificate.RawData, Certificate.RawData.Length, Z);

                byte[] buffer = new byte[MAX_SIGNATURE_LENTH];
                byte[] HashID = new byte[32];
                int readByte = 0;
                //HashID holds result from computing hash id for the file
                CardApi.SM3_Start();
                CardApi.SM3_Update(Z, 32);
                // Feeds the stream to SM3 in chunks of up to 1024 bytes until Read returns 0.
                while ((readByte = s.Read(buffer, 0, MAX_SIGNATURE_LENTH)) > 0)
                {
                    CardApi.SM3_Update(buffer, readByte);
                }
                CardApi.SM3_Finish(HashID);
                s.Seek(0, SeekOrigin.Begin);

                // CardApi returns 1 for a matching signature, and every other value counts as
                // failure.
                int ret = CardApi.VerifySM2SigWithSM3(signedBytes, HashID, Certificate.RawData, Certificate.RawData.Length);
                if (ret == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {

                RSAPKCS1SignatureDeformatter rsaDeformatter =
                    new RSAPKCS1SignatureDeformatter(Certificate.PublicKey.Key);
                rsaDeformatter.SetHashAlgorithm("SHA1");
                // The PKCS#1 deformatter is given a SHA1 digest, so the stream is hashed first.
                return rsaDeformatter.VerifySignature(ComputeHash(s), signedBytes);
            }
        }

        /// <summary>
        /// Checks a signature over a byte array. The SM branch passes the raw bytes to the card
        /// routine, while the RSA branch hashes them with SHA1 first.
        /// </summary>
        private Boolean VerifyBytes(byte[] needVerifyByte,byte[] signedBytes)
        {
            if (Certificate.SignatureAlgorithm.Value == "1.2.156.10197.1.501")
            {
                int ret = CardApi.VerifySM2Signature(signedBytes, needVerifyByte, needVerifyByte.Length, Certificate.RawData, Certificate.RawData.Length);
                if (ret == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {

                RSAPKCS1SignatureDeformatter rsaDeformatter =
                    new RSAPKCS1SignatureDeformatter(Certificate.PublicKey.Key);
                rsaDeformatter.SetHashAlgorithm("SHA1");
                return rsaDeformatter.VerifySignature(ComputeHash(needVerifyByte), signedBytes);
            }
        }


        /// <summary>
        /// Checks SignatureBytes against a digest the caller has already computed, so hashByte must
        /// be the SM3 or SHA1 value that matches the certificate's branch.
        /// </summary>
        public Boolean VerifyHashBytes(byte[] hashByte)
        {
            if (Certificate.SignatureAlgorithm.Value == "1.2.156.10197.1.501")
            {
                return CardApi.VerifySM2SigWithSM3(SignatureBytes, hashByte, Certificate.RawData, Certificate.RawData.Length) == 1;
            }
            else
            {
                RSAPKCS1SignatureDeformatter rsaDeformatter = new RSAPKCS1SignatureDeformatter(Certificate.PublicKey.Key);
                rsaDeformatter.SetHashAlgorithm("SHA1");
                return rsaDeformatter.VerifySignature(hashByte, SignatureBytes);
            }
        }

        /// <summary>
        /// A root checks its self signature with its own certificate. A child needs
        /// SelfValidationByParent to be Valid and is checked with the parent's certificate.
        /// </summary>
        public bool VerifySelf()
        {
            if (SelfValidationByParent == SignatureValidation.Invalid) return false;
            if (Parent == null)
            {
                return SelfSignatureBytes != null && VerifyBytes(ToBytesWithoutSelfSignature(), SelfSignatureBytes);
            }
            else
            {
                return SelfSignatureBytes != null && SelfValidationByParent == SignatureValidation.Valid &&
                       Parent.VerifyBytes(ToBytesWithoutSelfSignature(), SelfSignatureBytes);
            }
        }

        public void SignBytes(AsymmetricAlgorithm privateKey, byte[] bytes)
        {
        }

        public void SignStream(AsymmetricAlgorithm privateKey, FileStream stream)
        {
        }

        /// <summary>
        /// Signs the record's own bytes, without SelfSignatureBytes, on the hardware key and stores
        /// the result in SelfSignatureBytes. The steps run in order: load the library, connect,
        /// read the container, check the PIN, sign, disconnect. A failure before signing leaves
        /// SelfSignatureBytes unchanged.
        /// </summary>
        public bool SignSelf(X509Certificate2 certificate)
        {
            int ret = 0;
            byte[] Re_cert = new byte[10 * 1024];
            uint Re_certlen = 10 * 1024;
            uint signatureLength = MAX_SIGNATURE_LENTH;
            byte[] pbSignResult = new byte[MAX_SIGNATURE_LENTH];
            byte[] hash = new byte[MAX_SIGNATURE_LENTH];
            uint pincodeflag = 0;

            // 加载动态链接库函数
            int ilRet = CardApi.GetDllHmodule();
            // A non-zero result means the card library could not be loaded. Nothing is open yet,
            // so no disconnect is needed.
            if (ilRet != 0)
            {
                return false;
            }

            StringBuilder Device = new StringBuilder(128);
            ret = CardApi.ListHW(Device);
            IntPtr hDev = new IntPtr();
            ret = CardApi.ConnectDevAndBeginTransaction(Device, ref hDev);
            // From here on, every failing path calls DisconnectDevAndRelease so the device
            // transaction does not stay open.
            if (ret == 0)
            {
                return false;
            }

            StringBuilder containerName = new StringBuilder(MAX_SIGNATURE_LENTH);
            // Fills containerName with the key container that the signing calls below use.
            ret = CardApi.ReadCertFromUKey(hDev, containerName, Re_cert, ref Re_certlen);
            if (ret == 0)
            {
                CardApi.DisconnectDevAndRelease(hDev);
                return false;
            }
            // Checks the stored PIN from Ukey.lastUserPinCode against the device.
            ret = CardApi.VerifyUserPincode(hDev, Ukey.lastUserPinCode, ref pincodeflag);

            if (certificate.SignatureAlgorithm.Value == "1.2.156.10197.1.501")
            {
                byte[] bytes = ToBytesWithoutSelfSignature();
                // ComputeSM3 takes the certificate as well as the data, and -1 signals failure.
                ret = CardApi.ComputeSM3(certificate.RawData, certificate.RawData.Length, bytes, bytes.Length, hash);
                if (ret == -1)
                {
                    CardApi.DisconnectDevAndRelease(hDev);
                    return false;
                }
                ret = CardApi.ComputeSM2Signature(hDev, containerName, hash, pbSignResult, ref signatureLength);
            }
            else
            {
                // For RSA the SHA1 digest is computed locally and only the digest is sent to the
                // card.
                hash = ComputeHash(ToBytesWithoutSelfSignature());
                ret = CardApi.ComputeRSASignature(hDev, containerName, hash, pbSignResult, ref signatureLength);
            }
            if (ret == 0)
            {
                CardApi.DisconnectDevAndRelease(hDev);
                return false;
            }
            // Only the first signatureLength bytes of the 1024-byte buffer are the signature. For
            // example, a 64-byte result copies pbSignResult[0] through pbSignResult[63].
            SelfSignatureBytes = new byte[signatureLength];
            for (int i = 0; i < signatureLength; i++)
            {
                SelfSignatureBytes[i] = pbSignResult[i];
            }
            // A failed disconnect returns false even though SelfSignatureBytes is already set.
            ret = CardApi.DisconnectDevAndRelease(hDev);
            if (ret == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the length of the record that precedes the tail, or 0 when the first 16 bytes
        /// are not the magic string. tailBytes must hold at least 20 bytes.
        /// </summary>
        public static int ParseTailBytes(byte[] tailBytes)
        {
            var magicString = Encoding.ASCII.GetString(tailBytes, 0, MagicString.Length);
            if (!magicString.Equals(MagicString))
                return 0;
            return BitConverter.ToInt32(tailBytes, MagicString.Length);
        }

        /// <summary>
        /// Signs a digest supplied by the caller and stores it in SignatureBytes. No hashing is
        /// done here, so hashBytes must already be the digest for the certificate's algorithm. A
        /// failed PIN check disconnects and returns false.
        /// </summary>
        public bool SignHashValue(X509Certificate2 certificate, byte[] hashBytes)
        {
            int ret = 0;
            byte[] Re_cert = new byte[10 * 1024];
            uint Re_certlen = 10 * 1024;
            uint signatureLength = MAX_SIGNATURE_LENTH;
            byte[] pbSignResult = new byte[MAX_SIGNATURE_LENTH];
            uint pincodeflag = 0;


            // 加载动态链接库函数
            int ilRet = CardApi.GetDllHmodule();
            if (ilRet != 0)
            {
                return false;
            }
            StringBuilder Device = new StringBuilder(128);

            ret = CardApi.ListHW(Device);
            IntPtr hDev = new IntPtr();
            ret = CardApi.ConnectDevAndBeginTransaction(Device, ref hDev);
            if (ret == 0)
            {
                return false;
            }

            StringBuilder containerName = new StringBuilder(MAX_SIGNATURE_LENTH);
            ret = CardApi.ReadCertFromUKey(hDev, containerName, Re_cert, ref Re_certlen);
            if (ret == 0)
            {
                CardApi.DisconnectDevAndRelease(hDev);
                return false;
            }

            ret = CardApi.VerifyUserPincode(hDev, Ukey.lastUserPinCode, ref pincodeflag);
            if (ret == 0)
            {
                CardApi.DisconnectDevAndRelease(hDev);
                return false;
            }

            // The same OID check picks the card's SM2 or RSA signing routine for the supplied
            // digest.
            if (certificate.SignatureAlgorithm.Value == "1.2.156.10197.1.501")
            {
                ret = CardApi.ComputeSM2Signature(hDev, containerName, hashBytes, pbSignResult, ref signatureLength);
            }
            else
            {
                ret = CardApi.ComputeRSASignature(hDev, containerName, hashBytes, pbSignResult, ref signatureLength);
            }
            if (ret == 0)
            {
                CardApi.DisconnectDevAndRelease(hDev);
                return false;
            }
            
            // Copies only the length the card reported out of the fixed-size buffer.
            SignatureBytes = new byte[signatureLength];
            for (int i = 0; i < signatureLength; i++)
            {
                SignatureBytes[i] = pbSignResult[i];
            }
            ret = CardApi.DisconnectDevAndRelease(hDev);
            if (ret == 0)
            {
                return false;
            }
            return true;
        }

        private byte[] ComputeSignature(AsymmetricAlgorithm privateKey, byte[] hashBytes)
        {
            var rsaFormatter = new RSAPKCS1SignatureFormatter(privateKey);
            rsaFormatter.SetHashAlgorithm("SHA1");
            return rsaFormatter.CreateSignature(hashBytes);
        }

        /// <summary>
        /// Hit test against the stamp rectangle with strict bounds, so a point exactly on an edge
        /// is outside. Single stamps match one page, and Multi stamps match any page in PageList
        /// with the same rectangle. Cross stamps use a per-page rectangle that is null for pages
        /// they do not cover.
        /// </summary>
        public bool IsUnderPoint(int pageNumber, double x, double y)
        {
            if (Stamp == null) return false;
            switch (Stamp.Type)
            {
                case StampType.Single:
                    if (Stamp.PageNumber == pageNumber && x > Stamp.Left && x < Stamp.Left + Stamp.Width &&
                        y > Stamp.Bottom && y < Stamp.Bottom + Stamp.Height)
                        return true;
                    break;
                case StampType.Multi:
                    if (Stamp.PageList.Contains(pageNumber) && x > Stamp.Left && x < Stamp.Left + Stamp.Width &&
                        y > Stamp.Bottom && y < Stamp.Bottom + Stamp.Height)
                        return true;
                    break;
                case StampType.Cross:
                    var rectangle = Stamp.GetStampRectangleByPageNumber(pageNumber);
                    if (rectangle != null && x > rectangle.Left && x < rectangle.Left + rectangle.Width &&
                        y > rectangle.Bottom && y < rectangle.Bottom + rectangle.Height)
                        return true;
                    break;
            }
            return false;
        }

        public static byte[] ComputeHash(byte[] bytes)
        {
            return new SHA1Managed().ComputeHash(bytes);
        }

        /// <summary>
        /// Hashes from position 0 whatever the current position and then restores it, so the stream
        /// must be seekable.
        /// </summary>
        public static byte[] ComputeHash(Stream s)
        {
            var position = s.Position;
            s.Position = 0;
            var result =  new SHA1Managed().ComputeHash(s);
            s.Position = position;
            return result;
        }

        public ISignature ToComObject()
        {
            return Sig;
        }

        /// <summary>
        /// Requires the same certificate and equal stamps, so two records without a stamp are never
        /// similar.
        /// </summary>
        public bool Similar(PdfSignature signature)
        {
            return Certificate.Equals(signature.Certificate) && Stamp != null && Stamp.Equals(signature.Stamp);
        }

        /// <summary>
        /// Builds a record with host data from this machine and the time from value, then signs
        /// hashBytes and the record itself on the hardware key. Returns null if either signing step
        /// fails.
        /// </summary>
        public static PdfSignature NewInstance(int number, X509Certificate2 certificate, byte[] hashBytes,
            PdfStamp stamp, UserInfo userInfo, DateTimeValue value, PdfSignature parentSignature = null)
        {
            var hostInformation = new HostInformation();
            hostInformation.LoadFromSystem();
            var signatureBytes = new PdfSignature
            {
                Number = number,
                Certificate = certificate,
                IsLastVerified = true,
                Stamp = stamp,
                Validation = SignatureValidation.Valid,
                SelfValidation = SignatureValidation.Valid,
                UserInformation = userInfo,
                HostInformation = hostInformation,
                IsCounterSignature = number == 0,
                SignTime = value.DateTime,
                Timestamp = value.Data,
                DateTimeType = value.Type,
                OriginalDocHash = hashBytes
            };

            // Parent and its number must be set before SignSelf, because ParentSignatureNumber is
            // part of the serialized bytes it signs.
            if (parentSignature != null)
            {
                signatureBytes.Parent = parentSignature;
                signatureBytes.ParentSignatureNumber = parentSignature.Number;
            }

            // SignHashValue runs first so that the record SignSelf serializes already contains
            // SignatureBytes, which means the self signature also covers the document signature.
            if (!signatureBytes.SignHashValue(certificate, hashBytes))
            {
                return null;
            }
            if (!signatureBytes.SignSelf(certificate))
            {
                return null;
            }

            return signatureBytes;
        }

        protected bool Equals(PdfSignature other)
        {
            // Compares all serialized members plus the counter-signature flag, with byte arrays
            // compared by content. Parent, Children and the runtime Validation and SelfValidation
            // values are ignored.
            return _dateTimeType == other._dateTimeType && _isCounterSignature.Equals(other._isCounterSignature) && Number == other.Number && IsLastVerified.Equals(other.IsLastVerified) && StructuralComparisons.StructuralEqualityComparer.Equals(CertificateBytes, other.CertificateBytes) && StructuralComparisons.StructuralEqualityComparer.Equals(SignatureBytes, other.SignatureBytes) && IsTimeFromInternet.Equals(other.IsTimeFromInternet) && SignTime.Equals(other.SignTime) && Equals(Stamp, other.Stamp) && Equals(UserInformation, other.UserInformation) && StructuralComparisons.StructuralEqualityComparer.Equals(SelfSignatureBytes, other.SelfSignatureBytes) && Equals(HostInformation, other.HostInformation) && ParentSignatureNumber == other.ParentSignatureNumber && ValidationByParent == other.ValidationByParent && SelfValidationByParent == other.SelfValidationByParent && StructuralComparisons.StructuralEqualityComparer.Equals(Timestamp, other.Timestamp) && StructuralComparisons.StructuralEqualityComparer.Equals(OriginalDocHash, other.OriginalDocHash);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact same runtime type, so a subclass instance is never equal to a
            // base instance.
            if (obj.GetType() != GetType()) return false;
            return Equals((PdfSignature) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Mixes the same members as Equals using the 397 multiplier, and unchecked lets
                // the products wrap instead of throwing.
                var hashCode = (int) _dateTimeType;
                hashCode = (hashCode*397) ^ _isCounterSignature.GetHashCode();
                hashCode = (hashCode*397) ^ Number;
                hashCode = (hashCode*397) ^ IsLastVerified.GetHashCode();
                hashCode = (hashCode*397) ^ (CertificateBytes != null ? StructuralComparisons.StructuralEqualityComparer.GetHashCode(CertificateBytes) : 0);
                hashCode = (hashCode*397) ^ (SignatureBytes != null ? StructuralComparisons.StructuralEqualityComparer.GetHashCode(SignatureBytes) : 0);
                hashCode = (hashCode*397) ^ IsTimeFromInternet.GetHashCode();
                hashCode = (hashCode*397) ^ SignTime.GetHashCode();
                hashCode = (hashCode*397) ^ (Stamp != null ? Stamp.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (UserInformation != null ? UserInformation.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (SelfSignatureBytes != null ? StructuralComparisons.StructuralEqualityComparer.GetHashCode(SelfSignatureBytes) : 0);
                hashCode = (hashCode*397) ^ (HostInformation != null ? HostInformation.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ ParentSignatureNumber;
                hashCode = (hashCode*397) ^ (int) ValidationByParent;
                hashCode = (hashCode*397) ^ (int) SelfValidationByParent;
                hashCode = (hashCode*397) ^ (Timestamp != null ? StructuralComparisons.StructuralEqualityComparer.GetHashCode(Timestamp) : 0);
                hashCode = (hashCode*397) ^ (OriginalDocHash != null ? StructuralComparisons.StructuralEqualityComparer.GetHashCode(OriginalDocHash) : 0);
                return hashCode;
            }
        }
    }
}
