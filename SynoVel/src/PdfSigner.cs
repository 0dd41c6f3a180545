/*
 * Exposes a COM-visible signer that opens a PDF from a local path, an HTTP(S) URL or an FTP URL,
 * keeps its content stream, document and signature stack, signs it with a certificate unlocked by
 * a key password prompt, and saves, uploads or posts the result. Open, which calls Close first,
 * loads the file, hashes the content and verifies the signatures already in the stack. Sign and
 * its wrappers SingleSign, MultiSign and CrossSign then add signatures, and Save, Post or the
 * upload helpers write the document together with its stack. Operations report an Error value, and
 * SetLastError also stores it with a detail text, so callers read LastError and LastErrorDetail
 * afterwards. Values from a configuration store loaded in the constructor choose the bitmap and
 * certificate sources and the transparency settings.
 */
using pdftron.PDF;
using pdftron.SDF;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using SynoVel.Configuration;
using SynoVel.Helper;
using SynoVel.Providers;

namespace SynoVel
{
    /// <summary>
    /// Registered for COM under this ProgId and Guid, so COM clients create the class by those
    /// identifiers; changing either one breaks clients that use the old values.
    /// </summary>
    [ProgId("SynoVel.PdfSigner")]
    [Guid("6790BC05-B3BF-4444-8A07-7A5AB0EF84BF")]
    [ComVisible(true)]
    public class PdfSigner : IPdfSigner
    {
        /// <summary>
        /// Upper bound for downloads: 512*1024*1024 = 536,870,912 bytes. It is compared only
        /// against the length the server declares, before any bytes are read.
        /// </summary>
        public const int MaxFileLength = 512*1024*1024;

        /// <summary>
        /// The constructor reads the bitmap and certificate source keys, and TransparentMode and
        /// ShowTransparentSignature read and write the last two keys.
        /// </summary>
        public const string BitmapSourceConfigKey = "PdfSigner.BitmapSource";
        public const string CertificiateSourceConfigKey = "PdfSigner.CertificateSource";
        public const string DateTimeSourceConfigKey = "PdfSigner.DateTimeSource";
        public const string TransparentModeConfigKey = "PdfSigner.TransparentMode";
        public const string ShowTransparentConfigKey = "PdfSigner.ShowTransparent";

        public const string HttpsPrefix = "https://";
        public const string HttpPrefix = "http://";
        public const string FtpPrefix = "ftp://";

        public static readonly string TemprotaryFileName = Path.Combine(Path.GetTempPath(), "GXPDF.tmp.pdf");

        #region private fields
        /// <summary>
        /// Detail text for the last error; SetLastError writes it together with _lastError.
        /// </summary>
        string _lastErrorDetail = string.Empty;

        const string DefaultEmtpy = "";
        /// <summary>
        /// Form fields for Post, cleared by HttpInit and filled by AddPostString.
        /// </summary>
        readonly Dictionary<string, string> _postParams = new Dictionary<string, string>();
         /// <summary>
         /// Content stream of the opened document; together with _stack it marks the signer as
         /// open. Hashing, the SM3 digest, Content and ExportOriginalFile all read this stream.
         /// </summary>
         Stream _content;
        /// <summary>
        /// Temporary file behind _content when the content was built from a downloaded or exported
        /// stream; Close deletes it after disposing _content.
        /// </summary>
        string _tempFileName;
        /// <summary>
        /// Latest content hash. Open sets it, Sign replaces it (with an SM3 digest on the SM2 path)
        /// and SignExport sets it from the new content.
        /// </summary>
        byte[] _hashedBytes;
        pdftron.PDF.PDFDoc _doc;
        PdfSignatureStack _stack;
        Error _lastError;
        ISignatureProvider _signatureProvider;
        IDateTimeProvider _dateTimeProvider;
        /// <summary>
        /// Path exposed through TemporaryFileName: the caller's own path for a local file, or a new
        /// temporary copy of the content for a download.
        /// </summary>
        string _temporaryFileForOthers;

        readonly ProvidersFactory _providersFactory = new ProvidersFactory();
        readonly IDateTimeProvider _dateTimeProviderForExport = new Tsa.GxTsaDateTimeProvider();

        PdfSignMode _signMode ;


        #endregion
        /// <summary>
        /// Configuration is assigned before DateTimeProvider because that setter copies
        /// Configuration into the provider. A load error from the store is kept as the last error
        /// but does not stop construction, and Defaults.Ensure runs after the load.
        /// </summary>
        public PdfSigner()
        {
            Configuration = new RegistryConfiguration();
            Configuration.Load(null);
            SetLastError(Configuration.LastError, Configuration.LastErrorDetail);
            Defaults.Ensure(Configuration);
            SignMode = PdfSignMode.NormalPdfSignMode;

            // The signature provider is built from a bitmap provider and a certificate provider,
            // each chosen by the source name stored under its configuration key.
            _signatureProvider = _providersFactory.CreateSignatureProvider(_providersFactory.CreateBitmapProvider(Configuration.Query(BitmapSourceConfigKey)), _providersFactory.CreateCertificateProvider(Configuration.Query(CertificiateSourceConfigKey)));
            DateTimeProvider = _providersFactory.CreateDateTimeProvider("Local");
        }

        #region public methods
        /// <summary>
        /// The finalizer releases the content stream, its temporary file and the document through
        /// Close.
        /// </summary>
        ~PdfSigner()
        {
            Close();
        }

