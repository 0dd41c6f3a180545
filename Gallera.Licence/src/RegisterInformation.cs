namespace Gallera.Licence
{
    /// <summary>
    /// Values are implicit after V1UserInfo, so V2RegisterInformation is 1 and V3Xml is 2;
    /// inserting a member renumbers later ones.
    /// </summary>
    public enum RegisterInformationFormat
    {
        V1UserInfo = 0,
        V2RegisterInformation,
        V3Xml,
        Hex
    }

    public static class GxProducts
    {
        /// <summary>
        /// Pdf sdk 标识符，用于特性匹配和端口授权判断
        /// </summary>
        public const string PdfProductId = "pdf";
        /// <summary>
        /// Tsa 标识符，用于特性匹配和端口授权判断
        /// </summary>
        public const string TsaProductId = "tsa";
    }
}
