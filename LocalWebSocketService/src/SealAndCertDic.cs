/*
 * Keeps an in-memory cache of the signing and encryption certificates found on the Ukey device,
 * keyed by upper-cased certificate serial number, plus the seal image read for each signing
 * certificate. Update drives the refresh: GetCertList enumerates both certificate sets in one
 * locked device call. UpdateSignCert and UpdateEncryptCert then reconcile the dictionaries against
 * those lists, and each raises its change event once when anything was added or removed. The
 * WebSocket handlers read the cache through GetSealAndCert.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using WebSocketSharp;

namespace LocalWebSocketService
{
    /// <summary>
    /// Cached entry holding the DER certificate and its seal bytes; the seal bytes stay null when
    /// reading the seal failed.
    /// </summary>
    class SealAndCert
    {
        public byte[] SealBytes { get; set; }
        public byte[] CertBytes { get; set; }
    }

    static class SealAndCertDic
    {

        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Signing certificates with their seals, keyed by upper-case serial number.
        /// </summary>
        static readonly Dictionary<string, SealAndCert> _sealAndCertDic = new Dictionary<string, SealAndCert>();
        /// <summary>
        /// Raw DER bytes of encryption certificates, using the same key scheme.
        /// </summary>
        static readonly Dictionary<string, byte[]> _encryptCertDic = new Dictionary<string, byte[]>();

        public delegate void OnSignDeviceChangeEventHandler(object sender, EventArgs e);
        public static event OnSignDeviceChangeEventHandler OnSignDeviceChange;
        public delegate void OnEncryptDeviceChangeEventHandler(object sender, EventArgs e);
        public static event OnEncryptDeviceChangeEventHandler OnEncryptDeviceChange;

        /// <summary>
        /// Builds fresh X509Certificate2 objects from the cached bytes on every call, so each
        /// caller gets its own instances.
        /// </summary>
        public static List<X509Certificate2> GetSignCertList()
        {
            if (_sealAndCertDic.Count == 0)
            {
                return new List<X509Certificate2>();
            }
            return _sealAndCertDic.Values.Select(s => { return new X509Certificate2(s.CertBytes); }).ToList();
        }

        public static List<X509Certificate2> GetEncryptCertList()
        {
            if (_encryptCertDic.Count == 0)
            {
                return new List<X509Certificate2>();
            }
            return _encryptCertDic.Values.Select(s => { return new X509Certificate2(s); }).ToList();
        }

        public static SealAndCert GetSealAndCert(string certID)
        {
            // The key is upper-cased here as well, so lookups ignore the case of the serial; a
            // null certID throws.
            return _sealAndCertDic.ContainsKey(certID.ToUpper()) ? _sealAndCertDic[certID.ToUpper()] : null;
        }

        public static byte[] GetEncryptCert(string certID)
        {
            return _encryptCertDic.ContainsKey(certID.ToUpper()) ? _encryptCertDic[certID.ToUpper()] : null;
        }

        /// <summary>
        /// Update uses only the lists from GetCertList and ignores the ErrorCode it returns. When
        /// the device reports no certificates, both lists are null, which the two update methods
        /// treat as an empty device.
        /// </summary>
        public static void Update()
        {
            logger.Info("Start Update Keys Info");

            GetCertList(out List<X509Certificate2> signCertList, out List<X509Certificate2> encryptCertList);
            UpdateSignCert(signCertList);
            UpdateEncryptCert( encryptCertList);

            logger.Info("End Update Keys Info");
        }

        private static void UpdateSignCert( List<X509Certificate2> signCertList)
        {
            // A null or empty list clears the cache, and the event is raised only if there was
            // something to remove.
            if (signCertList == null || signCertList.Count == 0)
            {
                if (_sealAndCertDic.Count != 0)
                {
                    _sealAndCertDic.Clear();
                    OnSignDeviceChange?.Invoke(null, new EventArgs());
                }
                return;
            }
            try
            {
                bool deviceChangeFlag = false;
                signCertList.ForEach(c =>
                {
                    // A certificate is loaded when its serial is new or its earlier seal read
                    // failed. A missing seal is therefore retried on every Update, while entries
                    // that have a seal are kept as they are.
                    if (c.SerialNumber != null && (!_sealAndCertDic.ContainsKey(c.SerialNumber.ToUpper()) || _sealAndCertDic[c.SerialNumber.ToUpper()].SealBytes == null))
                    {

                        // On seal failure the certificate is still cached with SealBytes null, so
                        // handlers can return the certificate alone.
                        if (GetSealBytesByCert(c.RawData, out byte[] sealBytes) != ErrorCode.Ok)
                        {
                            _sealAndCertDic[c.SerialNumber.ToUpper()] = new SealAndCert { CertBytes = c.RawData, SealBytes = null };
                            deviceChangeFlag = true;
                            return;
                        }
                        _sealAndCertDic[c.SerialNumber.ToUpper()] = new SealAndCert { CertBytes = c.RawData, SealBytes = sealBytes };
                        deviceChangeFlag = true;

                    } 
                });
                // The keys are copied to a list first because entries are removed while iterating.
                foreach (var key in _sealAndCertDic.Keys.ToList())
                {
                    // A cached serial that is absent from the new list means that certificate is
                    // no longer on the device.
                    if (signCertList.All(c => c.SerialNumber?.ToUpper() != key))
                    {
                        _sealAndCertDic.Remove(key);
                        deviceChangeFlag = true;
                    }
                }
                // The event fires once per Update, however many entries changed.
                if (deviceChangeFlag) OnSignDeviceChange?.Invoke(null, new EventArgs());

                return ;
            }
            catch (Exception e)
            {
                // An exception part-way through keeps the changes already made and skips the
                // event.
                logger.Error(e);
                return ;
            }
        }

        private static void UpdateEncryptCert(List<X509Certificate2> encryptCertList)
        {

            if (encryptCertList == null || encryptCertList.Count == 0)
            {
                if (_encryptCertDic.Count != 0)
                {
                    _encryptCertDic.Clear();
                    OnEncryptDeviceChange?.Invoke(null, new EventArgs());
                }
                return;
            }
            try
            {
                bool deviceChangeFlag = false;
                encryptCertList.ForEach(c =>
                {
                    // Unlike signing entries, an encryption certificate that is already present is
                    // never refreshed.
                    if ( c.SerialNumber != null && !_encryptCertDic.ContainsKey(c.SerialNumber.ToUpper()))
                    {
                        _encryptCertDic[c.SerialNumber.ToUpper()] = c.RawData;
                        deviceChangeFlag = true;

                    }
                });
                foreach (var key in _encryptCertDic.Keys.ToList())
                {
                    if (encryptCertList.All(c => c.SerialNumber?.ToUpper() != key))
                    {
                        _encryptCertDic.Remove(key);
                        deviceChangeFlag = true;
                    }
                }
                if (deviceChangeFlag) OnEncryptDeviceChange?.Invoke(null, new EventArgs());

                return ;
            }
            catch (Exception e)
            {
                logger.Error(e);
                return ;
            }
        }

        /// <summary>
        /// Reads both certificate sets from the device into 40960-byte buffers, each treated as a
        /// row of 2048-byte slots. The ref lengths go in as the capacity and come back as the byte
        /// counts the device filled.
        /// </summary>
        private static ErrorCode GetCertList(out List<X509Certificate2> signCertList, out List<X509Certificate2> encryptCertList)
        {
            logger.Info("开始读取UKEY证书（GetCertList）");

            signCertList = null;
            encryptCertList = null;
            byte[] signCertBytes = new byte[2048 * 20];
            int signCertBytesLen = signCertBytes.Length;

            byte[] encryptCertBytes = new byte[2048 * 20];
            int encryptCertBytesLen = encryptCertBytes.Length;

            int certNum = 0;
            int Ret = -1;
            // One enumeration call runs under Ukey.Lock, with Ukey.AutoReset signalled on both
            // sides as in the other device calls.
            lock (Ukey.Lock)
            {
                logger.Info("Inside Ukey.Lock, Before 1st Ukey.AutoReset.Set();");

                Ukey.AutoReset.Set();

                logger.Info("Inside Ukey.Lock, After 1st Ukey.AutoReset.Set();");

                logger.Info("Before GX_EnumALL;");

                Ret = Ukey.GX_EnumALL(signCertBytes, ref signCertBytesLen, encryptCertBytes, ref encryptCertBytesLen, ref certNum);
                logger.Info($"After GX_EnumALL, ret == {Ret}, certNum == {certNum}, signCertBytesLen = {signCertBytesLen}, encryptCertBytesLen = {encryptCertBytesLen}");
                
                logger.Info("Inside Ukey.Lock, Before 2nd Ukey.AutoReset.Set();");

                Ukey.AutoReset.Set();

                logger.Info("Inside Ukey.Lock, After 2nd Ukey.AutoReset.Set();");

            }

            // With no certificates at all, the method returns early and both lists are still null.
            if (certNum <= 0)
            {
                return ErrorCode.Ukey未插入;
            }
            // A list is created only when its buffer came back non-empty, so the other list may
            // stay null.
            if (signCertBytesLen > 0)
            {
                signCertList = new List<X509Certificate2>();
            }
            if (encryptCertBytesLen > 0)
            {
                encryptCertList = new List<X509Certificate2>();
            }

            List<X509Certificate2> tmpCertList = new List<X509Certificate2>();
          
            // Integer division gives the slot count, e.g. a length of 4096 parses slots 0 and 1,
            // and a trailing part shorter than 2048 bytes is not read. A slot that fails to parse
            // is logged and skipped.
            for (int i = 0; i < signCertBytesLen / 2048; i++)
            {
                try
                {
                    X509Certificate2 certificate = new X509Certificate2(signCertBytes.SubArray(i * 2048, 2048));
                    logger.Info($"解析读取到的签名证书数据{i}, 序列号 = {certificate.SerialNumber}, DN = {certificate.Subject}");

                    tmpCertList.Add(certificate);
                   
                }
                catch (Exception e)
                {
                    logger.Info("解析UKEY签名证书错误：" + e.Message);
                }
            }

            // Certificates are ordered by the string of their signature algorithm OID, and one
            // whose OID cannot be read sorts under "0". The null-conditional skips the add when
            // signCertList was never created.
            signCertList?.AddRange(tmpCertList.OrderBy(cert => 
            { 
                try
                { return cert.SignatureAlgorithm.Value; } 
                catch { return "0"; } 
            }));
            logger.Info($"签名证书数据已加入列表, 列表证书个数：{signCertList?.Count}");

            // The scratch list is emptied and reused for the encryption slots.
            tmpCertList.Clear();
            for (int i = 0; i < encryptCertBytesLen / 2048; i++)
            {
                try
                {
                    X509Certificate2 certificate = new X509Certificate2(encryptCertBytes.SubArray(i * 2048, 2048));
                    logger.Info($"解析读取到的加密证书数据{i}, 序列号 = {certificate.SerialNumber}, DN = {certificate.Subject}");

                    tmpCertList.Add(certificate);
                 
                }
                catch (Exception e)
                {
                    logger.Info("解析UKEY加密证书错误：" + e.Message);
                }
            }
            encryptCertList?.AddRange(tmpCertList.OrderBy(cert => { 
                try
                { return cert.SignatureAlgorithm.Value; } 
                catch { return "0"; } 
            }));
            logger.Info($"加密证书数据已加入列表, 列表证书个数：{encryptCertList?.Count}");
       
            logger.Info($"结束读取UKEY证书（GetCertList）, ret = {Ret}");

            // A nonzero device return still fills the lists above before the error code is
            // returned.
            if (Ret != 0)
            {
                return ErrorCode.获取UKEY证书错误;
            }
            return ErrorCode.Ok;
        }

        /// <summary>
        /// Reads the seal for one certificate from the device and trims it to the returned length.
        /// In picture mode it also re-encodes the seal as a PNG after ToolClass.MakeTransparent.
        /// </summary>
        private static ErrorCode GetSealBytesByCert(byte[] certBytes, out byte[] sealBytes)
        {

            logger.Info("正在读取UKEY印章……");

            // A missing or non-boolean GMSeal setting parses as false, which selects GX_GetPic.
            bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["GMSeal"], out bool isGMSeal);
            logger.Info($"GMSeal={isGMSeal}");

            // The buffer has a 4 MiB upper bound; sealBytesLen goes in as the capacity and comes
            // back as the length written.
            sealBytes = new byte[4 * 1024 * 1024];
            int sealBytesLen = sealBytes.Length;
            int Ret = 0;
            lock (Ukey.Lock)
            {
                Ukey.AutoReset.Set();
                Ret = isGMSeal ? Ukey.GX_RedNumAuth(certBytes, "_BRITETOR_GMSEAL_", sealBytes, ref sealBytesLen) : Ukey.GX_GetPic(certBytes, sealBytes, ref sealBytesLen);
                Ukey.AutoReset.Set();

            }
            
            // A zero length counts as failure even when Ret is 0, and sealBytes is nulled so
            // callers store no partial buffer.
            if (Ret != 0 || sealBytesLen == 0)
            {
                sealBytes = null;

                return ErrorCode.获取UKEY印章图片错误;
            }
            sealBytes = sealBytes.Take(sealBytesLen).ToArray();

            try
            {
                // GM seal data is returned as read, and only the picture from GX_GetPic is
                // decoded. Any decode or save failure, including bytes that are not a Bitmap,
                // falls into the catch and nulls the result.
                if (!isGMSeal)
                {
                    using var imgStreamIn = new MemoryStream(sealBytes);
                    using var imgStreamOut = new MemoryStream();
                    using var image = System.Drawing.Image.FromStream(imgStreamIn);
                    using var transparent = ToolClass.MakeTransparent(image as System.Drawing.Bitmap);
                    transparent.Save(imgStreamOut, System.Drawing.Imaging.ImageFormat.Png);
                    sealBytes = imgStreamOut.ToArray();
                   
                }
            }
            catch
            {
                sealBytes = null;
                return ErrorCode.获取UKEY印章图片错误;
            }
            logger.Info("读取UKEY印章成功……");

            return ErrorCode.Ok;
        }

    }
}
