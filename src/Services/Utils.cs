using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web;

namespace PrilaRo.Mes.DBMServer.Services
{
    internal static class Utils
    {
        public static string Format(string text, params object[] args)
        {
            // Invariant culture keeps numbers and dates formatted alike on every server locale.
            return string.Format(CultureInfo.InvariantCulture, text, args);
        }

        /// <summary>
    /// Given a string that contains a path, returns that path using the actual file system
    /// representations of any special folders that are included in that path string. If a null
    /// string is passed is in, a null string is returned. Note, ':' is an invalid filename character,
    /// so if it is found in a path then it means the string is a fully qualified path.
    /// </summary>
    /// <param name="input">path string to parse for special folders</param>
    /// <returns>path with special folders replaced with actual file system representations</returns>
        public static string ReplaceSpecialFolderNames(string input)
        {
            // Empty input is returned as null, not as an empty string.
            if (string.IsNullOrEmpty(input))
            {
                return null;
            }
            if (input.Length > 1)
            {
                // UNC paths (\\server) and drive paths (C:...) are returned unchanged before any
                // token handling.
                if ((input[0] == '\\' && input[1] == '\\') || input[1] == ':')
                {
                    return input;
                }
            }
            // Only a leading % starts a token; a % later in the string is left as typed.
            if (input[0] != '%')
            {
                return input;
            }

            // find the system folder
            string token = null;
            string remainder = null;
            // Looks for the closing % from index 1; with none, the rest of the string is the token
            // and nothing remains, e.g. "%TEMP" gives token TEMP.
            int i = input.IndexOf('%', 1);
            if (i == -1)
            {
                token = input.Substring(1);
                remainder = string.Empty;
            }
            else
            {
                token = input.Substring(1, i - 1);
                // For "%APPDATA%\Logs" the token is APPDATA and the remainder is \Logs.
                remainder = input.Substring(i + 1);
            }

            // Build the return string
            var sb = new StringBuilder();

            // Try it first as a system folder alue
            try
            {
                // Enum.Parse ignores case; an unknown name throws and falls through to the
                // environment variable lookup.
                var specialFolder = (Environment.SpecialFolder)Enum.Parse(typeof(Environment.SpecialFolder), token, true);
                sb.Append(Environment.GetFolderPath(specialFolder));
            }
            catch (Exception)
            {
                // If that fails, try it as an environment variable
                string value = Environment.GetEnvironmentVariable(token);
                // An unknown token is dropped altogether, so the result is just the remainder,
                // e.g. "\Logs".
                if (value != null)
                {
                    sb.Append(value);
                }
            }

            sb.Append(remainder);
            return sb.ToString();
        }

        /// <summary>
        /// This tries several techniques to create a fully qualified directory path string from what could be a relative, partial path
        /// </summary>
        /// <param name="dirPath">the possibly relative path to much around with and try to make fully qualified</param>
        /// <param name="checkCurrentDirectory">if path is relative then default to checking in the current directory if this flag is true else default to the installation directory of this executable</param>
        /// <param name="throwOnError">whether or not to throw an exception if a fully qualified directory could not be found</param>
        /// <returns>a valid fully qualified directory string</returns>
        public static string GetAbsoluteDirectoryPath(string dirPath, bool checkCurrentDirectory, bool throwOnError)
        {
            return GetAbsoluteDirectoryPath(dirPath, checkCurrentDirectory, throwOnError, false);
        }

