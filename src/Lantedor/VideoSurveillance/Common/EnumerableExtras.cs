/*
 * True for a null collection as well as for one that holds zero items.
 */
using System.Collections.Generic;

namespace Lantedor.VideoSurveillance.Common
{
    public static class EnumerableExtras
    {
        public static bool IsNullOrEmpty<T>(this ICollection<T> items)
        {
            return items == null || items.Count == 0;
        }
    }
}
