// Stand-in for the host's connector SDK (EzeScan.Connectors.Sdk.Common): helpers written from their
// callers in src/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using EzeScan.Connectors.Sdk.Core;

namespace EzeScan.Connectors.Sdk.Common
{
    public enum ByteFormats { Byte, Kilobyte, Megabyte, Gigabyte }

    public static class ArrayUtil
    {
        public static void Append<T>(ref T[] array, T item)
        {
            Array.Resize(ref array, Length(array) + 1);
            array[array.Length - 1] = item;
        }

        public static int Length(Array array) => array?.Length ?? 0;

        public static string[] ReplaceAcrossArray(string[] array, string old_value, string new_value, StringComparison comparison = StringComparison.Ordinal)
        {
            return array?.Select(item => item.Replace(old_value, new_value, comparison)).ToArray();
        }
    }

    public static class CommonFunctions
    {
        private static readonly string[] UNITS = { "bytes", "KB", "MB", "GB" };

        public static string FormatByteValue(double value, ByteFormats format, string whole_format, string fraction_format)
        {
            var unit = (int)format;
            while (value >= 1024 && unit < UNITS.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return value.ToString(unit == 0 ? whole_format : fraction_format) + " " + UNITS[unit];
        }
    }

    public static class FileSystemUtil
    {
        // The host runs on Windows: these are the characters Windows refuses in a file name.
        private static readonly char[] INVALID_FILENAME_CHARS = "<>:\"/\\|?*".Concat(Enumerable.Range(0, 32).Select(c => (char)c)).ToArray();
        private const int MAX_PATH = 260;
        private const string LONG_PATH_PREFIX = @"\\?\";

        public static void SafeDeleteFile(string path, IContextBase context)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Warning, ex, false);
            }
        }

        public static string ReplaceInvalidFilenameChars(string filename, string replacement, IContextBase context, LogLevel log_level)
        {
            if (filename == null || filename.IndexOfAny(INVALID_FILENAME_CHARS) < 0)
                return filename;
            var result = new StringBuilder();
            foreach (var c in filename)
                result.Append(INVALID_FILENAME_CHARS.Contains(c) ? replacement : c.ToString());
            context.LogDebugMessage(log_level, $"Replaced invalid filename characters: '{filename}' -> '{result}'");
            return result.ToString();
        }

        public static string GenerateVersionedFilePath(string path) => path.AddNumericSuffix("_{0}");

        /// <summary>Returns the path, or the first free one with the formatted number 1, 2, ... added to its base name.</summary>
        public static string AddNumericSuffix(this string path, string suffix_format)
        {
            var result = path;
            for (var number = 1; File.Exists(result) || Directory.Exists(result); number++)
                result = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + string.Format(suffix_format, number) + Path.GetExtension(path));
            return result;
        }

        public static bool IsPathTooLong(this string path) => path.Length >= MAX_PATH && !path.StartsWith(LONG_PATH_PREFIX);

        public static void ShortenLongFilePath(IContextBase context, ref string path, bool add_long_path_prefix)
        {
            if (add_long_path_prefix && !path.StartsWith(LONG_PATH_PREFIX))
                path = LONG_PATH_PREFIX + path;
        }
    }

    public static class CommonExtensions
    {
        public static IEnumerable<T> NonNull<T>(this IEnumerable<T> items) => items ?? Enumerable.Empty<T>();

        public static bool Contains(this string[] items, string value, StringComparison comparison)
        {
            return items.Any(item => string.Equals(item, value, comparison));
        }

        public static string Replace(this string text, string old_value, string new_value, StringComparison comparison)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(old_value))
                return text;
            var result = new StringBuilder();
            int start = 0, index;
            while ((index = text.IndexOf(old_value, start, comparison)) >= 0)
            {
                result.Append(text, start, index - start).Append(new_value);
                start = index + old_value.Length;
            }
            return result.Append(text, start, text.Length - start).ToString();
        }
    }
}
