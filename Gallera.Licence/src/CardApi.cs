/*
 * Declares the P/Invoke entry points into the native key library ReadKeyDll.dll, plus one call
 * into PdfSign.dll. A session opens with a connect call that writes a device handle into hCard.
 * That handle is then the first argument of the per-device calls and is given back to the matching
 * disconnect call. The library also exposes SM3 hashing and SM2 and RSA signing and verification.
 * Most calls return an int status code. The Haitai-prefixed functions repeat the list, connect,
 * write, serial and disconnect steps for a second device family.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Gallera.Licence
{
    /// <summary>
    ///     该类主要用于.NET调用非托管函数，实质是调用真正实现读写(加密/解密)功能的动态链接库ReadKeyDll.dll。
    /// </summary>
    [ComVisible(false)]
    public static class CardApi
    {
        /// <summary>
        ///     获取二代密码键盘出的最后一次的错误。
        /// </summary>
        [DllImport("ReadKeyDll.dll")]
        public static extern uint QueryLastError();

        /// <summary>
        ///     获取二代密码键盘出的最后一次的错误详细。
        /// </summary>
        [DllImport("ReadKeyDll.dll")]
        public static extern string QueryLastErrorDetail();


        [DllImport("ReadKeyDll.dll")]
        public static extern int VerifyKey(string UserPin);

        [DllImport("ReadKeyDll.dll")]
        public static extern int WriteRegFile(StringBuilder szUKeyName); /* 写用户注册表文件 */

        /// <summary>
        /// The StringBuilder is an output buffer: the native side writes into its existing
        /// capacity, so the caller has to size it before the call.
        /// </summary>
        [DllImport("ReadKeyDll.dll")]
        public static extern int ListHW(StringBuilder szUKeyName);  /* 获取设备列表[二代密码键盘] */

        /// <summary>
        /// hCard is passed by ref so the native side can write the opened handle back into the
        /// caller's variable.
        /// </summary>
        [DllImport("ReadKeyDll.dll")]
        public static extern int ConnectDevAndBeginTransaction(StringBuilder UKeyName, ref IntPtr hCard); /* 连接设备[二代密码键盘] */

        /// <summary>
        /// SerialID is a managed array that the native code fills in place, so it must already be
        /// allocated with enough room.
        /// </summary>
        [DllImport("ReadKeyDll.dll")]
        public static extern int GetSerialID(IntPtr hCard, byte[] SerialID); /* 获取设备ID[二代密码键盘] */

        /// <summary>
        /// The ref length lets the library report a length back to the caller, while the
        /// StringBuilder's capacity limits how much text it can write.
        /// </summary>
        [DllImport("ReadKeyDll.dll")]
        public static extern int GetKeyContainerName(IntPtr hCard, StringBuilder KeyContainerName,
            ref uint KeyContainerNameLen); /* 获取密钥容器名称[二代密码键盘] */

        [DllImport("ReadKeyDll.dll")]
        public static extern int DataEncrypt(IntPtr hCard, StringBuilder szUKeyName, byte[] OriData, uint OriDataLen,
            byte[] EncryptData, ref uint EncyptDataLen); /* 数据加密/签名[二代密码键盘] */

        [DllImport("ReadKeyDll.dll")]
        public static extern int WriteFileToUKey(IntPtr hCard, string fileName, byte[] data,
            uint dataLen); /* 写用户文件[二代密码键盘] */

        /// <summary>
        /// The size written back through dataLen can be used to allocate the byte[] passed to
        /// ReadFileFromUKey.
        /// </summary>
        [DllImport("ReadKeyDll.dll")]
        public static extern int GetFileSizeFromUKey(IntPtr hCard, string fileName,
            ref uint dataLen); /* 读文件大小[二代密码键盘] */

        [DllImport("ReadKeyDll.dll")]
        public static extern int ReadFileFromUKey(IntPtr hCard, string fileName, byte[] data,
            ref uint dataLen); /* 读用户文件[二代密码键盘] */

        [DllImport("ReadKeyDll.dll")]
        public static extern int DeleteFileFromUKey(IntPtr hCard, string fileName); /* 删除用户文件[二代密码键盘] */

        [DllImport("ReadKeyDll.dll")]
        public static extern int DisconnectDevAndRelease(IntPtr hCard); /* 断开设备[二代密码键盘] */

        [DllImport("ReadKeyDll.dll")]
        public static extern int ReadCertFromUKey(IntPtr hCard, StringBuilder pszContainerName, byte[] Cert,
            ref uint CertLen); /* 读取证书 */

        /// <summary>
        /// dwRetryNum is ref, so the library can write a retry count back alongside the status
        /// code.
        /// </summary>
        [DllImport("ReadKeyDll.dll")]
        public static extern int VerifyUserPincode(IntPtr hCard, string pin,
            ref uint dwRetryNum); /* 验证用户密码 */

        [DllImport("ReadKeyDll.dll")]
        public static extern int ComputeRSASignature(IntPtr hCard, StringBuilder pszContainerName, byte[] hashBytes,
            byte[] signature, ref uint sigLen);

        /// <summary>
        /// The int length arguments are passed separately from the arrays, so each one should not
        /// exceed the length of its array.
        /// </summary>
        [DllImport("ReadKeyDll.dll")]
        public static extern int ComputeSM3(byte[] pbCert, int nbCert, byte[] strPdfText, int nPdfTextLen, byte[] hash);

        [DllImport("ReadKeyDll.dll")]
        public static extern int ComputeSM2Signature(IntPtr hCard, StringBuilder pszContainerName, byte[] hashBytes,
            byte[] signature, ref uint sigLen);

        [DllImport("ReadKeyDll.dll")]
        public static extern int VerifySM2Signature(byte[] signature, byte[] strPdfText, int nPdfTextLen, byte[] pbCert,
            int nbCert); /* 验证签名 */

        [DllImport("ReadKeyDll.dll")]
        public static extern int VerifySM2Cert(byte[] pUKeyCert, int nUKeyCert, byte[] pRootCert,
            int nRootCert); /* 验证证书 */

        [DllImport("ReadKeyDll.dll")]
        public static extern int GetDllHmodule();

        /// <summary>
        /// A bool return is marshaled by default as a 4-byte Win32 BOOL, not as a single byte.
        /// </summary>
        [DllImport("ReadKeyDll.dll")]
        public static extern bool GetPicfromKey(byte[] pSealPicBuf, ref uint nSealPicBufLen, string strPassword);

        [DllImport("ReadKeyDll.dll", EntryPoint = "isHaitaiKey")]
        public static extern bool isHaitaiKey(); /* 判断是否海泰设备 */

        [DllImport("ReadKeyDll.dll", EntryPoint = "Haitai_ListHW")]
        public static extern int Haitai_ListHW(StringBuilder szUKeyName); /* 列出海泰设备 */

        /// <summary>
        /// Follows the same handle pattern as ConnectDevAndBeginTransaction, and the handle is
        /// released through Haitai_DisconnectDevAndRelease.
        /// </summary>
        [DllImport("ReadKeyDll.dll", EntryPoint = "Haitai_ConnectDevAndBeginTransaction")]
        public static extern int Haitai_ConnectDevAndBeginTransaction(StringBuilder UKeyName,
            ref IntPtr hCard); /* 连接海泰设备 */

        [DllImport("ReadKeyDll.dll", EntryPoint = "Haitai_DisconnectDevAndRelease")]
        public static extern int Haitai_DisconnectDevAndRelease(IntPtr hCard); /* 断开海泰设备 */

        /// <summary>
        /// Files on this device family are addressed by a numeric fileID rather than by a name
        /// string.
        /// </summary>
        [DllImport("ReadKeyDll.dll", EntryPoint = "Haitai_WriteFileToUKey")]
        public static extern int Haitai_WriteFileToUKey(IntPtr hCard, uint fileID, byte[] data,
            uint dataLen); /* 写海泰文件 */

        [DllImport("ReadKeyDll.dll", EntryPoint = "Haitai_GetSerialID")]
        public static extern int Haitai_GetSerialID(IntPtr hCard, byte[] SerialID); /* 获取海泰设备序列号 */

        [DllImport("ReadKeyDll.dll", EntryPoint = "ComputeSM3_Z")]
        public static extern int ComputeSM3_Z(byte[] pbCert, int nbCert, byte[] hash); /* 计算有效证书摘要值SM3 */

        /// <summary>
        /// SM3_Start, SM3_Update and SM3_Finish pass no context, so the running hash state is held
        /// inside the library. One digest must be finished before another is started.
        /// </summary>
        [DllImport("ReadKeyDll.dll", EntryPoint = "SM3_Start")]
        public static extern void SM3_Start(); /* 国密SM3算法初始化 */

        [DllImport("ReadKeyDll.dll", EntryPoint = "SM3_Update")]
        public static extern void SM3_Update(byte[] input, int ilen); /* 国密SM3算法摘要值 */

        [DllImport("ReadKeyDll.dll", EntryPoint = "SM3_Finish")]
        public static extern void SM3_Finish(byte[] hash); /* 获取SM3摘要值 */

        [DllImport("ReadKeyDll.dll", EntryPoint = "VerifySM2SigWithSM3")]
        public static extern int VerifySM2SigWithSM3(byte[] signature, byte[] sm3, byte[] pbCert,
            int nbCert); /* 验证SM2签名(SM3摘要值) */

        /// <summary>
        /// Unlike the ReadKeyDll.dll imports, which use the platform default calling convention,
        /// this one targets a different library and declares Cdecl explicitly.
        /// </summary>
        [DllImport("PdfSign.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetProducts(StringBuilder products);

    }
}