        /// <summary>
        /// This tries several techniques to create a fully qualified directory path string from what could be a relative, partial path        
        /// </summary>
        /// <param name="dirPath">the possibly relative path to much around with and try to make fully qualified</param>
        /// <param name="checkCurrentDirectory">if path is relative then default to checking in the current directory if this flag is true else default to the installation directory of this executable</param>
        /// <param name="throwOnError">whether or not to throw an exception if a fully qualified directory could not be found</param>
        /// <param name="createAlways">whether or not to create the directory if it cannot be found</param>
        /// <returns>a valid fully qualified directory string</returns>
        public static string GetAbsoluteDirectoryPath(string dirPath, bool checkCurrentDirectory, bool throwOnError,
            bool createAlways)
        {
            string origDirPath = dirPath;

            // BEWARE: The next two lines are here to account for the fact that ReplaceSpecialFolders is called multiple times for different paths
            //... but NOTE: it is only the first time that the special folder is actually processed!!!!
            dirPath = ReplaceSpecialFolderNames(dirPath);
            // A null or empty path skips every lookup and goes straight to the throw-or-null step.
            if (!string.IsNullOrEmpty(dirPath))
            {
                var dirInfo = new DirectoryInfo(dirPath);

                // Same full-path test as ReplaceSpecialFolderNames: a UNC prefix or a colon at
                // index 1.
                bool isFullPath = (dirPath.StartsWith(@"\\", StringComparison.Ordinal) ||
                                   (dirPath.IndexOf(':') == 1));

                if (isFullPath)
                {
                    // An existing full path is returned as given, not normalised through FullName.
                    if (dirInfo.Exists)
                    {
                        return dirPath;
                    }

                    // A full path that is missing and not to be created falls through to the error
                    // step, because the relative branch is skipped.
                    if (createAlways && !dirInfo.Exists)
                    {
                        dirInfo = Directory.CreateDirectory(dirPath);
                        return dirInfo.FullName;
                    }
                }

                if (!isFullPath)
                {
                    if (checkCurrentDirectory && !dirInfo.Exists)
                    {
                        // Relative lookups are tried in order: as given, then under the current
                        // directory when asked, then beside the executable.
                        dirInfo = new DirectoryInfo(Format(@"{0}\{1}", Environment.CurrentDirectory, dirPath));
                    }

                    if (!dirInfo.Exists)
                    {
                        // The first command-line argument is used as the executable path; under a
                        // web host this is the host process.
                        string exePath = Environment.GetCommandLineArgs()[0];

                        var exeInfo = new FileInfo(exePath);
                        if (exeInfo.Exists)
                        {
                            dirInfo = new DirectoryInfo(Format(@"{0}\{1}", exeInfo.DirectoryName, dirPath));
                        }
                    }

                    if (dirInfo.Exists)
                    {
                        return dirInfo.FullName;
                    }

                    if (createAlways)
                    {
                        // When nothing is found the directory is created from the original
                        // relative text, so it lands relative to the current directory.
                        dirInfo = Directory.CreateDirectory(dirPath);
                        return dirInfo.FullName;
                    }
                }
            }

            if (throwOnError)
            {
                string message = string.Format("Directory does not exist: {0}\r\nCurrent directory is: {1}",
                    origDirPath,
                    Environment.CurrentDirectory);
                throw new InvalidOperationException(message);
            }
            return null;
        }

        /// <summary>
        /// This tries several techniques to create a fully qualified file path string from what could be a relative, partial path
        /// </summary>
        /// <param name="filePath">the possibly relative path to much around with and try to make fully qualified</param>
        /// <returns>a valid fully qualified directory string</returns>
        public static string GetAbsoluteFilePath(string filePath)
        {
            // Defaults: skip the current-directory lookup, throw when not found, never create.
            return GetAbsoluteFilePath(filePath, false, true, false);
        }

        /// <summary>
        /// This tries several techniques to create a fully qualified file path string from what could be a relative, partial path
        /// </summary>
        /// <param name="filePath">the possibly relative path to much around with and try to make fully qualified</param>
        /// <param name="checkCurrentDirectory">if path is relative then default to checking in the current directory if this flag is true else default to the installation directory of this executable</param>
        /// <param name="throwOnError">whether or not to throw an exception if a fully qualified directory could not be found</param>
        /// <param name="createAlways">whether or not to create the directory if it cannot be found</param>
        /// <returns>a valid fully qualified directory string</returns>
        public static string GetAbsoluteFilePath(string filePath, bool checkCurrentDirectory, bool throwOnError,
            bool createAlways)
        {
            filePath = ReplaceSpecialFolderNames(filePath);
            if (!string.IsNullOrEmpty(filePath))
            {
                var fileInfo = new FileInfo(filePath);
                bool isFullPath = (filePath.StartsWith(@"\\", StringComparison.Ordinal) ||
                                   (filePath.IndexOf(':') == 1));
                if (isFullPath)
                {
                    if (fileInfo.Exists)
                    {
                        return filePath;
                    }
                    if (createAlways)
                    {
                        // With createAlways a missing full-path file is created empty and its path
                        // returned.
                        return CreateFile(fileInfo, filePath, throwOnError);
                    }
                }

                if (!isFullPath)
                {
                    // With this flag the current directory decides the result; on a miss without
                    // createAlways the executable folder is tried next.
                    if (checkCurrentDirectory)
                    {
                        if (!fileInfo.Exists)
                        {
                            fileInfo = new FileInfo(Format(@"{0}\{1}", Environment.CurrentDirectory, filePath));
                        }
                        if (fileInfo.Exists)
                        {
                            return fileInfo.FullName;
                        }
                        if (createAlways)
                        {
                            return CreateFile(fileInfo, filePath, throwOnError);
                        }
                    }

                    if (!fileInfo.Exists)
                    {
                        string exePath = Environment.GetCommandLineArgs()[0];
                        var exeInfo = new FileInfo(exePath);
                        if (exeInfo.Exists)
                        {
                            fileInfo = new FileInfo(Format(@"{0}\{1}", exeInfo.DirectoryName, filePath));
                        }
                        if (fileInfo.Exists)
                        {
                            return fileInfo.FullName;
                        }
                        if (createAlways)
                        {
                            // Here fileInfo may point beside the executable: its full path is
                            // returned, where the file is created.
                            return CreateFile(fileInfo, fileInfo.FullName, throwOnError);
                        }
                    }
                }
            }
            // The message shows the path after special-folder replacement, not the caller's
            // original text.
            if (throwOnError)
            {
                string message = string.Format("File does not exist: {0}\r\nCurrent directory is: {1}",
                    filePath,
                    Environment.CurrentDirectory);
                throw new InvalidOperationException(message);
            }
            return null;
        }

