// Stand-in for Aspose.Email.Mapi (paid; not used): the enums and property tag the callers use,
// the common item base, and MapiMessage. A MapiMessage takes its fields from the MimeKit
// message of a MailMessage and is written as an Outlook .msg by MsgKit (subject, sender,
// To/Cc/Bcc, text and HTML body, attachments, sent date, categories).
using MimeKit;
using Aspose.Email.Storage.Pst;

namespace Aspose.Email.Mapi
{
    /// <summary>The form of a message body.</summary>
    public enum BodyContentType
    {
        PlainText = 0,
        Html = 1,
        Rtf = 2
    }

    /// <summary>The role of a recipient.</summary>
    public enum MapiRecipientType
    {
        MAPI_ORIG = 0,
        MAPI_TO = 1,
        MAPI_CC = 2,
        MAPI_BCC = 3
    }

    /// <summary>File forms of <see cref="MapiContact.Save(string, ContactSaveFormat)"/>.</summary>
    public enum ContactSaveFormat
    {
        VCard,
        Msg
    }

    /// <summary>File forms of <see cref="MapiTask.Save(string, TaskSaveFormat)"/>.</summary>
    public enum TaskSaveFormat
    {
        Msg,
        VTodo
    }

    /// <summary>The state of a task.</summary>
    public enum MapiTaskStatus
    {
        NotStarted = 0,
        InProgress = 1,
        Complete = 2,
        Waiting = 3,
        Deferred = 4
    }

    /// <summary>Whether an assigned task was accepted.</summary>
    public enum MapiTaskAcceptanceState
    {
        NotAssigned = 0,
        Unknown = 1,
        Accepted = 2,
        Declined = 3
    }

    /// <summary>How a recurrence ends.</summary>
    public enum MapiCalendarRecurrenceEndType
    {
        None = 0,
        EndAfterDate = 0x2021,
        EndAfterNOccurrences = 0x2022,
        NeverEnd = 0x2023
    }

    /// <summary>MAPI property tags the callers name.</summary>
    public static class MapiPropertyTag
    {
        /// <summary>Display name, Unicode string.</summary>
        public const long PR_DISPLAY_NAME_W = 0x3001001F;
    }

    /// <summary>A MAPI property: a tag and its raw value.</summary>
    public class MapiProperty
    {
        /// <summary>Creates a property from its tag and raw bytes (strings: UTF-16LE).</summary>
        public MapiProperty(long tag, byte[] data)
        {
            Tag = tag;
            Data = data ?? Array.Empty<byte>();
        }

        internal long Tag { get; }

        internal byte[] Data { get; }
    }

    /// <summary>An item that can be stored in a folder of a <see cref="PersonalStorage"/>.</summary>
    public interface IMapiMessageItem
    {
    }

    /// <summary>Fields shared by messages, contacts, appointments and tasks.</summary>
    public abstract class MapiMessageItemBase : IMapiMessageItem
    {
        /// <summary>The MAPI message class, e.g. IPM.Note or IPM.Contact.</summary>
        public string MessageClass { get; set; }

        /// <summary>The subject (for contacts the display name, for appointments the summary).</summary>
        public string Subject { get; set; }

        /// <summary>The plain-text body.</summary>
        public string Body { get; set; }

        /// <summary>The categories (Outlook keywords).</summary>
        public string[] Categories { get; set; } = Array.Empty<string>();

        /// <summary>The sensitivity (normal, personal, private, confidential).</summary>
        public MapiSensitivity Sensitivity { get; set; }

        /// <summary>Name the item's file gets in a stand-in PST (before making it safe and unique).</summary>
        internal virtual string StoredName => Subject;

        /// <summary>File name extension of the item as stored in a stand-in PST.</summary>
        internal virtual string StoredExtension => ".msg";

        /// <summary>Writes the item in its stored form (see <see cref="StoredExtension"/>).</summary>
        internal abstract void WriteStored(Stream stream);
    }

    /// <summary>An attachment of a <see cref="MapiMessage"/>.</summary>
    public class MapiAttachment
    {
        internal MapiAttachment(string displayName, string mimeTag, byte[] binaryData, string contentId, bool isInline)
        {
            DisplayName = displayName;
            MimeTag = mimeTag;
            BinaryData = binaryData;
            ContentId = contentId;
            IsInline = isInline;
        }

        /// <summary>The decoded content.</summary>
        public byte[] BinaryData { get; }

        /// <summary>The file name.</summary>
        public string DisplayName { get; }

        /// <summary>The MIME type, e.g. image/png.</summary>
        public string MimeTag { get; }

        internal string ContentId { get; }

        internal bool IsInline { get; }
    }

    /// <summary>A recipient of a <see cref="MapiMessage"/>.</summary>
    public class MapiRecipient
    {
        internal MapiRecipient(MapiRecipientType recipientType, string displayName, string emailAddress)
        {
            RecipientType = recipientType;
            DisplayName = displayName;
            EmailAddress = emailAddress;
        }

