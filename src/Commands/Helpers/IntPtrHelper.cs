/*
 * Pointer arithmetic helpers that widen IntPtr values to Int64, so an int offset can be added or
 * two addresses subtracted.
 */
using System;

namespace BelvoVik.Tac.ClientServices.Core.Commands.Helpers
{
    internal static class IntPtrHelper
    {
        #region Internal methods

        internal static IntPtr Add(IntPtr a, int b)
        {
            return (IntPtr)((Int64)a + b);
        }

        internal static Int64 Subtract(IntPtr a, IntPtr b)
        {
            return (Int64)a - (Int64)b;
        }

        #endregion
    }
}
