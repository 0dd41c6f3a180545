/*
 * Declares static P/Invoke bindings to two native libraries and holds no instance state.
 * GetUkeyInfo.dll entries use stdcall, and most take a certificate byte array named cer first.
 * PdfSign.dll entries use cdecl and build, complete, parse or verify seal data packages. Going by
 * the parameter lists, GetSealHash yields a package and a digest, GX_Sign can sign a digest, and
 * GetSealData takes a package and a signature back.
 */
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Management; // 引入管理

namespace LocalWebSocketService
{
    public class Ukey
    {
        /// <summary>
        /// Public static lock object, so every caller in the process that locks on it contends with
        /// every other such caller.
        /// </summary>
        public static object Lock = new object();

        /// <summary>
        /// Created non-signaled, so the first WaitOne blocks until some caller invokes Set; each
        /// Set releases one waiter and then resets.
        /// </summary>
        public static AutoResetEvent AutoReset = new AutoResetEvent(false);

        #region dll 导入
        /// <summary>
        /// A byte[] reaches native code as a pointer to its first element, so cers must be
        /// allocated at full size beforehand; both ints are by ref so the native side can write
        /// values back.
        /// </summary>
        [DllImport("GetUkeyInfo.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GX_Enum(byte[] cers, ref int cerlens, ref int len);

        /// <summary>
        /// The pic array must already be large enough, because marshaling cannot grow it; piclen is
        /// by ref so a length can come back.
        /// </summary>
        [DllImport("GetUkeyInfo.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GX_GetPic(byte[] cer, byte[] pic, ref int piclen);

        /// <summary>
        /// No CharSet is set, so pincode is marshaled as an ANSI string; hashlen is explicit
        /// because native code sees only a pointer, and sigbuflen is by ref.
        /// </summary>
        [DllImport("GetUkeyInfo.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GX_Sign(byte[] cer, string pincode, byte[] hash, int hashlen, byte[] sig, ref int sigbuflen);

        /// <summary>
        /// retrycount is by ref, so native code can return a count alongside the int result.
        /// </summary>
        [DllImport("GetUkeyInfo.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GX_ChangePin(byte[] cer, string oldpin, string newpin, ref int retrycount);

        /// <summary>
        /// Native code writes into serialID's buffer, so its Capacity must be set large enough
        /// before the call; GX_GetProducts follows the same rule.
        /// </summary>
        [DllImport("GetUkeyInfo.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GX_GetUkeySerialID(byte[] cer, StringBuilder serialID);

        /// <summary>
        /// Default bool marshaling reads a 4-byte Win32 BOOL, so any nonzero value becomes true;
        /// GX_VerifyUkeyEncrypt behaves the same.
        /// </summary>
        [DllImport("GetUkeyInfo.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern bool GX_VerifyUkey(byte[] cer, string pwd);

        [DllImport("GetUkeyInfo.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GX_GetProducts(byte[] cer, StringBuilder products);

        /// <summary>
        /// datalength is by ref here so a size can come back, while GX_WriNumAuth takes it by value
        /// as the count to send.
        /// </summary>
        [DllImport("GetUkeyInfo.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GX_RedNumAuth(byte[] cer, string filename, byte[] data, ref int datalength);

        [DllImport("GetUkeyInfo.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GX_WriNumAuth(byte[] cer, string filename, byte[] data, int datalength);

        /// <summary>
        /// picBytesLength is uint, unlike the int lengths elsewhere, so the array length must be
        /// cast.
        /// </summary>
        [DllImport("GetUkeyInfo.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GX_WriPicAuth(
            byte[] cer,
            string pcSealID,
            string pcSealName,
            string pcCompName,
            string pcMakeSealName,
            int width,
            int height,
            byte[] picBytes,
            uint picBytesLength);

        [DllImport("GetUkeyInfo.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GX_DelAuth(byte[] cer, string filename);

        [DllImport("GetUkeyInfo.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GX_DelPic(byte[] cer);


        /// <summary>
        /// Lengths here are uint; outdata must be preallocated, and outlen is by ref so the written
        /// size can come back.
        /// </summary>
        [DllImport("GetUkeyInfo.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GX_Encrypt(byte[] cer, byte[] data, uint len, byte[] outdata, ref uint outlen);

        /// <summary>
        /// Unlike GX_Encrypt, this also passes pinCode as an ANSI string.
        /// </summary>
        [DllImport("GetUkeyInfo.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GX_Decrypt(byte[] cer, byte[] data, uint len, string pinCode, byte[] outdata, ref uint outlen);


        [DllImport("GetUkeyInfo.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GX_EnumEncrypt(byte[] cers, ref int cerlens, ref int len);


        /// <summary>
        /// Fills two separate caller buffers, each with its own ref length, plus one shared ref int
        /// len.
        /// </summary>
        [DllImport("GetUkeyInfo.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GX_EnumALL(byte[] signcers, ref int signcerlens,
            byte[] encryptcers, ref int encryptcerlens, ref int len);


        [DllImport("GetUkeyInfo.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern bool GX_VerifyUkeyEncrypt(byte[] cer, string pwd);

     

        /// <summary>
        /// A calling convention that does not match the export corrupts the stack on 32-bit.
        /// Infoname is byte[], so the caller encodes the GB2312 text itself rather than relying on
        /// ANSI marshaling. outbuflens is int and dgst_len is uint.
        /// </summary>
        [DllImport("PdfSign.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetSealHash(
                        byte[] makerCert,                 // 制章者证书 BASE64编码格式
                        int makerCertLen,                 // 制章者证书 长度
                        byte[] userCert,                  // 用户证书 BASE64编码格式
                        int userCertLen,                  // 用户证书 长度
                        byte[] outbufs,                   // out 返回印章数据包 格式:[4字节签名证书长度][签名证书数据][2字节印章长宽][印章图片数据]
                        ref int outbuflens,               // in/out 输出数据大小
                        byte[] digest,                    // out 返回哈希数据 
                        ref uint dgst_len,                // in/out 返回哈希数据大小
                        byte[] pic,                       // 印章图片数据
                        int piclen,                       // 印章图片数据长度
                        int picw,                         // 印章图片宽度
                        int pich,                         // 印章图片高度
                        string pictype,                   // 印章文件类型，“jpg”
                        int PropertyInfotype,             // 印章属性标识
                        int Headerversioni,              // 印章头部区结构标识
                        byte[] Infoname,                  // 印章制作机构名称 指定GB2312编码
                        string InfoesID,                  // 印章类型标识
                        string HeaderID,                  // 印章唯一性编码标识
                        string HeaderVid,                 // 印章版本标识
                        string strtime,                   //  2013.06.21.15.37.06.139
                        string endtime);

        /// <summary>
        /// outbufs must be preallocated large enough for the combined result.
        /// </summary>
        [DllImport("PdfSign.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetSealData( 
                                         byte[] seseal,                   // 印章数据包: 包括印章图片信息、印章属性信息、印章密文信息等
                                         int seselen,                   // 印章数据包:长度
                                         byte[] sigbuf,                     // 印章哈希签名
                                         int siglen,                       // 印章哈希签名长度
                                         byte[] outbufs,                  // out 返回印章数据包 = 印章哈希签名 + 之前签名的印章数据包
                                         ref int outbuflens);            // in/out 输出数据大小

        /// <summary>
        /// All seven StringBuilder outputs need Capacity set before the call. Each ref int must be
        /// assigned before the call, and those marked in/out carry buffer sizes in. Infoname comes
        /// back as raw bytes for the caller to decode.
        /// </summary>
        [DllImport("PdfSign.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetSealInfo(
                                          byte[] seseal,                    // 印章数据包: 包括印章图片信息、印章属性信息、印章密文信息等
                                          int seselen,                      // 印章数据包: 长度
                                          byte[] makecer,                   // out 制章者证书 BASE64编码格式
                                          ref int makelen,                  // in/out 制章者证书 长度
                                          byte[] usercer,                   // out 用户证书 BASE64编码格式
                                          ref int userlen,                  // in/out 用户证书 长度
                                          byte[] pic,                       //印章图片数据
                                          ref int piclen,                   //印章图片数据长度
                                          ref int picw,                     //印章图片宽度
                                          ref int pich,                     //印章图片高度
                                          StringBuilder pictype,            //印章文件类型，“jpg”
                                          ref int PropertyInfotype,         //印章属性标识
                                          ref int Headerversioni,               // 印章头部区结构标识
                                          byte[] Infoname,                   // 印章制作机构名称
                                          StringBuilder InfoesID,                //印章类型标识
                                          StringBuilder HeaderID,                   // 印章唯一性编码标识
                                          StringBuilder HeaderVid,                  // 印章版本标识
                                          StringBuilder strtime,                    //  2013.06.21.15.37.06.139
                                          StringBuilder endtime,                    // 2014.06.21.15.37.06.139
                                          StringBuilder creattime,                    // 2013.06.21.15.37.06.139
                                          byte[] sigBytes,                      //截取的哈希签名值
                                          ref int sigBytesLength);              // 截取的哈希签名值的长度

        /// <summary>
        /// 验证印章数据
        /// </summary>
        /// <param name="seseal">印章数据包</param>
        /// <param name="seselen">长度</param>
        /// <param name="rootcer">根证书</param>
        /// <param name="rootlen">根证书长度</param>
        /// <param name="crl">CRL列表</param>
        /// <param name="crllen">CRL列表长度</param>
        /// <returns></returns>
        [DllImport("PdfSign.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int VerifySealData(byte[] seseal, int seselen, byte[] rootcer, int rootlen, byte[] crl, int crllen);

        [DllImport("GetUkeyInfo.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GX_ImportSymmKey(byte[] cer, int index, byte[] key, int keylen);

        /// <summary>
        /// encdatalen is passed by value, unlike the ref outdatalen of GX_ReadESealData.
        /// </summary>
        [DllImport("GetUkeyInfo.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GX_WriteESealData(byte[] cer, byte[] encdata, int encdatalen);

        /// <summary>
        /// index and algid are passed through as given; outdata must be preallocated.
        /// </summary>
        [DllImport("GetUkeyInfo.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GX_ReadESealData(byte[] cer, int index, int algid, byte[] outdata, ref int outdatalen);
        #endregion
    }
}
