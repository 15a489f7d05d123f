using System;
using System.Globalization;

namespace Lantedor.Utils
{
    public static class Utilities
    {
        /// <summary>
        /// Format a time as a log stamp.
        /// </summary>
        public static string ToLogTime(DateTime time)
        {
            return time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }
    }
}
