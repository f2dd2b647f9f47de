// Stand-in for Aspose.Words (paid; not used): Document, SaveFormat and License.
// PLAIN STAND-IN for an HTML/MHTML-to-PDF renderer: Document reads an MHTML/MIME message (with
// MimeKit), an HTML page or plain text, and Save writes its TEXT only - the Subject, From, To,
// Cc and Date headers when present, then the body with the HTML tags stripped - into a PDF
// with PDFsharp 6.2.x: lines are wrapped and pages added as needed; layout, tables and images
// are not rendered. The text uses a system TrueType font with Unicode encoding, so it can be
// extracted from the PDF again.
using System.Globalization;
using System.Text;
using MimeKit;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace Aspose.Words
{
    /// <summary>Output formats; only <see cref="Pdf"/> is written.</summary>
    public enum SaveFormat
    {
        Unknown = 0,
        Pdf = 40
    }

    /// <summary>Licence holder of the document library: accepts anything and changes nothing.</summary>
    public class License
    {
        /// <summary>Creates the licence holder.</summary>
        public License()
        {
        }

        /// <summary>Accepts any licence stream (or null) and does nothing.</summary>
        public void SetLicense(Stream stream)
        {
        }
    }

    /// <summary>A document read from MHTML/MIME, HTML or text, saved as a text-only PDF.</summary>
    public class Document
    {
        private readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();

        private readonly string bodyText;

        /// <summary>Reads the document from <paramref name="stream"/> (from its current position).</summary>
        public Document(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            byte[] data = buffer.ToArray();
            string text;
            using (var reader = new StreamReader(new MemoryStream(data), Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
            {
                text = reader.ReadToEnd();
            }

            string start = text.TrimStart();
            if (start.StartsWith("<", StringComparison.Ordinal))
            {
                bodyText = HtmlText.ToText(text);
            }
            else if (LooksLikeMime(start))
            {
                using (MimeMessage message = MimeMessage.Load(new MemoryStream(data)))
                {
                    AddHeader("Subject", message.Headers.Contains(HeaderId.Subject) ? message.Subject : null);
                    AddHeader("From", message.From.Count > 0 ? message.From.ToString() : null);
                    AddHeader("To", message.To.Count > 0 ? message.To.ToString() : null);
                    AddHeader("Cc", message.Cc.Count > 0 ? message.Cc.ToString() : null);
                    if (message.Headers.Contains(HeaderId.Date))
                    {
                        AddHeader("Date", message.Date.ToString("ddd, d MMM yyyy HH:mm zzz", CultureInfo.InvariantCulture));
                    }

                    bodyText = message.HtmlBody != null ? HtmlText.ToText(message.HtmlBody) : (message.TextBody ?? string.Empty);
                }
            }
            else
            {
                bodyText = text;
            }
        }

        /// <summary>Writes the document; only <see cref="SaveFormat.Pdf"/> is supported.</summary>
        public void Save(string fileName, SaveFormat saveFormat)
        {
            if (saveFormat != SaveFormat.Pdf)
            {
                throw new NotSupportedException("The stand-in writes PDF only.");
            }

            TextPdfWriter.Write(StandInPath.Normalize(fileName), headers, bodyText);
        }

        private void AddHeader(string label, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                headers.Add(new KeyValuePair<string, string>(label, value));
            }
        }

        /// <summary>True when the text starts with a header field ("Name: value").</summary>
        private static bool LooksLikeMime(string text)
        {
            int colon = text.IndexOf(':');
            int newline = text.IndexOf('\n');
            if (colon <= 0 || (newline >= 0 && newline < colon))
            {
                return false;
            }

            for (int i = 0; i < colon; i++)
            {
                char c = text[i];
                if (c <= ' ' || c > '~')
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>Writes header lines and body text into a PDF, wrapping lines and adding pages.</summary>
    internal static class TextPdfWriter
    {
        private const double Margin = 50;

        /// <summary>Writes the PDF file.</summary>
        public static void Write(string path, IList<KeyValuePair<string, string>> headers, string body)
        {
            string family = StandInFontResolver.Install();
            var options = new XPdfFontOptions(PdfFontEncoding.Unicode);
            var regular = new XFont(family, 10, XFontStyleEx.Regular, options);
            var bold = new XFont(family, 10, XFontStyleEx.Bold, options);

            using (var document = new PdfDocument())
            {
                var writer = new PageWriter(document);
                foreach (KeyValuePair<string, string> header in headers)
                {
                    writer.WriteParagraph(header.Key + ": " + header.Value, header.Key == "Subject" ? bold : regular);
                }

                if (headers.Count > 0)
                {
                    writer.WriteRule();
                }

                string text = (body ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Replace("\t", "    ");
                foreach (string paragraph in text.Split('\n'))
                {
                    writer.WriteParagraph(paragraph, regular);
                }

                writer.Close();
                document.Save(path);
            }
        }

        /// <summary>Keeps the current page and line position.</summary>
        private sealed class PageWriter
        {
            private readonly PdfDocument document;

            private PdfPage page;

            private XGraphics graphics;

            private double y;

            public PageWriter(PdfDocument document)
            {
                this.document = document;
                NewPage();
            }

            private double Width => page.Width.Point - 2 * Margin;

            private double Bottom => page.Height.Point - Margin;

            public void WriteParagraph(string paragraph, XFont font)
            {
                string clean = new string((paragraph ?? string.Empty).Where(c => !char.IsControl(c)).ToArray()).TrimEnd();
                double lineHeight = font.GetHeight() * 1.15;
                foreach (string line in Wrap(clean, font))
                {
                    if (y + lineHeight > Bottom)
                    {
                        NewPage();
                    }

                    if (line.Length > 0)
                    {
                        graphics.DrawString(line, font, XBrushes.Black, new XPoint(Margin, y + font.GetHeight() * 0.8));
                    }

                    y += lineHeight;
                }
            }

            public void WriteRule()
            {
                y += 4;
                graphics.DrawLine(XPens.Gray, Margin, y, Margin + Width, y);
                y += 10;
            }

            public void Close()
            {
                graphics?.Dispose();
                graphics = null;
            }

            private void NewPage()
            {
                graphics?.Dispose();
                page = document.AddPage();
                page.Size = PdfSharp.PageSize.A4;
                graphics = XGraphics.FromPdfPage(page);
                y = Margin;
            }

            /// <summary>Word-wraps one paragraph to the text width; an empty paragraph gives one empty line.</summary>
            private IEnumerable<string> Wrap(string text, XFont font)
            {
                if (text.Length == 0)
                {
                    yield return string.Empty;
                    yield break;
                }

                var line = new StringBuilder();
                foreach (string word in text.Split(' '))
                {
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    if (graphics.MeasureString(candidate, font).Width <= Width)
                    {
                        line.Clear().Append(candidate);
                        continue;
                    }

                    if (line.Length > 0)
                    {
                        yield return line.ToString();
                        line.Clear();
                    }

                    // A word wider than the line is cut into pieces that fit.
                    string rest = word;
                    while (rest.Length > 0 && graphics.MeasureString(rest, font).Width > Width)
                    {
                        int take = 1;
                        while (take < rest.Length && graphics.MeasureString(rest.Substring(0, take + 1), font).Width <= Width)
                        {
                            take++;
                        }

                        yield return rest.Substring(0, take);
                        rest = rest.Substring(take);
                    }

                    line.Append(rest);
                }

                yield return line.ToString();
            }
        }
    }

    /// <summary>
    /// Font resolver for PDFsharp: serves a TrueType font found on the system (DejaVu Sans,
    /// Liberation Sans, FreeSans, Noto Sans or Arial; else any .ttf) under its own family name,
    /// and hands every other family on to the resolver that was set before it.
    /// </summary>
    internal sealed class StandInFontResolver : IFontResolver
    {
        private const string Family = "Aspose Stand-in Sans";

        private const string RegularFace = "AsposeStandIn#Regular";

        private const string BoldFace = "AsposeStandIn#Bold";

        private static readonly object Sync = new object();

        private static readonly string[][] Preferred =
        {
            new[] { "DejaVuSans.ttf", "DejaVuSans-Bold.ttf" },
            new[] { "LiberationSans-Regular.ttf", "LiberationSans-Bold.ttf" },
            new[] { "FreeSans.ttf", "FreeSansBold.ttf" },
            new[] { "NotoSans-Regular.ttf", "NotoSans-Bold.ttf" },
            new[] { "arial.ttf", "arialbd.ttf" },
            new[] { "Arial.ttf", "Arial Bold.ttf" }
        };

        private static string installedFamily;

        private readonly IFontResolver next;

        private readonly string regularPath;

        private readonly string boldPath;

        private byte[] regularData;

        private byte[] boldData;

        private StandInFontResolver(IFontResolver next, string regularPath, string boldPath)
        {
            this.next = next;
            this.regularPath = regularPath;
            this.boldPath = boldPath;
        }

        /// <summary>
        /// Sets the resolver once (thread-safe) and returns the family name to draw with. When
        /// PDFsharp already uses another resolver that can no longer be replaced, this one is
        /// added as the fallback resolver, or else the other resolver's Arial is used.
        /// </summary>
        public static string Install()
        {
            lock (Sync)
            {
                if (installedFamily != null)
                {
                    return installedFamily;
                }

                IFontResolver current = GlobalFontSettings.FontResolver;
                if (current is StandInFontResolver)
                {
                    installedFamily = Family;
                    return installedFamily;
                }

                string[] files = FindFontFiles();
                if (files == null)
                {
                    if (current != null)
                    {
                        installedFamily = "Arial";
                        return installedFamily;
                    }

                    throw new InvalidOperationException(
                        "No TrueType font (.ttf) was found for the PDF; install one, e.g. the fonts-dejavu-core package.");
                }

                try
                {
                    GlobalFontSettings.FontResolver = new StandInFontResolver(current, files[0], files[1]);
                    installedFamily = Family;
                }
                catch (InvalidOperationException)
                {
                    installedFamily = "Arial";
                    try
                    {
                        if (GlobalFontSettings.FallbackFontResolver == null)
                        {
                            GlobalFontSettings.FallbackFontResolver = new StandInFontResolver(null, files[0], files[1]);
                            installedFamily = Family;
                        }
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }

                return installedFamily;
            }
        }

        /// <inheritdoc />
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            if (next != null && !string.Equals(familyName, Family, StringComparison.OrdinalIgnoreCase))
            {
                return next.ResolveTypeface(familyName, bold, italic);
            }

            bool haveBold = bold && boldPath != null;
            return new FontResolverInfo(haveBold ? BoldFace : RegularFace, bold && !haveBold, italic);
        }

        /// <inheritdoc />
        public byte[] GetFont(string faceName)
        {
            lock (Sync)
            {
                if (faceName == RegularFace)
                {
                    return regularData ?? (regularData = File.ReadAllBytes(regularPath));
                }

                if (faceName == BoldFace)
                {
                    return boldData ?? (boldData = File.ReadAllBytes(boldPath));
                }
            }

            return next?.GetFont(faceName);
        }

        /// <summary>Returns { regular, bold-or-null } font files, or null when there is none.</summary>
        private static string[] FindFontFiles()
        {
            var folders = new List<string>();
            if (OperatingSystem.IsWindows())
            {
                folders.Add(Environment.GetFolderPath(Environment.SpecialFolder.Fonts));
            }
            else
            {
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                folders.Add("/usr/share/fonts");
                folders.Add("/usr/local/share/fonts");
                folders.Add(Path.Combine(home, ".fonts"));
                folders.Add(Path.Combine(home, ".local/share/fonts"));
                folders.Add("/Library/Fonts");
                folders.Add("/System/Library/Fonts");
            }

            var files = new List<string>();
            foreach (string folder in folders.Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f)))
            {
                try
                {
                    var enumeration = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive };
                    files.AddRange(Directory.EnumerateFiles(folder, "*.ttf", enumeration));
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            foreach (string[] pair in Preferred)
            {
                string regular = files.FirstOrDefault(f => Path.GetFileName(f).Equals(pair[0], StringComparison.OrdinalIgnoreCase));
                if (regular != null)
                {
                    string bold = files.FirstOrDefault(f => Path.GetFileName(f).Equals(pair[1], StringComparison.OrdinalIgnoreCase));
                    return new[] { regular, bold };
                }
            }

            string any = files.OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
            return any == null ? null : new[] { any, null };
        }
    }
}

namespace Aspose.Words.Drawing
{
    /// <summary>Placeholder so that <c>using Aspose.Words.Drawing;</c> compiles; nothing in it is used.</summary>
    public static class AsposeWordsDrawingNamespace
    {
    }
}
