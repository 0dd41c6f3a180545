using System.IO;
using System.Runtime.InteropServices;
using pdftron.PDF;
using Error = SynoVel.Error;

namespace SynoVel
{
    /// <summary>
    /// 签章控制器
    /// </summary>
    [ComVisible(true)]
    [Guid("A8F13CED-5ABF-413D-AA2A-1A98D1E4D692")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IPdfSigner
    {
        /// <summary>
        /// 打开pdf文件
        /// </summary>
        /// <param name="url">pdf文件的url</param>
        /// <param name="username">http/ftp用户名</param>
        /// <param name="password">http/ftp密码</param>
        /// <returns></returns>
        [DispId(1)] Error Open(string url, string username, string password);

        /// <summary>
        /// 文件是否已打开
        /// </summary>
        [DispId(21)] bool IsOpened();

        /// <summary>
        /// 保存pdf文件
        /// </summary>
        /// <param name="url">需要保存本地文件或服务器时为url,为内存流时为空</param>
        /// <param name="username">http/ftp用户名</param>
        /// <param name="password">http/ftp密码</param>
        /// <returns></returns>
        [DispId(2)] Error Save(string url, string username, string password);

        /// <summary>
        /// 关闭pdf文件
        /// </summary>
        /// <returns></returns>
        [DispId(20)] Error Close();

        /// <summary>
        /// 添加签章
        /// </summary>
        /// <param name="stamp"></param>
        /// <returns></returns>
        [DispId(3)] Error Sign(IStamp stamp);

        /// <summary>
        /// 添加指定位置签章
        /// </summary>
        /// <param name="pageNumber">页码</param>
        /// <param name="left">左侧位置（PDF坐标系）</param>
        /// <param name="bottom">底部位置（PDF坐标系）</param>
        /// <param name="width">宽度</param>
        /// <param name="height">高度</param>
        /// <returns></returns>
        [DispId(41)] Error SingleSign(int pageNumber, double left, double bottom, double width, double height);

        /// <summary>
        /// 多页复制签章
        /// </summary>
        /// <param name="pageNumberList">页码列表</param>
        /// <param name="left">左侧位置（PDF坐标系）</param>
        /// <param name="bottom">底部位置（PDF坐标系）</param>
        /// <param name="width">宽度</param>
        /// <param name="height">高度</param>
        /// <returns></returns>
        [DispId(42)] Error MultiSign(int[] pageNumberList, double left, double bottom, double width, double height);

        /// <summary>
        /// 多页骑缝章
        /// </summary>
        /// <param name="pageNumberList">页码列表</param>
        /// <param name="width">骑缝章宽度</param>
        /// <param name="height">骑缝章高度</param>
        /// <param name="mode">骑缝章模式</param>
        /// <param name="xPercent">骑缝章左侧或底部偏移百分比</param>
        /// <param name="yPercent">骑缝章右侧或顶部偏移百分比</param>
        /// <param name="firstPercent">骑缝章第一对矩形大小百分比</param>
        /// <returns></returns>
        [DispId(43)] Error CrossSign(int[] pageNumberList, double width, double height, CrossSignMode mode,
            double xPercent, double yPercent, double firstPercent);

        /// <summary>
        /// 删除章
        /// </summary>
        /// <param name="signatureNumber">章次序</param>
        /// <returns></returns>
        [DispId(4)] Error Delete(int signatureNumber);

        /// <summary>
        /// 取得章列表
        /// </summary>
        /// <returns></returns>
        [DispId(5)] ISignature[] GetSignatures();

        /// <summary>
        /// 取得章
        /// </summary>
        /// <param name="signatureNumber">章次序</param>
        /// <returns></returns>
        [DispId(6)] ISignature GetSignature(int signatureNumber);

        /// <summary>
        /// 取得章数量
        /// </summary>
        [DispId(7)] int SignatureCount { get; }

        /// <summary>
        /// 新建印章
        /// </summary>
        /// <returns></returns>
        [DispId(8)] IStamp CreateStamp();

        /// <summary>
        /// 读取内存中pdf文件内容
        /// </summary>
        [ComVisible(false)]
        Stream Content { get; }

        /// <summary>
        /// 取得内容的Sha1散列值
        /// </summary>
        byte[] ContentHash { get; }

        /// <summary>
        /// 取得内容的Sha1散列值的Base64编码
        /// </summary>
        string ContentHashBase64 { get; }

        /// <summary>
        /// 获取上一次错误码
        /// </summary>
        [DispId(10)]
        Error LastError { get; }

        /// <summary>
        /// 获取上一次错误码详细信息
        /// </summary>
        [DispId(11)]
        string LastErrorDetail { get; }

        /// <summary>
        /// 错误码描述
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        [DispId(12)] string ErrorMessage(Error error);

        /// <summary>
        /// Http服务初始化
        /// </summary>
        void HttpInit();

        /// <summary>
        /// 添加http post参数
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        void AddPostString(string name, string value);

        /// <summary>
        /// http post
        /// </summary>
        /// <param name="url">url</param>
        /// <param name="filenameInPostForm">字段名称</param>
        /// <returns></returns>
        Error Post(string url, string filenameInPostForm = "file");

        /// <summary>
        /// 加载Ukey信息
        /// </summary>
        Error LoadUkey();

        #region 以下属性或方法一般用于编辑模式

        /// <summary>
        /// 自定义签章提供者
        /// </summary>
        [ComVisible(false)]
        ISignatureProvider SignatureProvider { get; set; }

        /// <summary>
        /// 与指定的印章是否相交
        /// </summary>
        /// <param name="stamp"></param>
        /// <returns></returns>
        [ComVisible(false)]
        bool HasStampIntersectWith(IStamp stamp);

        /// <summary>
        /// 获取指定点下的印章次序
        /// </summary>
        /// <param name="currentPageNumber">页码</param>
        /// <param name="x">x坐标</param>
        /// <param name="y">y坐标</param>
        /// <returns></returns>
        [ComVisible(false)]
        int QuerySignatureUnderPoint(int currentPageNumber, double x, double y);

        /// <summary>
        /// 导出章到新的Pdf文件中
        /// </summary>
        /// <param name="newContent"></param>
        /// <returns></returns>
        [ComVisible(false)]
        IPdfSigner ExportStamped(Stream newContent);

        /// <summary>
        /// 设置最后一次操作的结果
        /// </summary>
        /// <param name="error"></param>
        /// <param name="detail"></param>
        [ComVisible(false)]
        Error SetLastError(Error error = Error.Ok, string detail = "");

        #endregion

        /// <summary>
        /// 签章模式
        /// 普通签章模式或平章模式
        /// </summary>
        [ComVisible(false)]
        PdfSignMode SignMode { get; set; }

        /// <summary>
        /// 时间戳服务
        /// </summary>
        Providers.IDateTimeProvider DateTimeProvider { get; set; }

        /// <summary>
        /// 配置对象
        /// </summary>
        Configuration.IConfiguration Configuration { get; set; }

        #region 平章与对章相关接口

        /// <summary>
        /// 导入平章
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        [ComVisible(false)]
        Error ImportCounterSignature(byte[] content);

        /// <summary>
        /// 导出原始文件
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        Error ExportOriginalFile(string filename);

        /// <summary>
        /// 验证时间戳
        /// </summary>
        /// <param name="signature"></param>
        /// <returns></returns>
        Error VerifyTimestamp(ISignature signature);

        #endregion

        /// <summary>
        /// 透明签章模式
        /// </summary>
        SignatureTransparentMode TransparentMode { get; set; }

        /// <summary>
        /// 展示透明签章
        /// </summary>
        bool ShowTransparentSignature { get; set; }

        /// <summary>
        /// 此签章是否在编辑模式下被抛出
        /// </summary>
        [ComVisible(false)]
        bool IsDrawed(int signatureNumber);

        /// <summary>
        /// 设置编辑模式下是否隐藏章
        /// </summary>
        /// <param name="signatureNumber"></param>
        /// <param name="drawed"></param>
        [ComVisible(false)]
        void SetDrawed(int signatureNumber, bool drawed);

        /// <summary>
        /// 是否有未导出的单独签章
        /// </summary>
        /// <returns></returns>
        [ComVisible(false)]
        bool HasUnexportedSignature();

        /// <summary>
        /// 签名并导出
        /// </summary>
        /// <param name="newContent"></param>
        /// <returns></returns>
        [ComVisible(false)]
        Error SignExport(Stream newContent);

        /// <summary>
        /// 签名并导出到本文件
        /// </summary>
        /// <returns></returns>
        [ComVisible(false)]
        Error SignExport();

        /// <summary>
        /// Doc
        /// </summary>
        [ComVisible(false)]
        PDFDoc Doc { get; }
    }
}
