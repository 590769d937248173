/*
 * Provides one replaceable source of the current UTC time, plus conversions between DateTime and
 * whole Unix seconds.
 */
using System;

namespace RalreTec.Licensing
{
    /// <summary>
    /// "此刻"的读取点。<see cref="UtcNow"/> 可在测试里替换。
    /// </summary>
    public static class Clock
    {
        public static Func<DateTime> UtcNow = () => DateTime.UtcNow;

        public static long Unix
        {
            // Fractional seconds are truncated. DateTime subtraction ignores Kind, so a
            // replacement must return UTC.
            get { return (long)(UtcNow() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }
        }

        public static DateTime FromUnix(long s)
        {
            // The inverse of Unix to the whole second, returning a UTC-kind value.
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(s);
        }
    }
}