        private static string CreateFile(FileInfo file, string filePath, bool throwOnError)
        {
            try
            {
                // Missing parent folders are created first so that opening the new file can
                // succeed.
                if (!file.Directory.Exists)
                {
                    Directory.CreateDirectory(file.DirectoryName);
                }
                // CreateNew throws if the file already exists; the handle is opened only to create
                // the file and is closed at once.
                using (file.Open(FileMode.CreateNew, FileAccess.ReadWrite))
                {
                    return filePath;
                }
            }
            catch (Exception)
            {
                // if the file is marked as readonly
                if (throwOnError)
                {
                    throw;
                }
                // Without throwOnError any failure is swallowed and the path is returned as if the
                // file were there.
                return filePath;
            }
        }

        /// <summary>
        /// Convert a byte array to a hex string
        /// </summary>
        /// <param name="buffer">byte array</param>
        /// <returns>a Hex string</returns>
        public static string ToHexString(byte[] buffer)
        {
            // Null and empty input both give an empty string.
            if (buffer == null || buffer.Length == 0)
            {
                return string.Empty;
            }
            var builder = new StringBuilder(buffer.Length * 2);
            for (int i = 0; i < buffer.Length; i++)
            {
                // Two uppercase digits per byte, e.g. {0x0A, 0xFF} gives "0AFF".
                builder.AppendFormat("{0:X2}", buffer[i]);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Converts a hex string into a byte array.
        /// </summary>
        /// <param name="buffer">hex string</param>
        /// <returns>byte array</returns>
        public static byte[] FromHexString(string buffer)
        {
            if (buffer == null)
            {
                return null;
            }
            if (buffer.Length == 0)
            {
                return new byte[0];
            }
            string text = buffer.ToUpperInvariant();
            // An odd length rounds up, e.g. 3 characters give 2 bytes, the last one holding a
            // single digit.
            var bytes = new byte[text.Length / 2 + text.Length % 2];
            for (int i = 0; i < bytes.Length * 2; i += 2)
            {
                int index = "0123456789ABCDEF".IndexOf(text[i]);
                // At the first non-hex character conversion stops, leaving the remaining bytes
                // zero instead of throwing.
                if (index == -1)
                {
                    break;
                }
                var b = (byte)index;
                b = (byte)(b << 4);
                // A trailing lone digit becomes the high nibble, e.g. "ABC" gives {0xAB, 0xC0}.
                if (i < text.Length - 1)
                {
                    index = "0123456789ABCDEF".IndexOf(text[i + 1]);
                    if (index == -1)
                    {
                        break;
                    }
                    b += (byte)index;
                }
                bytes[i / 2] = b;
            }
            return bytes;
        }

        // Clean Responses

        public static void ResponseData(string value)
        {
            // Clearing first drops whatever had been buffered so only this JSON text is sent; this
            // needs a current HttpContext.
            HttpContext.Current.Response.Clear();
            HttpContext.Current.Response.ContentType = "application/json; charset=utf-8";
            HttpContext.Current.Response.Write(value);
            HttpContext.Current.Response.Flush();
        }
    }
}
