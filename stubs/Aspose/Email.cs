// Stand-in for Aspose.Email (paid; not used): MailMessage, SaveOptions and License.
// MIME/EML reading and writing hands on to MimeKit, reading an Outlook .msg to MsgKit's
// MSG-to-EML converter, and iCalendar text (VEVENT/VTODO) to Ical.Net. MHTML is written as a
// MIME message whose body is multipart/related with an HTML root, which the Aspose.Words
// stand-in (Document) reads back.
using System.Globalization;
using System.Text;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using MimeKit;
using MimeKit.Text;

namespace Aspose.Email
{
    /// <summary>
    /// Licence holder of the mail library. The stand-in needs no licence: any stream is
    /// accepted and nothing changes.
    /// </summary>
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

    /// <summary>Chooses the form <see cref="MailMessage.Save(string, SaveOptions)"/> writes.</summary>
    public abstract class SaveOptions
    {
        /// <summary>RFC 822 / MIME (.eml).</summary>
        public static EmlSaveOptions DefaultEml => new EmlSaveOptions();

        /// <summary>MHTML: a MIME message with an HTML body and its related parts.</summary>
        public static MhtSaveOptions DefaultMhtml => new MhtSaveOptions();
    }

    /// <summary>Save as RFC 822 / MIME (.eml).</summary>
    public class EmlSaveOptions : SaveOptions
    {
    }

    /// <summary>Save as MHTML.</summary>
    public class MhtSaveOptions : SaveOptions
    {
    }

    /// <summary>
    /// A mail message held as a MimeKit <see cref="MimeMessage"/>. <see cref="Load(Stream)"/>
    /// detects the content: an Outlook .msg (compound file), iCalendar text, or MIME.
    /// </summary>
    public class MailMessage : IDisposable
    {
        private static readonly byte[] CompoundFileSignature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

        private readonly MimeMessage mime;

        internal MailMessage(MimeMessage mime)
        {
            this.mime = mime ?? throw new ArgumentNullException(nameof(mime));
        }

        /// <summary>The MimeKit message behind this one.</summary>
        internal MimeMessage Mime => mime;

        /// <summary>The subject line.</summary>
        public string Subject
        {
            get => mime.Subject;
            set => mime.Subject = value ?? string.Empty;
        }

        /// <summary>
        /// Reads a message from <paramref name="stream"/> (from its current position): an Outlook
        /// .msg, an iCalendar text with a VEVENT or VTODO, or MIME/EML.
        /// </summary>
        public static MailMessage Load(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            byte[] data = buffer.ToArray();

            if (StartsWith(data, CompoundFileSignature))
            {
                return new MailMessage(FromMsg(data));
            }

            if (IsCalendarText(data))
            {
                return new MailMessage(CalendarMessage.FromICalendar(DecodeText(data)));
            }

            return new MailMessage(MimeMessage.Load(new MemoryStream(data)));
        }

        /// <summary>Reads a message from a file; see <see cref="Load(Stream)"/>.</summary>
        public static MailMessage Load(string fileName)
        {
            using (var file = File.OpenRead(StandInPath.Normalize(fileName)))
            {
                return Load(file);
            }
        }

        /// <summary>Writes the message to a file as EML (or MHTML when asked for).</summary>
        public void Save(string fileName, SaveOptions options)
        {
            using (var file = File.Create(StandInPath.Normalize(fileName)))
            {
                Save(file, options);
            }
        }

        /// <summary>Writes the message to <paramref name="stream"/> as EML or MHTML.</summary>
        public void Save(Stream stream, SaveOptions options)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            if (options is MhtSaveOptions)
            {
                // Not disposed: it shares its inline parts with this message.
                MimeMessage mhtml = ToMhtml();
                mhtml.WriteTo(FormatOptions.Default, stream);
            }
            else
            {
                mime.WriteTo(FormatOptions.Default, stream);
            }
        }

        /// <summary>Releases the MimeKit message.</summary>
        public void Dispose()
        {
            mime.Dispose();
        }

        private static MimeMessage FromMsg(byte[] data)
        {
            using (var msg = new MemoryStream(data))
            using (var eml = new MemoryStream())
            {
                MsgKit.Converter.ConvertMsgToEml(msg, eml);
                eml.Position = 0;
                return MimeMessage.Load(eml);
            }
        }

