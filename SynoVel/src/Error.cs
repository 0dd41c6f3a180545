using System.Runtime.InteropServices;

namespace SynoVel
{
    /// <summary>
    /// 错误枚举
    /// </summary>
    [ComVisible(true)]
    public enum Error
    {
        /// <summary>
        /// 没有错误
        /// </summary>
        Ok,

        /// <summary>
        /// 文件名不合法
        /// </summary>
        FileNameNotValid,

        /// <summary>
        /// 文件名过长
        /// </summary>
        FileNameTooLong,

        /// <summary>
        /// 目录未找到
        /// </summary>
        DirectoryNotFound,

        /// <summary>
        /// 文件未找到
        /// </summary>
        FileNotFound,

        /// <summary>
        /// 读取文件失败
        /// </summary>
        OpenFileFailed,

        /// <summary>
        /// 未授权的访问
        /// </summary>
        UnauthorizedAccess,

        /// <summary>
        /// 路径名不合法
        /// </summary>
        PathNotValid,

        /// <summary>
        /// 安全异常
        /// </summary>
        SecurityError,

        /// <summary>
        /// 未知错误
        /// </summary>
        Unknown,

        /// <summary>
        /// 读取Ukey信息错误
        /// </summary>
        ReadUkeyError,

        /// <summary>
        /// 汉卡api未打开
        /// </summary>
        HncaNotOpen,

        /// <summary>
        /// 没有指定Ukey密码
        /// </summary>
        NoUkeyPassword,

        /// <summary>
        /// 不是原装Ukey设备
        /// </summary>
        NotOriginalUkey,

        /// <summary>
        /// 连接Ftp失败
        /// </summary>
        ConnectFtpFailed,

        /// <summary>
        /// 上传Ftp失败
        /// </summary>
        UploadFtpFailed,

        /// <summary>
        /// 协议不被支持
        /// </summary>
        FtpNotSupport,

        /// <summary>
        /// 从Ftp下载文件失败
        /// </summary>
        DownloadFtpFailed,

        /// <summary>
        /// 文件大小不合法
        /// </summary>
        FileTooLarge,

        /// <summary>
        /// 从Http下载文件失败
        /// </summary>
        DownloadHttpFailed,

        /// <summary>
        /// 上传http失败
        /// </summary>
        UpdateHttpFailed,

        /// <summary>
        /// 连接http失败
        /// </summary>
        ConnectHttpFailed,

        /// <summary>
        /// 文件未打开
        /// </summary>
        FileNotOpened,

        /// <summary>
        /// 使用的印章编号不合法
        /// </summary>
        SignatureNumberError,

        /// <summary>
        /// 页码范围不合法
        /// </summary>
        PageNumberNotValid,

        /// <summary>
        /// 操作已被取消
        /// </summary>
        OperationCanceled,

        /// <summary>
        /// Ukey密码不正确
        /// </summary>
        UkeyPasswordFailed,

        /// <summary>
        /// 不可删除
        /// </summary>
        CanNotDelete,

        /// <summary>
        /// 删除文件失败
        /// </summary>
        DeleteFileFailed,

        /// <summary>
        /// 获取图片字节失败
        /// </summary>
        GetBitmapError,

        /// <summary>
        /// 文件格式错误
        /// </summary>
        FileFormatError,

        /// <summary>
        /// 打开加密文件失败
        /// </summary>
        OpenCryptFileFailed,

        /// <summary>
        /// Pdf控件操作失败
        /// </summary>
        PdfControlError,

        /// <summary>
        /// 不自洽的Ukey类型（需要输入Ukey密码却使用了不需要Ukey密文的身份验证方式）
        /// </summary>
        NotConsistentUkeyType,

        /// <summary>
        /// 未知手写模式
        /// </summary>
        UnknownHandWriteMode,

        /// <summary>
        /// 手写操作失败
        /// </summary>
        HandWriteFailed,

        /// <summary>
        /// 未找到手写控件
        /// </summary>
        NoHwControlDll,

        /// <summary>
        /// 读取Sn配置文件失败
        /// </summary>
        ReadSnConfigFailed,

        /// <summary>
        /// 未找到授权文件
        /// </summary>
        LicenceNotFound,

        /// <summary>
        /// 授权文件不合法
        /// </summary>
        CertificateLicenceNotValid,

        /// <summary>
        /// 序列号不匹配
        /// </summary>
        CertificateSerialNumberNotMatched,

        /// <summary>
        /// 未安装证书
        /// </summary>
        CertificateNotInstalled,

        /// <summary>
        /// 导入平章失败
        /// </summary>
        ImportCounterSignatureFailed,

        /// <summary>
        /// 文件有修改
        /// </summary>
        FileModified,

        /// <summary>
        /// 签章自校验失败
        /// </summary>
        SignatureModified,

        /// <summary>
        /// 配置类型未注册
        /// </summary>
        ConfigNotValid,

        /// <summary>
        /// GxTsa错误
        /// </summary>
        GxTsaError,

        /// <summary>
        /// 未知的时间戳服务名称
        /// </summary>
        UnknownDateTimeProviderName,

        /// <summary>
        /// 序列号不合法
        /// </summary>
        LicenceNotValid,

        /// <summary>
        /// 未购买授权
        /// </summary>
        NoProductLicence,

        /// <summary>
        /// Pdf签章不支持导出或合并证书
        /// </summary>
        NoExportSignature,

        /// <summary>
        /// 存在类似签章
        /// </summary>
        HasSimilarSignature
    }
}