        public Error Open(string url, string username, string password)
        {

            // Anything opened earlier is closed first. If that fails, for example because a
            // temporary file could not be deleted, Close's error is returned and nothing new is
            // opened.
            Error result = Close();
            if (result != Error.Ok)
            {
                return result;
            }

            // On success each branch sets _stack, _content and _doc, which the steps below depend
            // on.
            if (url.StartsWith(HttpPrefix) || url.StartsWith(HttpsPrefix))
                result = DownloadFileByHttp(url, username, password);
            else if (url.StartsWith(FtpPrefix))
                result = DownloadFileByFtp(url, username, password);
            else
                result = OpenLocalFile(url);
            // Only after a successful load: the hash becomes ContentHash, and every signature
            // already in the stack is verified against the content stream.
            if (result == Error.Ok)
            {
                _hashedBytes = PdfSignature.ComputeHash(_content);
                _stack.VerifyAllByStream(_content);
            }
            return result;
        }

        public bool IsOpened()
        {
            // Close clears both fields together, so a document counts as open only when both are
            // set.
            return _stack != null && _content != null;
        }

        #region private functions
        Error OpenLocalFile(string url)
        {
            try
            {
                // The PDF is opened from the path, then FromPdfDoc returns the signature stack
                // and, through its out parameter, the content stream. Each exception type is
                // mapped to its own error code.
                _doc = new PDFDoc(url);
                // A stream from an earlier load is disposed before FromPdfDoc replaces _content.
                if (_content != null)
                {
                    _content.Dispose();
                }
                _stack = PdfSignatureStack.FromPdfDoc(_doc, out _content);
                // For local files no copy is made; other code gets the caller's path through
                // TemporaryFileName.
                _temporaryFileForOthers = url;
            }
            catch (ArgumentException e)
            {
                _lastErrorDetail = e.Message;
                return _lastError = Error.FileNameNotValid;
            }
            catch (PathTooLongException pe)
            {
                _lastErrorDetail = pe.Message;
                return _lastError = Error.FileNameTooLong;
            }
            catch (DirectoryNotFoundException de)
            {
                _lastErrorDetail = de.Message;
                return _lastError = Error.DirectoryNotFound;
            }
            catch (FileNotFoundException fe)
            {
                _lastErrorDetail = fe.Message;
                return _lastError = Error.FileNotFound;
            }
            catch (IOException ie)
            {
                // Reached only for IOExceptions other than the path-too-long, directory-not-found
                // and file-not-found types. C# requires those derived types to be caught above
                // this one, which also keeps their specific codes.
                _lastErrorDetail = ie.Message;
                return _lastError = Error.OpenFileFailed;
            }
            catch (UnauthorizedAccessException ue)
            {
                _lastErrorDetail = ue.Message;
                return _lastError = Error.UnauthorizedAccess;
            }
            catch (NotSupportedException ne)
            {
                _lastErrorDetail = ne.Message;
                return _lastError = Error.PathNotValid;
            }
            catch (System.Security.SecurityException se)
            {
                _lastErrorDetail = se.Message;
                return _lastError = Error.SecurityError;
            }
            catch (Exception ex)
            {
                _lastErrorDetail = ex.Message;
                return _lastError = Error.Unknown;
            }
            return _lastError = Error.Ok;
        }

        Error DownloadFileByFtp(string url, string username, string password)
        {
            try
            {
                // Downloads in binary mode and passes the whole response to ReadFromStream.
                // Credentials are attached only when username and password are both non-empty.
                var req = (FtpWebRequest)WebRequest.Create(url);
                req.Method = WebRequestMethods.Ftp.DownloadFile;
                req.UseBinary = true;
                if (!String.IsNullOrEmpty(username) && !String.IsNullOrEmpty(password))
                {
                    req.Credentials = new NetworkCredential(username, password);
                }

                using (var response = (FtpWebResponse)req.GetResponse())
                {
                    using (var stream = response.GetResponseStream())
                    {
                        if (stream == null)
                        {
                            return SetLastError(Error.DownloadFtpFailed, "无法下载");
                        }
                        // Any declared length up to MaxFileLength passes, and so does a negative
                        // one. ReadFromStream then reads to the end of the stream with no limit of
                        // its own.
                        var length = response.ContentLength;
                        if (length > MaxFileLength)
                        {
                            return SetLastError(Error.FileTooLarge, string.Format("文件大小超过{0}字节", MaxFileLength));
                        }
                        ReadFromStream(stream);
                    }
                }

                return SetLastError(Error.Ok, DefaultEmtpy);
            }
            catch (NotSupportedException nse)
            {
                // WebRequest.Create throws NotSupportedException when the URL scheme has no
                // registered handler.
                return SetLastError(Error.FtpNotSupport, nse.Message);
            }
            catch (WebException we)
            {
                return SetLastError(Error.ConnectFtpFailed, we.Message);
            }
            catch (Exception e)
            {
                return SetLastError(Error.DownloadFtpFailed, e.Message);
            }
        }

        Error DownloadFileByHttp(string url, string username, string password)
        {
            try
            {
                // Up to 10 redirects are followed. Credentials use the same non-empty rule as the
                // FTP download.
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = WebRequestMethods.Http.Get;
                req.AllowAutoRedirect = true;
                req.MaximumAutomaticRedirections = 10;
                if (!String.IsNullOrEmpty(username) && !String.IsNullOrEmpty(password))
                {
                    req.Credentials = new NetworkCredential(username, password);
                }

                using (var response = (HttpWebResponse)req.GetResponse())
                {
                    using (var stream = response.GetResponseStream())
                    {

                        if (stream == null)
                        {
                            return SetLastError(Error.DownloadHttpFailed, "下载失败");
                        }
                        // Same declared-length check as the FTP download: negative lengths pass,
                        // and the read itself has no cap.
                        var length = response.ContentLength;
                        if (length > MaxFileLength)
                        {
                            return SetLastError(Error.FileTooLarge, string.Format("文件大小超过{0}字节", MaxFileLength));
                        }
                        ReadFromStream(stream);
                    }
                }

                return SetLastError(Error.Ok, DefaultEmtpy);
            }
            catch (WebException wex)
            {
                // HttpWebRequest.GetResponse throws WebException for error status codes as well as
                // for connection failures, so a 404 or 500 is reported as ConnectHttpFailed.
                return SetLastError(Error.ConnectHttpFailed, wex.Message);
            }
            catch (Exception e)
            {
                return SetLastError(Error.DownloadHttpFailed, e.Message);
            }
        }

        

