using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BelvoVik.Tac.ClientServices.Common.Core.Native
{
    /// <summary>
    /// Represents extension methods for types that are marshalled from the windows platform.
    /// </summary>
    internal static class IEnumerableWin32Extensions
    {
        /// <summary>
        /// Reads until the end of the buffer.
        /// </summary>
        /// <typeparam name="T">The type to get the data as.</typeparam>
        /// <param name="target">The target.</param>
        /// <param name="pointer">The pointer.</param>
        /// <param name="elementCount">The elements to read.</param>
        public static void ReadStructureArray<T>(this IList<T> target, IntPtr pointer, Int32 elementCount) where T : struct
        {
            Int32 size = Marshal.SizeOf(typeof(T));
            Int64 bufferEnd = (Int64)pointer;
            for (Int32 index = 0; index < elementCount; index++)
            {
                T value = (T)Marshal.PtrToStructure((IntPtr)bufferEnd, typeof(T));
                target.Add(value);
                bufferEnd += size;
            }
        }
    }
}
