/*
 * Carries a timestamp together with raw bytes and a type tag; only code inside the assembly sets
 * them.
 */
using System;
using SynoVel.Helper;

namespace SynoVel.Providers
{
    public class DateTimeValue
    {
        /// <summary>
        /// 日期时间值
        /// </summary>
        public DateTime DateTime { get; internal set; }

        public byte[] Data { get; internal set; }

        public DateTimeType Type { get; internal set; }
    }
}
