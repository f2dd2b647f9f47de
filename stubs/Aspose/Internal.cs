// Stand-in for Aspose.Email and Aspose.Words (paid; not used): small helpers shared by the
// stand-in types. No outside library: paths from the callers and HTML-to-text for bodies.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Aspose
{
    /// <summary>
    /// Turns the file paths the callers give into paths this platform can open. Callers build
    /// Windows paths, some with the long-path prefix <c>\\?\</c>; on other systems the prefix is
    /// dropped and every <c>\</c> becomes <c>/</c>. On Windows the path is left as it is.
    /// </summary>
    internal static class StandInPath
    {
        /// <summary>Returns the path to open for <paramref name="path"/>.</summary>
        public static string Normalize(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            if (OperatingSystem.IsWindows())
            {
                return path;
            }

            string result = path;
            if (result.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            {
                result = @"\\" + result.Substring(8);
            }
            else if (result.StartsWith(@"\\?\", StringComparison.Ordinal) || result.StartsWith(@"\\.\", StringComparison.Ordinal))
            {
                result = result.Substring(4);
            }

            // "\\?\/home/x" (a Unix full path behind the prefix) is now "/home/x".
            return result.Replace('\\', '/');
        }
    }

    /// <summary>
    /// Plain HTML-to-text conversion for message bodies: drops head, style and script, turns
    /// block ends into line breaks, removes the remaining tags and decodes entities.
    /// </summary>
    internal static class HtmlText
    {
        private static readonly Regex DropBlocks = new Regex(
            @"<(head|style|script|title)\b[^>]*>.*?</\1\s*>|<!--.*?-->",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

        private static readonly Regex LineBreaks = new Regex(
            @"<br\s*/?>|</(p|div|tr|h[1-6]|li|table|blockquote|pre|ul|ol)\s*>|<(p|div|tr|h[1-6]|table|blockquote|pre|ul|ol)\b[^>]*>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex ListItems = new Regex(@"<li\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex Cells = new Regex(@"</t[dh]\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex Tags = new Regex(@"<[^>]*>", RegexOptions.Compiled);

        private static readonly Regex Spaces = new Regex(@"[ \t\f\v\u00A0]+", RegexOptions.Compiled);

        private static readonly Regex BlankLines = new Regex(@"\n{3,}", RegexOptions.Compiled);

        /// <summary>Returns the readable text of <paramref name="html"/>.</summary>
        public static string ToText(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return string.Empty;
            }

            string text = html.Replace("\r\n", "\n").Replace('\r', '\n');

            // Line breaks in HTML source are plain spaces; only the tags make lines.
            text = text.Replace('\n', ' ');
            text = DropBlocks.Replace(text, " ");
            text = ListItems.Replace(text, "\n\u2022 ");
            text = LineBreaks.Replace(text, "\n");
            text = Cells.Replace(text, "\t");
            text = Tags.Replace(text, string.Empty);
            text = WebUtility.HtmlDecode(text);

            var lines = text.Split('\n').Select(l => Spaces.Replace(l, " ").Trim());
            text = string.Join("\n", lines);
            text = BlankLines.Replace(text, "\n\n");
            return text.Trim('\n');
        }

        /// <summary>Returns <paramref name="text"/> as a small HTML page (escaped, line breaks kept).</summary>
        public static string FromText(string text)
        {
            var sb = new StringBuilder();
            sb.Append("<html><body><div style=\"font-family:sans-serif\">");
            string encoded = WebUtility.HtmlEncode(text ?? string.Empty).Replace("\r\n", "\n").Replace("\n", "<br/>\n");
            sb.Append(encoded);
            sb.Append("</div></body></html>");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Makes a name safe as a file or ZIP entry name: invalid characters become '_', the length
    /// is capped, and an empty result falls back to a fixed name.
    /// </summary>
    internal static class SafeName
    {
        /// <summary>Returns a file-system-safe form of <paramref name="name"/>.</summary>
        public static string Make(string name, string fallback, int maxLength = 80)
        {
            var sb = new StringBuilder();
            foreach (char c in name ?? string.Empty)
            {
                bool bad = c < 32 || "\\/:*?\"<>|".IndexOf(c) >= 0;
                sb.Append(bad ? '_' : c);
            }

            string result = sb.ToString().Trim().TrimEnd('.');
            if (result.Length > maxLength)
            {
                result = result.Substring(0, maxLength).Trim();
            }

            return result.Length == 0 || result == "." || result == ".." ? fallback : result;
        }
    }
}