        /// <summary>To, Cc or Bcc.</summary>
        public MapiRecipientType RecipientType { get; }

        /// <summary>The display name (the address when the message gives no name).</summary>
        public string DisplayName { get; }

        /// <summary>The SMTP address.</summary>
        public string EmailAddress { get; }
    }

    /// <summary>
    /// An Outlook-style message made from a <see cref="MailMessage"/>. All fields are copied
    /// when it is made, so the MailMessage may be disposed afterwards.
    /// </summary>
    public class MapiMessage : MapiMessageItemBase
    {
        private readonly List<MapiRecipient> recipients = new List<MapiRecipient>();

        private readonly List<MapiAttachment> attachments = new List<MapiAttachment>();

        private string internetMessageId;

        private MapiMessage()
        {
            MessageClass = "IPM.Note";
        }

        /// <summary>The sent date (UTC), or <see cref="DateTime.MinValue"/> when the message has none.</summary>
        public DateTime DeliveryTime { get; private set; } = DateTime.MinValue;

        /// <summary>Html when the message has an HTML body, else PlainText.</summary>
        public BodyContentType BodyType { get; private set; }

        /// <summary>The HTML body, or null.</summary>
        public string BodyHtml { get; private set; }

        /// <summary>The sender's display name.</summary>
        public string SenderName { get; private set; }

        /// <summary>The sender's address.</summary>
        public string SenderEmailAddress { get; private set; }

        /// <summary>The To, Cc and Bcc recipients.</summary>
        public IEnumerable<MapiRecipient> Recipients => recipients;

        /// <summary>The attachments, inline images included.</summary>
        public IEnumerable<MapiAttachment> Attachments => attachments;

        /// <summary>Makes a MAPI message from the fields of <paramref name="message"/>.</summary>
        public static MapiMessage FromMailMessage(MailMessage message)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            MimeMessage mime = message.Mime;
            var result = new MapiMessage();
            result.Subject = mime.Subject ?? string.Empty;
            result.BodyHtml = mime.HtmlBody;
            result.BodyType = mime.HtmlBody != null ? BodyContentType.Html : BodyContentType.PlainText;
            result.Body = mime.TextBody ?? (mime.HtmlBody != null ? HtmlText.ToText(mime.HtmlBody) : string.Empty);
            result.internetMessageId = mime.MessageId;

            if (mime.Headers.Contains(HeaderId.Date))
            {
                result.DeliveryTime = mime.Date.UtcDateTime;
            }

            MailboxAddress sender = mime.From.Mailboxes.FirstOrDefault() ?? mime.Sender;
            if (sender != null)
            {
                result.SenderName = string.IsNullOrEmpty(sender.Name) ? sender.Address : sender.Name;
                result.SenderEmailAddress = sender.Address;
            }

            AddRecipients(result.recipients, mime.To, MapiRecipientType.MAPI_TO);
            AddRecipients(result.recipients, mime.Cc, MapiRecipientType.MAPI_CC);
            AddRecipients(result.recipients, mime.Bcc, MapiRecipientType.MAPI_BCC);

            // Exchange gives the Outlook categories in the Keywords header.
            result.Categories = mime.Headers
                .Where(h => h.Id == HeaderId.Keywords)
                .SelectMany(h => h.Value.Split(','))
                .Select(k => k.Trim())
                .Where(k => k.Length > 0)
                .ToArray();

            CollectAttachments(mime, result.attachments);
            return result;
        }

        /// <summary>Writes the message as an Outlook .msg file.</summary>
        public void Save(string fileName)
        {
            using (var file = File.Create(StandInPath.Normalize(fileName)))
            {
                WriteStored(file);
            }
        }

        /// <summary>Writes the message as .msg through MsgKit.</summary>
        internal override void WriteStored(Stream stream)
        {
            var sender = new MsgKit.Sender(SenderEmailAddress ?? string.Empty, SenderName ?? string.Empty);
            using (var email = new MsgKit.Email(sender, Subject ?? string.Empty))
            {
                foreach (MapiRecipient recipient in recipients)
                {
                    string address = recipient.EmailAddress ?? string.Empty;
                    string name = recipient.DisplayName ?? address;
                    switch (recipient.RecipientType)
                    {
                        case MapiRecipientType.MAPI_CC:
                            email.Recipients.AddCc(address, name);
                            break;
                        case MapiRecipientType.MAPI_BCC:
                            email.Recipients.AddBcc(address, name);
                            break;
                        default:
                            email.Recipients.AddTo(address, name);
                            break;
                    }
                }

                email.BodyText = Body ?? string.Empty;
                if (BodyHtml != null)
                {
                    email.BodyHtml = BodyHtml;
                }

                if (DeliveryTime != DateTime.MinValue)
                {
                    email.SentOn = DeliveryTime;
                    email.ReceivedOn = DeliveryTime;
                }

                if (!string.IsNullOrEmpty(internetMessageId))
                {
                    email.InternetMessageId = "<" + internetMessageId + ">";
                }

                MsgItems.AddAttachments(email, attachments);
                MsgItems.AddCategories(email, Categories);
                MsgItems.AddSensitivity(email, Sensitivity);
                email.Save(stream);
            }
        }

