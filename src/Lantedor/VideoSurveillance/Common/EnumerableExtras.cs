using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Lantedor.VideoSurveillance.Common
{
    public static class EnumerableExtras
    {
        public static IEnumerable<T> Cast<T>(ICollection items)
        {
            return Enumerable.Cast<T>(items);
        }

        public static IEnumerable<T> Distinct<T>(IEnumerable<T> items)
        {
            return Enumerable.Distinct(items);
        }

        public static bool IsNullOrEmpty<T>(this ICollection<T> items)
        {
            return items == null || items.Count == 0;
        }
    }
}
