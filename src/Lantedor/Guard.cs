using System;

namespace Lantedor
{
    /// <summary>
    /// Argument checks.
    /// </summary>
    public static class Guard
    {
        /// <summary>
        /// Throws an ArgumentNullException when the value is null.
        /// </summary>
        public static void ArgumentNotNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }
}
