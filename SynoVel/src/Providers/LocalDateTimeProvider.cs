/*
 * Date-time provider that uses the machine's clock and does no timestamp checking: every Verify
 * overload returns Error.Ok without looking at its arguments.
 */
using System;
using System.IO;
using Gallera.Licence;
using SynoVel.Configuration;

namespace SynoVel.Providers
{
    /// <summary>
    /// 本地时间提供器
    /// </summary>
    internal class LocalDateTimeProvider : EnableError, IDateTimeProvider
    {
        /// <summary>
        /// Shared instance; Value is settable, so every caller sees whatever the last Load stored.
        /// </summary>
        public static readonly LocalDateTimeProvider DefaultInstance = new LocalDateTimeProvider();

        public Error Load(IPdfSigner pdfSigner)
        {
            // Data is null, and Type is always Local.
            Value = new DateTimeValue
            { DateTime = DateTime.Now, Data = null, Type = Type };
            return SetLastError(Error.Ok);
        }

        /// <summary>
        /// 验证时间戳
        /// </summary>
        public Error Verify(string filename, byte[] timestamp)
        {
            return SetLastError(Error.Ok);
        }

        /// <summary>
        /// 验证时间戳
        /// </summary>
        public Error Verify(Stream ms, byte[] timestamp)
        {
            return SetLastError(Error.Ok);
        }

        public Error Verify(IPdfSigner pdfSigner, byte[] timestamp)
        {
            // Unlike the other overloads, this one returns without calling SetLastError.
            return Error.Ok;
        }

        public DateTimeType Type
        {
            get { return DateTimeType.Local; }
        }

        public DateTimeValue Value { get; set; }
        public IConfiguration Configuration { get; set; }
        public GxLicence Licence { get; set; }
    }
}
