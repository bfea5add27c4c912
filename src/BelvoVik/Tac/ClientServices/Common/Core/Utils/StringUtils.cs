namespace BelvoVik.Tac.ClientServices.Common.Core.Utils
{
    /// <summary>
    /// String helpers for secrets.
    /// </summary>
    internal static class StringUtils
    {
        /// <summary>
        /// Overwrites the characters of the string in place, so the secret it held leaves memory.
        /// </summary>
        public static unsafe void Clear(string value)
        {
            if (value == null)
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