        private static void AddRecipients(List<MapiRecipient> list, InternetAddressList addresses, MapiRecipientType type)
        {
            foreach (MailboxAddress mailbox in addresses.Mailboxes)
            {
                string name = string.IsNullOrEmpty(mailbox.Name) ? mailbox.Address : mailbox.Name;
                list.Add(new MapiRecipient(type, name, mailbox.Address));
            }
        }

        /// <summary>
        /// Every part that is not the message's text or HTML body becomes an attachment; parts with
        /// a Content-Id that are not marked as attachments are kept as inline.
        /// </summary>
        private static void CollectAttachments(MimeMessage mime, List<MapiAttachment> list)
        {
            int count = 0;
            foreach (MimeEntity entity in mime.BodyParts)
            {
                count++;
                if (entity is MessagePart messagePart)
                {
                    using (var buffer = new MemoryStream())
                    {
                        messagePart.Message?.WriteTo(buffer);
                        string name = messagePart.ContentDisposition?.FileName
                            ?? SafeName.Make(messagePart.Message?.Subject, "message") + ".eml";
                        list.Add(new MapiAttachment(name, "message/rfc822", buffer.ToArray(), null, false));
                    }

                    continue;
                }

                if (!(entity is MimePart part))
                {
                    continue;
                }

                if (!part.IsAttachment && part is TextPart text && (text.IsPlain || text.IsHtml))
                {
                    continue;
                }

                byte[] data;
                using (var buffer = new MemoryStream())
                {
                    part.Content?.DecodeTo(buffer);
                    data = buffer.ToArray();
                }

                string mimeType = part.ContentType.MimeType;
                string fileName = part.FileName;
                if (string.IsNullOrEmpty(fileName))
                {
                    MimeTypes.TryGetExtension(mimeType, out string extension);
                    fileName = "attachment" + count.ToString(System.Globalization.CultureInfo.InvariantCulture) + (extension ?? ".bin");
                }

                bool inline = !part.IsAttachment && !string.IsNullOrEmpty(part.ContentId);
                list.Add(new MapiAttachment(fileName, mimeType, data, part.ContentId, inline));
            }
        }
    }

    /// <summary>MsgKit helpers shared by the item types.</summary>
    internal static class MsgItems
    {
        /// <summary>The empty sender MsgKit needs for items that have none (contacts, appointments, tasks).</summary>
        public static MsgKit.Sender NoSender() => new MsgKit.Sender(string.Empty, string.Empty);

        /// <summary>Adds the attachments; repeated file names get " (2)", " (3)" ... as MsgKit refuses duplicates.</summary>
        public static void AddAttachments(MsgKit.Email email, IEnumerable<MapiAttachment> attachments)
        {
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (MapiAttachment attachment in attachments)
            {
                string name = SafeName.Make(attachment.DisplayName, "attachment", 200);
                string stem = Path.GetFileNameWithoutExtension(name);
                string extension = Path.GetExtension(name);
                for (int i = 2; !used.Add(name); i++)
                {
                    name = stem + " (" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")" + extension;
                }

                var content = new MemoryStream(attachment.BinaryData ?? Array.Empty<byte>());
                email.Attachments.Add(content, name, -1, attachment.IsInline, attachment.ContentId ?? string.Empty);
            }
        }

        /// <summary>Writes the categories as Outlook keywords.</summary>
        public static void AddCategories(MsgKit.Message message, string[] categories)
        {
            string[] values = categories?.Where(c => !string.IsNullOrWhiteSpace(c)).ToArray();
            if (values != null && values.Length > 0)
            {
                message.AddProperty(MsgKit.NamedPropertyTags.PidNameKeywords, values);
            }
        }

        /// <summary>Writes the sensitivity when it is not normal.</summary>
        public static void AddSensitivity(MsgKit.Message message, MapiSensitivity sensitivity)
        {
            if (sensitivity != MapiSensitivity.None)
            {
                message.AddProperty(MsgKit.PropertyTags.PR_SENSITIVITY, (int)sensitivity);
            }
        }

        /// <summary>A date for MsgKit, or null for <see cref="DateTime.MinValue"/>.</summary>
        public static DateTime? Date(DateTime value)
        {
            return value == DateTime.MinValue || value.Year < 1601 ? (DateTime?)null : value;
        }
    }
}
