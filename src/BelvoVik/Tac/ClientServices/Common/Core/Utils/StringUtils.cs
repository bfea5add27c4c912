namespace BelvoVik.Tac.ClientServices.Common.Core.Utils
{
    /// <summary>
    /// String helpers for secrets.
    /// </summary>
    internal static class StringUtils
    {
        /// <summary>
        /// Overwrites the characters of the string in place, so the secret it held leaves memory.
        /// An interned string (a literal) is left alone: it is shared by every use of that literal.
        /// </summary>
        public static unsafe void Clear(string value)
        {
            if (value == null || ReferenceEquals(string.IsInterned(value), value))
            {
                return;
            }

            fixed (char* characters = value)
            {
                for (int i = 0; i < value.Length; i++)
                {
                    characters[i] = '\0';
                }
            }
        }
    }
}
