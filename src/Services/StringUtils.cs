/*
 * Provides Cut, which shortens text to a maximum length by keeping its start and appending a
 * suffix.
 */
namespace PrilaRo.Mes.DBMServer.Services
{
    public static class StringUtils
    {
        /// <summary>
        /// 显示指定长度的字符串，如果超出末尾加省略号（“...”）
        /// </summary>
        /// <param name="source"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static string Cut(this string source, int length, string suffix = "…")
        {
            if (string.IsNullOrEmpty(source))
            {
                return string.Empty;
            }

            if (source.Length <= length)
            {
                return source;
            }

            // The suffix counts toward the length: 'abcdefgh' cut to 5 with the default
            // one-character '…' gives 'abcd…'. A length smaller than the suffix yields the suffix
            // alone.
            int resLength = length - suffix.Length;
            if (resLength < 0)
            {
                resLength = 0;
            }


            return source.Substring(0, resLength) + suffix;
        }
    }
}
