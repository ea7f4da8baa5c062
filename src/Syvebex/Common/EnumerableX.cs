using System.Collections;
using System.Collections.Generic;

namespace Syvebex.Common
{
    public static class EnumerableX
    {
        /// <summary>
        /// Wraps enumerable so its enumerators can be rewound. An enumerable that is already
        /// resettable is returned as it is, keeping its own stepAfterReset.
        /// </summary>
        public static ResettableEnumerable GetResettable(this IEnumerable enumerable, bool stepAfterReset)
        {
            return enumerable as ResettableEnumerable ?? new ResettableEnumerable(enumerable, stepAfterReset);
        }

        public static ResettableEnumerable<T> GetResettable<T>(this IEnumerable<T> enumerable, bool stepAfterReset)
        {
            return enumerable as ResettableEnumerable<T> ?? new ResettableEnumerable<T>(enumerable, stepAfterReset);
        }
    }
}
