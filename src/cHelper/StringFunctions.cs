namespace ILRewriteProfilerHelper.cHelper
{
    /// <summary>
    /// C string functions for managed strings.
    /// </summary>
    internal static class StringFunctions
    {
        /// <summary>
        /// Like strrchr: the rest of str from the last occurrence of c, or null when there is none.
        /// </summary>
        public static string StrRChr(string str, char c)
        {
            int index = str == null ? -1 : str.LastIndexOf(c);
            return index < 0 ? null : str.Substring(index);
        }
    }
}