        /// <summary>
        /// Builds the MHTML form: the address, subject and date headers of the message and a
        /// multipart/related body whose root is the HTML body (or the text body as HTML),
        /// followed by the inline parts the HTML refers to.
        /// </summary>
        private MimeMessage ToMhtml()
        {
            var result = new MimeMessage();
            result.From.AddRange(mime.From);
            result.To.AddRange(mime.To);
            result.Cc.AddRange(mime.Cc);
            result.Subject = mime.Subject ?? string.Empty;
            result.Headers.Remove(HeaderId.MessageId);
            if (mime.Headers.Contains(HeaderId.Date))
            {
                result.Date = mime.Date;
            }
            else
            {
                result.Headers.Remove(HeaderId.Date);
            }

            string html = mime.HtmlBody;
            if (html == null)
            {
                html = HtmlText.FromText(mime.TextBody ?? string.Empty);
            }

            var related = new MultipartRelated();
            related.Add(new TextPart(TextFormat.Html) { Text = html });
            if (mime.HtmlBody != null)
            {
                foreach (MimePart part in mime.BodyParts.OfType<MimePart>())
                {
                    if (!string.IsNullOrEmpty(part.ContentId) && !(part is TextPart))
                    {
                        related.Add(part);
                    }
                }
            }

            result.Body = related;
            return result;
        }

