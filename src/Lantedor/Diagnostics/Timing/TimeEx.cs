using System;

namespace Lantedor.Diagnostics.Timing
{
    public static class TimeEx
    {
        /// <summary>
        /// The current UTC time.
        /// </summary>
        public static DateTime UtcNow => DateTime.UtcNow;
    }
}