        void ReadFromStream(Stream stream)
        {
            // The network stream is buffered completely, in 2048-byte chunks, into a temporary
            // stream, because FromStream builds the document, the content stream and the temporary
            // file name from a complete copy. _content is the stream that FromStream returns, so
            // disposing the buffer at the end leaves _content in place.
            using (var memory = Utility.TempStream())
            {
                var buffer = new byte[2048];
                int readBytesCount;
                while ((readBytesCount = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    memory.Write(buffer, 0, readBytesCount);
                }
                pdftron.PDF.PDFDoc doc = null;
                _stack = PdfSignatureStack.FromStream(memory, out _content, ref _tempFileName, ref doc);
                _doc = doc;
                // GetTempFileName creates an empty, uniquely named file, and DumpContentToFile
                // fills it, so TemporaryFileName gives a path for downloaded documents too.
                _temporaryFileForOthers = Path.GetTempFileName();
                FileUtility.DumpContentToFile(_content, _temporaryFileForOthers);
            }
        }

        public Error Save(string url, string username, string password)
        {
            // Every target gets the document together with its signature stack. Nothing is written
            // unless a document is open.
            if (!IsOpened())
            {
                return SetLastError(Error.FileNotOpened, "未打开文件");
            }
           
            if (url.StartsWith(HttpPrefix) || url.StartsWith(HttpsPrefix))
            {
                
                return UploadFileByHttp(url, username, password);
            }
            if (url.StartsWith(FtpPrefix))
            {
                return UploadFileByFtp(url, username, password);
            }
            
            // Any URL without one of the three prefixes is treated as a file path, relative paths
            // included.
            return SaveToFile(url);
        }

        public Error Close()
        {
            var error = Error.Ok;
            var detail = string.Empty;
            if (_content != null)
            {
                // The stream is disposed before its temporary file is deleted, so the stream no
                // longer holds the file open when the delete runs.
                _content.Dispose();
                try
                {
                    if (!string.IsNullOrEmpty(_tempFileName))
                    {
                        File.Delete(_tempFileName);
                        _tempFileName = null;
                    }
                }
                catch (IOException ex)
                {
                    // A failed delete is reported as DeleteFileFailed, but _content and _stack are
                    // still cleared, so a later Open goes ahead. _tempFileName keeps its value in
                    // that case.
                    error = Error.DeleteFileFailed;
                    detail = ex.Message;
                }
                _content = null;
                _stack = null;
            }

            // The document is released on its own, so it is freed even when no content stream is
            // held.
            if (_doc != null)
            {
                _doc.Dispose();
                _doc = null;
            }
            // A successful Close also resets LastError to Ok, so read any earlier error before
            // closing.
            return SetLastError(error, detail);
        }

        
        Error SaveToFile(string url)
        {
            if (!IsOpened())
            {
                return SetLastError(Error.FileNotOpened, "未打开文件");
            }
            
            try
            {
                // WriteToFile writes the document with the signature stack to the path. Any
                // exception becomes Error.Unknown, with the exception's message as detail.
                _stack.WriteToFile(_doc, url);
            }
            catch (Exception e)
            {
                _lastErrorDetail = e.Message;
                return Error.Unknown;
            }

            return SetLastError(Error.Ok, DefaultEmtpy);
        }

        // An upload sends what SaveToFile writes: the document with its signature stack.
        void DumpSavedFile(Stream target)
        {
            var tempFile = Path.GetTempFileName();
            _stack.WriteToFile(_doc, tempFile);
            using (var saved = File.OpenRead(tempFile))
            {
                Utility.DumpStream(saved, target, 0);
            }
            File.Delete(tempFile);
        }

        Error UploadFileByFtp(string url, string username, string password)
        {
            if (!IsOpened())
            {
                return SetLastError(Error.FileNotOpened, "未打开文件");
            }

            try
            {
                // Credentials are attached whenever username and password are both non-null, empty
                // strings included, unlike the download rule.
                var req = (FtpWebRequest)WebRequest.Create(new Uri(url));
                req.Method = WebRequestMethods.Ftp.UploadFile;
                req.UseBinary = true;
                if (username != null && password != null)
                {
                    req.Credentials = new NetworkCredential(username, password);
                }
                using (var stream = req.GetRequestStream())
                {
                    DumpSavedFile(stream);
                }
                // The request stream is filled and closed first. GetResponse then completes the
                // transfer and fetches the server's reply, and any failure status surfaces as a
                // WebException.
                req.GetResponse().Close();

                return SetLastError(Error.Ok, DefaultEmtpy);
            }
            catch (WebException we)
            {
                return SetLastError(Error.ConnectFtpFailed, we.Message);
            }
            catch (Exception e)
            {

                return SetLastError(Error.UploadFtpFailed, e.Message);

            }

        }

        Error UploadFileByHttp(string url, string username, string password)
        {
            if (!IsOpened())
            {
                return SetLastError(Error.FileNotOpened, "未打开文件");
            }

            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);

                // The body is the PDF as a file save writes it, with no form encoding. For a multipart upload use Post.
                req.Method = "POST";
                req.ContentType = "application/pdf";
                // Same non-null credential rule as the FTP upload.
                if (username != null && password != null)
                {
                    req.Credentials = new NetworkCredential(username, password);
                }
                using (var stream = req.GetRequestStream())
                {
                    DumpSavedFile(stream);
                }
                // GetResponse throws WebException for an error status, so a rejected upload is
                // reported as ConnectHttpFailed.
                req.GetResponse().Close();

                return SetLastError(Error.Ok, DefaultEmtpy);
            }
            catch (WebException wex)
            {
                return SetLastError(Error.ConnectHttpFailed, wex.Message);
            }
            catch (Exception e)
            {
                return SetLastError(Error.UpdateHttpFailed, e.Message);
            }
        }

