using System;

namespace rdrjob.Extensions
{
    internal static class DateTimeExtensions
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Seconds since 1970-01-01 UTC; a local or unspecified time is taken as local.
        /// </summary>
        public static long ToUnixTime(this DateTime date)
        {
            return (long)(date.ToUniversalTime() - Epoch).TotalSeconds;
        }
    }
}