        private static bool StartsWith(byte[] data, byte[] prefix)
        {
            if (data.Length < prefix.Length)
            {
                return false;
            }

            for (int i = 0; i < prefix.Length; i++)
            {
                if (data[i] != prefix[i])
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsCalendarText(byte[] data)
        {
            string head = DecodeText(data.Length > 512 ? data.AsSpan(0, 512).ToArray() : data);
            return head.TrimStart().StartsWith("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase);
        }

        private static string DecodeText(byte[] data)
        {
            using (var reader = new StreamReader(new MemoryStream(data), Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
            {
                return reader.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// Turns an iCalendar text into a readable mail message: the subject is the item's summary,
    /// the text body lists its times, place, state and description, and the calendar itself is
    /// attached as text/calendar.
    /// </summary>
    internal static class CalendarMessage
    {
        /// <summary>Builds the message for the first VEVENT (or else VTODO) in <paramref name="icalText"/>.</summary>
        public static MimeMessage FromICalendar(string icalText)
        {
            Ical.Net.Calendar calendar = Ical.Net.Calendar.Load(icalText);
            var lines = new List<string>();
            string summary;
            string description;
            string htmlDescription;
            string attachmentName;
            CalDateTime stamp;

            CalendarEvent ev = calendar?.Events.FirstOrDefault();
            Todo todo = calendar?.Todos.FirstOrDefault();
            if (ev != null)
            {
                summary = ev.Summary ?? string.Empty;
                description = ev.Description;
                htmlDescription = AltDescription(ev);
                stamp = ev.DtStamp;
                attachmentName = "event.ics";
                lines.Add("Subject: " + summary);
                AddLine(lines, "Location", ev.Location);
                AddLine(lines, "Start", Format(ev.DtStart));
                AddLine(lines, "End", Format(ev.DtEnd));
                if (ev.IsAllDay)
                {
                    lines.Add("All day event: Yes");
                }

                if (ev.RecurrenceRule != null)
                {
                    AddLine(lines, "Recurrence", ev.RecurrenceRule.ToString());
                }

                AddCommon(lines, ev);
            }
            else if (todo != null)
            {
                summary = todo.Summary ?? string.Empty;
                description = todo.Description;
                htmlDescription = AltDescription(todo);
                stamp = todo.DtStamp;
                attachmentName = "task.ics";
                lines.Add("Subject: " + summary);
                AddLine(lines, "Status", TaskStatusText(todo.Status));
                lines.Add("% Complete: " + todo.PercentComplete.ToString(CultureInfo.InvariantCulture) + "%");
                AddLine(lines, "Start date", Format(todo.DtStart));
                AddLine(lines, "Due date", Format(todo.Due));
                AddLine(lines, "Date completed", Format(todo.Completed));
                AddCommon(lines, todo);
            }
            else
            {
                throw new FormatException("The iCalendar text holds no VEVENT or VTODO.");
            }

            var text = new StringBuilder();
            foreach (string line in lines)
            {
                text.Append(line).Append("\r\n");
            }

            string body = !string.IsNullOrEmpty(description) ? description : HtmlText.ToText(htmlDescription);
            if (!string.IsNullOrEmpty(body))
            {
                text.Append("\r\n").Append(body.Replace("\r\n", "\n").Replace("\n", "\r\n"));
            }

            var message = new MimeMessage();
            message.Subject = summary;
            if (stamp != null)
            {
                message.Date = new DateTimeOffset(stamp.AsUtc, TimeSpan.Zero);
            }

            var textPart = new TextPart(TextFormat.Plain) { Text = text.ToString() };
            var calendarPart = new TextPart("calendar") { Text = icalText };
            calendarPart.ContentType.Charset = "utf-8";
            calendarPart.ContentType.Parameters.Add("method", "PUBLISH");
            calendarPart.ContentDisposition = new ContentDisposition(ContentDisposition.Attachment) { FileName = attachmentName };
            calendarPart.ContentTransferEncoding = ContentEncoding.Base64;

            var mixed = new Multipart("mixed");
            mixed.Add(textPart);
            mixed.Add(calendarPart);
            message.Body = mixed;
            return message;
        }

        private static void AddCommon(List<string> lines, RecurringComponent item)
        {
            Alarm alarm = item.Alarms.FirstOrDefault();
            if (alarm?.Trigger != null)
            {
                if (alarm.Trigger.Duration.HasValue)
                {
                    TimeSpan before = alarm.Trigger.Duration.Value.ToTimeSpanUnspecified().Negate();
                    lines.Add("Reminder: " + ((int)before.TotalMinutes).ToString(CultureInfo.InvariantCulture) + " minutes before start");
                }
                else if (alarm.Trigger.DateTime != null)
                {
                    lines.Add("Reminder: " + Format(alarm.Trigger.DateTime));
                }
            }

            if (item.Categories != null && item.Categories.Count > 0)
            {
                lines.Add("Categories: " + string.Join(", ", item.Categories));
            }

            if (!string.IsNullOrEmpty(item.Class) && !item.Class.Equals("PUBLIC", StringComparison.OrdinalIgnoreCase))
            {
                lines.Add("Sensitivity: " + CultureInfo.InvariantCulture.TextInfo.ToTitleCase(item.Class.ToLowerInvariant()));
            }
        }

        private static string AltDescription(RecurringComponent item)
        {
            return item.Properties.FirstOrDefault(p => p.Name.Equals("X-ALT-DESC", StringComparison.OrdinalIgnoreCase))?.Value?.ToString();
        }

        private static void AddLine(List<string> lines, string label, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                lines.Add(label + ": " + value);
            }
        }

        private static string Format(CalDateTime value)
        {
            if (value == null)
            {
                return null;
            }

            if (!value.HasTime)
            {
                return value.Value.ToString("dddd, d MMMM yyyy", CultureInfo.InvariantCulture);
            }

            string text = value.Value.ToString("dddd, d MMMM yyyy HH:mm", CultureInfo.InvariantCulture);
            if (value.IsUtc)
            {
                text += " UTC";
            }
            else if (!string.IsNullOrEmpty(value.TzId))
            {
                text += " (" + value.TzId + ")";
            }

            return text;
        }

        private static string TaskStatusText(string status)
        {
            switch ((status ?? string.Empty).ToUpperInvariant())
            {
                case "COMPLETED":
                    return "Completed";
                case "IN-PROCESS":
                    return "In Progress";
                case "CANCELLED":
                    return "Cancelled";
                case "NEEDS-ACTION":
                    return "Not Started";
                default:
                    return status;
            }
        }
    }
}

namespace Aspose.Email.Options
{
    /// <summary>Placeholder so that <c>using Aspose.Email.Options;</c> compiles; nothing in it is used.</summary>
    public static class AsposeEmailOptionsNamespace
    {
    }
}

namespace Aspose.Email.Mime
{
    /// <summary>Placeholder so that <c>using Aspose.Email.Mime;</c> compiles; nothing in it is used.</summary>
    public static class AsposeEmailMimeNamespace
    {
    }
}

namespace Aspose.Email.Clients.Imap
{
    /// <summary>Placeholder so that <c>using Aspose.Email.Clients.Imap;</c> compiles; nothing in it is used.</summary>
    public static class AsposeEmailImapNamespace
    {
    }
}