        #region for signsture
        /// <summary>
        /// 签章
        /// </summary>
        /// <param name="stamp">null为推盖章</param>
        /// <returns>签章结果</returns>
        public Error Sign(IStamp stamp)
        {
            // A null stamp selects the unstamped path, which loads the key through LoadUkey before
            // anything else. A stamped call loads the provider further down, and only if it is not
            // already loaded.
            if (!IsOpened())
            {
                return SetLastError(Error.FileNotOpened, "未打开文件");
            }
            if(stamp == null)   //推盖章
            {
                Error err = LoadUkey();
                if( err != Error.Ok)
                    return SetLastError(err, "ukey错误");
            }
            try
            {
                // The key's licence must list the pdf product before any certificate lookup,
                // password prompt or hashing takes place.
                if (!_signatureProvider.Licence.SupportProduct("pdf"))
                {
                    return SetLastError(Error.NoProductLicence, string.Format("UKEY未注册PDF产品[{0}]使用许可", "pdf"));
                }
                var loaded = Error.Ok;
                
                _signatureProvider = SignatureProvider;
                if (!_signatureProvider.IsLoaded)
                {
                    // On the unstamped path LoadUkey has already run, so loaded stays Ok here.
                    if(stamp != null)
                        loaded = _signatureProvider.LoadAll();
                    
                    if (loaded != Error.Ok)
                    {
                        return SetLastError(loaded, _signatureProvider.LastErrorDetail);
                    }
                }
                var userInformation = (UserInformation)_signatureProvider.UserInformation;
                var userInfo = userInformation.UserInfo;
                // Only a Stamp from CreateStamp carries a PdfStamp. Another IStamp implementation
                // fails the cast and ends in the general catch as Error.Unknown.
                var pdfStamp = (stamp == null ? null : ((Stamp)stamp).PdfStamp);


                if (pdfStamp != null)
                {
                    // The stamp image and the transparency mode are set from the provider and the
                    // configuration at signing time, replacing whatever the stamp held.
                    pdfStamp.StampImage = _signatureProvider.StampImage;
                    pdfStamp.TransparentMode = TransparentMode;
                }
                // FindCertificate resolves the provider's certificate to an X509Certificate2.
                // TriggerPassword must succeed with it before any hash is computed or any
                // signature is made.
                var cert = Gx.Utility.CertificateUtility.FindCertificate(_signatureProvider.Certificate);
                if (cert == null)
                {
                    return SetLastError(Error.HncaNotOpen, "未能加载证书");
                }
                if (!Gallera.Licence.Ukey.TriggerPassword(cert))
                {
                    return SetLastError(Error.NoUkeyPassword, "用户未正确输入UKEY密码");
                }
                // The signing time comes from a LocalDateTimeProvider created for this call and
                // given the signature provider's licence, not from the DateTimeProvider property.
                var dateTimeProviderLocal = new LocalDateTimeProvider();
                dateTimeProviderLocal.Licence = SignatureProvider.Licence;
                var err = dateTimeProviderLocal.Load(this);
                if (err != Error.Ok)
                {
                    return SetLastError(dateTimeProviderLocal.LastError, dateTimeProviderLocal.LastErrorDetail);
                }

                // The hash is SM3 over a 32-byte prefix, computed by ComputeSM3_Z from the
                // certificate's raw bytes, followed by the content read in 1024-byte blocks. The
                // 32-byte result replaces _hashedBytes.
                if (cert.SignatureAlgorithm.Value == "1.2.156.10197.1.501")//SM2
                {
                    var digest_prefixs = new byte[32];
                    Gallera.Licence.CardApi.ComputeSM3_Z(cert.RawData, cert.RawData.Length, digest_prefixs);

                    var buffer = new byte[1024];
                    var buffer_out = new byte[32];
                    int n = 0;

                    Gallera.Licence.CardApi.SM3_Start();
                    Gallera.Licence.CardApi.SM3_Update(digest_prefixs, 32);
                    // Reading starts at the stream's current position. The Seek afterwards returns
                    // the stream to the start so that later reads and exports see the whole
                    // content.
                    while ((n = _content.Read(buffer, 0, 1024)) > 0)
                        Gallera.Licence.CardApi.SM3_Update(buffer, n);
                    Gallera.Licence.CardApi.SM3_Finish(buffer_out);
                    _content.Seek(0, SeekOrigin.Begin);
                    _hashedBytes = buffer_out;
                }
                else
                {
                    // Other algorithms use PdfSignature.ComputeHash over the same content stream.
                    _hashedBytes = PdfSignature.ComputeHash(_content);
                }
                
                if (stamp != null)  //印章
                {
                    if (SignMode == PdfSignMode.NormalPdfSignMode)
                    {
                        // Normal mode checks the hash and pushes the stamped signature in one
                        // call. A null result is reported as SignatureModified.
                        if (_stack.VerifyHashPush(cert, _hashedBytes, pdfStamp, userInfo, dateTimeProviderLocal.Value) == null)
                        {
                            return SetLastError(Error.SignatureModified, "签章失败，请保证KEY为可用状态！");
                        }
                    }
                    else                                // 副签
                    {
                        PdfSignature lastSig;
                        lastSig = _stack.FindLastExportSignature();
                        // The countersignature covers the original document hash of the last
                        // export signature when that signature exists, is valid and carries such a
                        // hash; otherwise it covers the current content hash.
                        // ImportCounterSignature makes the same choice when it checks an imported
                        // countersignature.
                        byte[] hash = (lastSig != null && lastSig.IsValid) && lastSig.OriginalDocHash != null ? lastSig.OriginalDocHash : _hashedBytes;
                        CounterSignHelper.CounterSign(cert, hash, pdfStamp, userInfo, dateTimeProviderLocal.Value, lastSig);
                    }
                }
                else         // 纯签名
                {
                    // Without a stamp, VerifyHashPushParent adds the signature with no stamp
                    // appearance. A false result is reported as SignatureModified.
                    if (!_stack.VerifyHashPushParent(cert, _hashedBytes, userInfo, dateTimeProviderLocal.Value))
                    {
                        return SetLastError(Error.SignatureModified, "签章失败，请保证KEY为可用状态！");
                    }
                }               
            }
            catch (CryptographicException ce)
            {
                // A CryptographicException from the key or certificate calls is reported as a key
                // of a different type from the one used first.
                return SetLastError(Error.NotConsistentUkeyType, "与初次使用的UKEY非同一类型，请重启程序");
            }
            catch (CancelException ex)
            {
                return SetLastError(Error.OperationCanceled, "操作被取消");
            }
            catch (Exception ex)
            {
                // The detail holds ex.ToString(), which includes the stack trace as well as the
                // message.
                return SetLastError(Error.Unknown, ex.ToString());
            }

            return SetLastError(Error.Ok, DefaultEmtpy);
        }

