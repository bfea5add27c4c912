using System;
using System.Collections.Generic;

namespace BelvoVik.Tac.ClientServices.Shared.Core.HigherFrameworkDeclarations
{
    /// <summary>
    /// Enumerable helpers for code that does not use System.Linq.
    /// </summary>
    internal static class EnumerableExtensions
    {
        /// <summary>
        /// Returns the first element that satisfies the predicate, or the default value when none does.
        /// </summary>
        public static T FirstOrDefault<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            foreach (T item in source)
            {
                if (predicate(item))
                {
                    return item;
                }
            }

            return default(T);
        }
    }
}
