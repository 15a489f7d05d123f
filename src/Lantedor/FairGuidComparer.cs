using System;
using System.Collections.Generic;

namespace Lantedor
{
    /// <summary>
    /// Guid comparer whose hash code mixes all 16 bytes of the Guid.
    /// </summary>
    public class FairGuidComparer : IEqualityComparer<Guid>
    {
        /// <summary>
        /// Shared instance of the comparer.
        /// </summary>
        public static FairGuidComparer Default { get; } = new FairGuidComparer();

        public bool Equals(Guid x, Guid y)
        {
            return x == y;
        }

        public int GetHashCode(Guid guid)
        {
            var hash = 17;
            foreach (var b in guid.ToByteArray())
            {
                hash = unchecked(hash * 31 + b);
            }
            return hash;
        }
    }
}