        /// <summary>
        /// 指定页数
        /// </summary>
        /// <param name="pageNumber">页数</param>
        /// <param name="left">左边的位置百分比</param>
        public Error SingleSign(int pageNumber, double left, double bottom, double width, double height)
        {
            // Each of the three wrappers only fills a fresh stamp from CreateStamp and forwards it
            // to Sign, so all of Sign's checks and its SignMode choice apply unchanged.
            var stamp = CreateStamp();
            stamp.Type = StampType.Single;
            stamp.PageNumber = pageNumber;
            stamp.Left = left;
            stamp.Bottom = bottom;
            stamp.Width = width;
            stamp.Height = height;
            return Sign(stamp);
        }

        /// <summary>
        /// 多页数
        /// </summary>
        /// <param name="pageNumberList">多页数 eg:[1,2,3,4]</param>
        public Error MultiSign(int[] pageNumberList, double left, double bottom, double width, double height)
        {
            var stamp = CreateStamp();
            stamp.Type = StampType.Multi;
            stamp.PageList = pageNumberList;
            stamp.Left = left;
            stamp.Bottom = bottom;
            stamp.Width = width;
            stamp.Height = height;
            return Sign(stamp);
        }


        /// <summary>
        /// 骑缝签
        /// </summary>
        /// <param name="pageNumberList">多页数：eg[1,2,3,4]</param>
        /// <param name="width">宽度</param>
        /// <param name="mode">骑缝章位置 垂直或水平</param>
        /// <param name="xPercent">x轴的百分比，以左下角为原点</param>
        /// <param name="yPercent">y轴的百分比，以左下角为原点</param>
        /// <param name="firstPercent">骑缝章显示的百分比</param>
        public Error CrossSign(int[] pageNumberList, double width, double height, CrossSignMode mode, double xPercent, double yPercent, double firstPercent)
        {
            // Unlike the other two wrappers, no Left or Bottom is set; the placement is taken from
            // the CrossConfigure mode and percentages.
            var stamp = CreateStamp();
            stamp.Type = StampType.Cross;
            stamp.PageList = pageNumberList;
            stamp.Width = width;
            stamp.Height = height;
            stamp.CrossConfigure.Mode = mode;
            stamp.CrossConfigure.XPercent = xPercent;
            stamp.CrossConfigure.YPercent = yPercent;
            stamp.CrossConfigure.FirstPercent = firstPercent;

            return Sign(stamp);
        }
        #endregion

        public Error Delete(int signatureNumber)
        {
           
            // Deletion needs an open document, an existing and deletable signature, the same
            // certificate as the loaded key, and a confirmed key password. Each failed check
            // returns its own error and leaves the stack unchanged.
            if (!IsOpened())
            {
                return SetLastError(Error.FileNotOpened, "未打开文件");
            }
            ISignature signature = GetSignature(signatureNumber);
            if (signature == null)
            {
                return SetLastError(Error.SignatureNumberError, "不存在该号码的签章");
            }
            if (!signature.CanDelete)
            {
                return SetLastError(Error.CanNotDelete, "签章为导出签章或被导出签章，无法删除");
            }
            // Loads the key's certificate and user information so that the certificate comparison
            // below has a value to compare.
            var verify = _signatureProvider.LoadCertificateAndUserInformation();
            if (verify != Error.Ok)
            {
                return SetLastError(_signatureProvider.LastError, _signatureProvider.LastErrorDetail);
            }
            // The certificate embedded in the signature is compared with the key's certificate, so
            // only the key that made a signature can remove it.
            if (
                !Gx.Utility.CertificateUtility.IsSameCertificate(
                    new X509Certificate2(signature.CertificateRawBytes), _signatureProvider.Certificate))
            {
                _lastErrorDetail = "非原签章UKEY";
                return _lastError = Error.NotOriginalUkey;
            }

            var x509Cert = Gx.Utility.CertificateUtility.FindCertificate(_signatureProvider.Certificate);
            if (x509Cert == null)
            {
                return SetLastError(Error.CertificateNotInstalled,"证书未安装或未打开HNCA");
            }
            try
            {
                if (!Gallera.Licence.Ukey.TriggerPassword(x509Cert))
                {
                    return SetLastError(Error.UkeyPasswordFailed, "UKEY密码验证未通过");
                }
            }
            catch (CryptographicException ex)
            {
                // 选择一个新的ukey与初次使用的不一样
                return SetLastError(Error.NotConsistentUkeyType, "与初次使用的UKEY非同一类型，请重启程序");
            }


            // The COM wrapper is cast back to Signature to reach the stack's own PdfSignature for
            // removal.
            _stack.DeleteSignature(((Signature)signature).PdfSignature);
            _lastErrorDetail = string.Empty;
            return _lastError = Error.Ok;
        }

        public ISignature[] GetSignatures()
        {

            // Returns a new array of COM wrappers; with nothing open the array is empty, not null.
            var result = new List<ISignature>();
            if (_stack == null || _stack.Signatures == null)
            {
                return result.ToArray();
            }
            foreach (var signature in _stack.Signatures)
            {
                result.Add(signature.ToComObject());
            }
            return result.ToArray();
        }

        public ISignature GetSignature(int signatureNumber)
        {
            // Searches the signatures in order by Number and returns null when nothing is open or
            // no signature has that number.
            if (_stack == null || _stack.Signatures == null)
            {
                return null;
            }
            foreach (var signature in _stack.Signatures)
            {
                if (signature.Number == signatureNumber)
                {
                    //签章顺序从1开始
                    return signature.ToComObject();
                }
            }
            return null;
        }

        public int SignatureCount
        {
            get
            {
                // 0 while nothing is open; otherwise the stack's own count.
                if (_stack == null || _stack.Signatures == null)
                {
                    return 0;
                }
                return _stack.Count;
            }
        }

        public IStamp CreateStamp()
        {
            // Stamps passed to Sign should come from here, because Sign casts the stamp to Stamp
            // and reads its PdfStamp.
            return new Stamp() { PdfStamp = new PdfStamp() };
        }

        public string ContentHashBase64
        {
            // Before a successful Open _hashedBytes is null, and Convert.ToBase64String throws
            // ArgumentNullException.
            get { return Convert.ToBase64String(_hashedBytes); }
        }

        public Error LastError
        {
            get { return _lastError; }
        }

        public string LastErrorDetail
        {
            get { return _lastErrorDetail; }
        }

        public string ErrorMessage(Error error)
        {
            // Returns the enum member name, for example "FileNotFound" for Error.FileNotFound,
            // with no other text.
            return error.ToString();
        }

        public void HttpInit()
        {
            // For a form upload, call HttpInit, then AddPostString for each field, then Post.
            _postParams.Clear();
        }

        public void AddPostString(string name, string value)
        {
            // Dictionary.Add throws ArgumentException on a repeated name, so each field name can
            // be added only once per HttpInit.
            _postParams.Add(name, value);
        }

        public Error Post(string url, string filenameInPostForm = "file")
        {
            // The signed document is saved to a temporary file through Save. A temp path has no
            // URL prefix, so SaveToFile writes it, and a save failure returns Save's own error.
            string tempFile = Path.GetTempFileName();
            Error err = Save(tempFile, null, null);
            if (err != Error.Ok)
            {
                FileUtility.DeleteFile(tempFile);
                return err;
            }
            try
            {
                using (HttpWebResponse resp = CreatePostHttpResponse(url, _postParams, filenameInPostForm, tempFile, "POST"))
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string text = sr.ReadToEnd();
                    // The server's reply is read as UTF-8 and written to the console, not
                    // returned. Any reply that arrives without an exception counts as success.
                    Console.WriteLine(text);
                }
            }
            catch (Exception ex)
            {
                return SetLastError(Error.UpdateHttpFailed, ex.Message);
            }
            finally
            {
                // The temporary file is deleted whether the post succeeds or throws.
                FileUtility.DeleteFile(tempFile);
            }
            return SetLastError(Error.Ok, DefaultEmtpy);
        }

        /// <summary>
        /// Sends the fields form-encoded over HTTP/1.0. Keys and values are joined as written,
        /// without escaping, in the dictionary's order: {a:1, b:2} gives a=1&amp;b=2. With no
        /// fields, no body is written.
        /// </summary>
        HttpWebResponse CreatePostHttpResponse(string url, IDictionary<string, string> parameters, string httpMethod = "POST")
        {
            HttpWebRequest httpWebRequest = null;
            httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
            httpWebRequest.ProtocolVersion = HttpVersion.Version10;
            httpWebRequest.Method = httpMethod ?? "POST";
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";
            if (parameters != null && parameters.Count != 0)
            {
                StringBuilder sbParam = new StringBuilder();
                int length = 0;
                foreach (string key in parameters.Keys)
                {
                    if (length > 0)
                        sbParam.AppendFormat("&{0}={1}", key, parameters[key]);
                    else
                        sbParam.AppendFormat("{0}={1}", key, parameters[key]);
                    ++length;
                }
                byte[] bytes = Encoding.UTF8.GetBytes(sbParam.ToString());
                using (var stream = httpWebRequest.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            return httpWebRequest.GetResponse() as HttpWebResponse;
        }

        HttpWebResponse CreatePostHttpResponse(string url, IDictionary<string, string> parameters, string fileKeyName, string filePath, string httpMethod = "POST")
        {
            // The whole multipart body is built in memory first so that ContentLength can be set
            // before the request stream is opened. The timeout is 10000 ms.
            int timeOut = 10000;
            MemoryStream stream = new MemoryStream();
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            // The boundary is a run of dashes followed by the current tick count in hex, so it
            // differs from call to call.
            string boundary = "---------------" + DateTime.Now.Ticks.ToString("x");
            byte[] beginBoundary = Encoding.ASCII.GetBytes("--" + boundary + "\r\n");
            FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            byte[] endBoundary = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            httpWebRequest.Method = httpMethod ?? "POST";
            httpWebRequest.Timeout = timeOut;
            httpWebRequest.ContentType = "multipart/form-data; boundary=" + boundary;
            // The file part is named by fileKeyName, and its filename field carries the full local
            // path of the file.
            string fileString = string.Format("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n", fileKeyName, filePath);
            byte[] strBuffer = Encoding.UTF8.GetBytes(fileString);
            stream.Write(beginBoundary, 0, beginBoundary.Length);
            stream.Write(strBuffer, 0, strBuffer.Length);
            byte[] buffer = new byte[1024];
            while (true)
            {
                int bytes;
                if ((bytes = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                    stream.Write(buffer, 0, bytes);
                else
                    break;
            }
            fileStream.Close();
            // The file bytes come first and each field follows as its own section opened by CRLF
            // and the boundary. The closing boundary adds two dashes: --B CRLF, file headers, file
            // bytes, CRLF --B, field, then CRLF --B-- CRLF.
            string bodyString = "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
            List<byte[]> paraList = new List<byte[]>();
            foreach (string key in parameters.Keys)
                paraList.Add(Encoding.UTF8.GetBytes(string.Format(bodyString, key, parameters[key])));
            foreach (byte[] para in paraList.ToArray())
                stream.Write(para, 0, para.Length);
            stream.Write(endBoundary, 0, endBoundary.Length);
            httpWebRequest.ContentLength = stream.Length;
            Stream requestStream = httpWebRequest.GetRequestStream();
            // After the body is built the memory stream's position sits at its end, so it is
            // rewound and copied into one array before sending.
            stream.Position = 0L;
            byte[] buffer2 = new byte[stream.Length];
            stream.Read(buffer2, 0, buffer2.Length);
            stream.Close();
            requestStream.Write(buffer2, 0, buffer2.Length);
            requestStream.Close();
            return httpWebRequest.GetResponse() as HttpWebResponse;
        }

        public Error LoadUkey()
        {
            // Loads everything the signature provider needs and copies the provider's result and
            // detail into this signer's last error.
            return SetLastError (_signatureProvider.LoadAll(), _signatureProvider.LastErrorDetail);
        }
        #endregion

        /// <summary>
        /// Sign and Delete use whatever provider is set here, so replacing it changes the key
        /// source for the next call.
        /// </summary>
        public ISignatureProvider SignatureProvider
        {
            get { return _signatureProvider; }
            set
            {
                _signatureProvider = value;
            }
        }

        /// <summary>
        /// Returns the live content stream itself; reading from it moves the position that hashing
        /// and export later rely on.
        /// </summary>
        [ComVisible(false)]
        public Stream Content
        {
            get { return _content; }
        }

        public byte[] ContentHash
        {
            get { return _hashedBytes; }
        }

        [ComVisible(false)]
        public bool HasStampIntersectWith(IStamp stamp)
        {
            // Checks a proposed stamp against the stamps already in the stack. Like Sign, it needs
            // a stamp from CreateStamp.
            return _stack.HasStampIntersectWith(((Stamp)stamp).PdfStamp);
        }
        [ComVisible(false)]
        public int QuerySignatureUnderPoint(int currentPageNumber, double x, double y)
        {
            // -1 when nothing is open; otherwise the stack's answer for that page and point.
            if (_stack != null)
            {
                return _stack.QuerySignatureUnderPoint(currentPageNumber, x, y);
            }
            return -1;
        }
        public IPdfSigner ExportStamped(Stream newContent)
        {
            // The new signer runs the full constructor, loading configuration and providers again,
            // and holds a clone of this stack. SignExport then signs newContent on it. Its error
            // is copied to this signer, but the new signer is returned even on failure, so check
            // LastError.
            var newExport = new PdfSigner{_stack = _stack.Clone()};
            newExport.SignExport(newContent);
            SetLastError(newExport.LastError, newExport.LastErrorDetail);
            return newExport;
        }


        public IDateTimeProvider DateTimeProvider
        {
            get { return _dateTimeProvider; }
            // The setter gives Configuration to the new provider, so Configuration must be set
            // first; a null value throws on that line.
            set
            {
                _dateTimeProvider = value;
                _dateTimeProvider.Configuration = Configuration;
            }
        }

        public IConfiguration Configuration { get; set; }

        public Error ImportCounterSignature(byte[] content)
        {

            // An imported countersignature is accepted only if it verifies by itself, has no
            // similar signature in the stack, and matches the hash chosen as in Sign's countersign
            // branch. It is then marked valid in both fields and added to the stack.
            try
            {
                var counterSignature = PdfSignature.FromBytes(content);
                if(!counterSignature.VerifySelf())
                {
                    return SetLastError(Error.SignatureModified, "签章已被修改");
                }

                var similar = _stack.FindSimilar(counterSignature);
                if(similar != null)
                {
                    return SetLastError(Error.HasSimilarSignature, "存在相似签章，请确认未重复导入");
                }
                var lastSig= _stack.FindLastExportSignature();
                if (!counterSignature.VerifyHashBytes((lastSig != null && lastSig.IsValid) && lastSig.OriginalDocHash != null ? lastSig.OriginalDocHash : _hashedBytes))
                {
                    return SetLastError(Error.FileModified, "文件已被修改");
                }
                counterSignature.Validation = SignatureValidation.Valid;
                counterSignature.SelfValidation = SignatureValidation.Valid;
                _stack.Add(counterSignature);
                return SetLastError(Error.Ok, DefaultEmtpy);
            }
            catch (Exception e)
            {
                return SetLastError(Error.ImportCounterSignatureFailed, e.Message);
            }

        }

        public Error ExportOriginalFile(string filename)
        {
            try
            {
                // Writes the held content stream to the file, creating or truncating it. Only
                // IOException is mapped to an error code.
                using (var fileStream = new FileStream(filename, FileMode.Create))
                {
                    Utility.DumpStream(_content, fileStream);
                }
                return SetLastError(Error.Ok, DefaultEmtpy);
            }
            catch (IOException ioe)
            {
                return SetLastError(Error.OpenFileFailed, ioe.Message);
            }


        }


        public Error VerifyTimestamp(ISignature signature)
        {
            // Only reads the Validation state already recorded on the signature: Valid gives Ok
            // and any other state gives FileModified. No timestamp is checked here.
            if (signature.Validation == SignatureState.Valid)
            {
                return Error.Ok;
            }
            return Error.FileModified;
        }

        public SignatureTransparentMode TransparentMode
        {
            get
            {
                // An enum name or number is accepted first. Otherwise a boolean maps true to Underlay
                // and false to Overlay, and anything else gives Overlay.
                var str = Configuration.Query(TransparentModeConfigKey);
                // For example, "Underlay" or "true" gives Underlay, and "false" or an empty value
                // gives Overlay.
                try
                {
                    return (SignatureTransparentMode)Enum.Parse(typeof(SignatureTransparentMode), str);
                }
                catch (Exception)
                {
                    bool result;
                    if (bool.TryParse(str, out result))
                    {
                        return result ? SignatureTransparentMode.Underlay : SignatureTransparentMode.Overlay;
                    }
                    return SignatureTransparentMode.Overlay;
                }
            }
            // The setter stores the enum name, which the getter's Enum.Parse reads back first.
            set { Configuration.Set(TransparentModeConfigKey, value.ToString()); }
        }

        public bool ShowTransparentSignature
        {
            // bool.Parse accepts only "true" or "false", in any case and with surrounding spaces
            // allowed, and throws for any other stored text.
            get { return bool.Parse(Configuration.Query(ShowTransparentConfigKey)); }
            set { Configuration.Set(ShowTransparentConfigKey, value.ToString()); }
        }


        public bool IsDrawed(int signatureNumber)
        {
            // Drawn flags are kept in the stack, one per signature number, so they need an open
            // document.
            return _stack.IsDrawed(signatureNumber);
        }

        public void SetDrawed(int signatureNumber, bool drawed)
        {
            _stack.SetDrawed(signatureNumber, drawed);
        }



        public bool HasUnexportedSignature()
        {
            // Only signatures of type NormalSignature that have no Parent count; the first one
            // found returns true.
            foreach (var signature in _stack.Signatures)
            {
                if (signature.Type == SignatureType.NormalSignature && signature.Parent == null)
                {
                    return true;
                }
            }
            return false;
        }

        public Error SignExport()
        {
            // The current document is saved with compatibility options to a temporary file, which
            // SignExport then reads. The using block closes the file before it is deleted.
            var tempfile = Path.GetTempFileName();
            _doc.Save(tempfile, SDFDoc.SaveOptions.e_compatibility);
            Error error;
            using (FileStream stream = new FileStream(tempfile, FileMode.Open, FileAccess.ReadWrite))
            {
                error = SignExport(stream);
            }
            FileUtility.DeleteFile(tempfile);
            return error;
        }

        public Error SignExport(Stream newContent)
        {
            var fileName = string.Empty;
            // _content and _tempFileName are replaced; the previous content stream is disposed,
            // which deletes its temporary file.
            var previousContent = _content;
            _content = Utility.TempStream(newContent, ref fileName);
            // The hash is taken from newContent itself. Sign(null) then takes the unstamped path
            // and recomputes _hashedBytes from the new _content before signing.
            _hashedBytes = PdfSignature.ComputeHash(newContent);            
            previousContent?.Dispose();
            _tempFileName = fileName;
            return Sign(null);            
        }

        public PDFDoc Doc
        {
            get { return _doc; }
        }

        public Error SetLastError(Error error, string detail = "")
        {
            // Returns the error it stores, so callers can write return SetLastError(...) and set
            // both fields in one step.
            _lastErrorDetail = detail;
            return _lastError = error;
        }

        public PdfSignMode SignMode
        {
            get { return _signMode; }
            set { _signMode = value; }
        }
        
        public string TemporaryFileName
        {
            // Close does not delete this path; for a download it is the temporary copy made in
            // ReadFromStream.
            get { return _temporaryFileForOthers; }
        }

        #endregion
    }
}
