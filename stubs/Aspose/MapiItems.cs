// Stand-in for Aspose.Email.Mapi (paid; not used): contacts, appointments and tasks.
// MapiContact writes vCard 3.0 itself and .msg through MsgKit's Contact. MapiCalendar writes
// iCalendar (VEVENT) through Ical.Net, and .msg through MsgKit's Appointment when stored in a
// stand-in PST (recurrence is then kept only as text: MsgKit has no recurrence writer).
// MapiTask writes .msg through MsgKit's Task and VTODO through Ical.Net.
using System.Globalization;
using System.Text;
using Aspose.Email.Storage.Pst;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using Ical.Net.Serialization;

namespace Aspose.Email.Mapi
{
    // ---- contacts

    /// <summary>The name fields of a contact.</summary>
    public class MapiContactNamePropertySet
    {
        /// <summary>First name.</summary>
        public string GivenName { get; set; }

        /// <summary>Last name.</summary>
        public string Surname { get; set; }

        /// <summary>Full name as shown.</summary>
        public string DisplayName { get; set; }
    }

    /// <summary>One e-mail address of a contact.</summary>
    public class MapiContactElectronicAddress
    {
        /// <summary>Creates the address entry.</summary>
        public MapiContactElectronicAddress(string emailAddress)
        {
            EmailAddress = emailAddress;
        }

        /// <summary>
        /// In this stub EmailAddress is internal and read-only, so code outside the library can
        /// neither read nor change it; in Aspose.Email, MapiContactElectronicAddress exposes
        /// EmailAddress as a public property that can be read and set.
        /// </summary>
        internal string EmailAddress { get; }
    }

    /// <summary>The three e-mail addresses of a contact.</summary>
    public class MapiContactElectronicAddressPropertySet
    {
        /// <summary>First e-mail address.</summary>
        public MapiContactElectronicAddress Email1 { get; set; }

        /// <summary>Second e-mail address.</summary>
        public MapiContactElectronicAddress Email2 { get; set; }

        /// <summary>Third e-mail address.</summary>
        public MapiContactElectronicAddress Email3 { get; set; }

        internal IEnumerable<string> All()
        {
            return new[] { Email1, Email2, Email3 }
                .Where(e => !string.IsNullOrWhiteSpace(e?.EmailAddress))
                .Select(e => e.EmailAddress);
        }
    }

    /// <summary>The telephone numbers of a contact.</summary>
    public class MapiContactTelephonePropertySet
    {
        /// <summary>Mobile phone.</summary>
        public string MobileTelephoneNumber { get; set; }

        /// <summary>Business phone.</summary>
        public string BusinessTelephoneNumber { get; set; }

        /// <summary>Second business phone.</summary>
        public string Business2TelephoneNumber { get; set; }

        /// <summary>Home phone.</summary>
        public string HomeTelephoneNumber { get; set; }
    }

    /// <summary>The dates of a contact.</summary>
    public class MapiContactEventPropertySet
    {
        /// <summary>Birthday; <see cref="DateTime.MinValue"/> when unknown.</summary>
        public DateTime Birthday { get; set; } = DateTime.MinValue;
    }

    /// <summary>A postal address of a contact.</summary>
    public class MapiContactPhysicalAddress
    {
        /// <summary>Creates an empty address.</summary>
        public MapiContactPhysicalAddress()
        {
        }

        /// <summary>Street.</summary>
        public string Street { get; set; }

        /// <summary>City.</summary>
        public string City { get; set; }

        /// <summary>State or province.</summary>
        public string StateOrProvince { get; set; }

        /// <summary>Postal code.</summary>
        public string PostalCode { get; set; }

        /// <summary>Country or region.</summary>
        public string Country { get; set; }

        internal bool IsEmpty =>
            string.IsNullOrWhiteSpace(Street) && string.IsNullOrWhiteSpace(City) && string.IsNullOrWhiteSpace(StateOrProvince)
            && string.IsNullOrWhiteSpace(PostalCode) && string.IsNullOrWhiteSpace(Country);
    }

    /// <summary>The home and work addresses of a contact.</summary>
    public class MapiContactPhysicalAddressPropertySet
    {
        /// <summary>Home address.</summary>
        public MapiContactPhysicalAddress HomeAddress { get; set; }

        /// <summary>Work address.</summary>
        public MapiContactPhysicalAddress WorkAddress { get; set; }
    }

    /// <summary>A contact; saved as vCard 3.0 or as an Outlook .msg.</summary>
    public sealed class MapiContact : MapiMessageItemBase
    {
        /// <summary>
        /// Only the constructor sets the company name, and it is kept in this private field.
        /// Aspose.Email keeps it in the contact's ProfessionalInfo.CompanyName property, which this
        /// stub does not offer.
        /// </summary>
        private string companyName;

        /// <summary>Creates an empty contact.</summary>
        public MapiContact()
        {
            MessageClass = "IPM.Contact";
        }

        /// <summary>Creates a contact with a display name, an e-mail address and a company name.</summary>
        public MapiContact(string displayName, string electronicAddress, string companyName)
            : this()
        {
            NameInfo.DisplayName = displayName;
            if (!string.IsNullOrEmpty(electronicAddress))
            {
                ElectronicAddresses.Email1 = new MapiContactElectronicAddress(electronicAddress);
            }

            this.companyName = companyName;
        }

        /// <summary>Name fields (never null).</summary>
        public MapiContactNamePropertySet NameInfo { get; } = new MapiContactNamePropertySet();

        /// <summary>E-mail addresses (never null).</summary>
        public MapiContactElectronicAddressPropertySet ElectronicAddresses { get; } = new MapiContactElectronicAddressPropertySet();

        /// <summary>Telephone numbers (never null).</summary>
        public MapiContactTelephonePropertySet Telephones { get; } = new MapiContactTelephonePropertySet();

        /// <summary>Dates (never null).</summary>
        public MapiContactEventPropertySet Events { get; } = new MapiContactEventPropertySet();

        /// <summary>Postal addresses (never null).</summary>
        public MapiContactPhysicalAddressPropertySet PhysicalAddresses { get; } = new MapiContactPhysicalAddressPropertySet();

        /// <summary>Writes the contact as a vCard 3.0 text file or as an Outlook .msg.</summary>
        public void Save(string fileName, ContactSaveFormat format)
        {
            using (var file = File.Create(StandInPath.Normalize(fileName)))
            {
                if (format == ContactSaveFormat.VCard)
                {
                    byte[] text = new UTF8Encoding(false).GetBytes(ToVCard());
                    file.Write(text, 0, text.Length);
                }
                else
                {
                    WriteStored(file);
                }
            }
        }

        internal override string StoredName => ResolvedDisplayName();

        /// <summary>Writes the contact as .msg through MsgKit.</summary>
        internal override void WriteStored(Stream stream)
        {
            string displayName = ResolvedDisplayName();
            using (var contact = new MsgKit.Contact(MsgItems.NoSender(), displayName))
            {
                contact.GivenName = NameInfo.GivenName ?? string.Empty;
                contact.SurName = NameInfo.Surname ?? string.Empty;
                contact.FileUnder = displayName;
                string[] emails = ElectronicAddresses.All().ToArray();
                if (emails.Length > 0)
                {
                    contact.Email1 = new MsgKit.Address(emails[0], displayName);
                }

                if (emails.Length > 1)
                {
                    contact.Email2 = new MsgKit.Address(emails[1], displayName);
                }

                if (emails.Length > 2)
                {
                    contact.Email3 = new MsgKit.Address(emails[2], displayName);
                }

                if (!string.IsNullOrEmpty(Telephones.MobileTelephoneNumber))
                {
                    contact.MobileTelephoneNumber = Telephones.MobileTelephoneNumber;
                }

                if (!string.IsNullOrEmpty(Telephones.BusinessTelephoneNumber))
                {
                    contact.OfficeTelephoneNumber = Telephones.BusinessTelephoneNumber;
                }

                if (!string.IsNullOrEmpty(Telephones.Business2TelephoneNumber))
                {
                    contact.AddProperty(MsgKit.PropertyTags.PR_BUSINESS2_TELEPHONE_NUMBER_W, Telephones.Business2TelephoneNumber);
                }

                MapiContactPhysicalAddress home = PhysicalAddresses.HomeAddress;
                if (!string.IsNullOrEmpty(Telephones.HomeTelephoneNumber) || (home != null && !home.IsEmpty))
                {
                    contact.Home = new MsgKit.ContactHome
                    {
                        TelephoneNumber = Telephones.HomeTelephoneNumber,
                        Street = home?.Street,
                        City = home?.City,
                        State = home?.StateOrProvince,
                        PostalCode = home?.PostalCode,
                        Country = home?.Country
                    };
                }

                MapiContactPhysicalAddress work = PhysicalAddresses.WorkAddress;
                if (work != null && !work.IsEmpty)
                {
                    contact.Business = new MsgKit.ContactBusiness
                    {
                        Street = work.Street,
                        City = work.City,
                        State = work.StateOrProvince,
                        PostalCode = work.PostalCode,
                        Country = work.Country
                    };
                    contact.Work = new MsgKit.ContactWork
                    {
                        Street = work.Street,
                        City = work.City,
                        PostalCode = work.PostalCode,
                        Country = work.Country
                    };
                }

                DateTime? birthday = MsgItems.Date(Events.Birthday);
                if (birthday.HasValue)
                {
                    contact.BirthDay = birthday;
                }

                if (!string.IsNullOrEmpty(companyName))
                {
                    contact.AddProperty(MsgKit.PropertyTags.PR_COMPANY_NAME_W, companyName);
                }

                contact.BodyText = Body ?? string.Empty;
                MsgItems.AddCategories(contact, Categories);
                MsgItems.AddSensitivity(contact, Sensitivity);
                contact.Save(stream);
            }
        }

        private string ResolvedDisplayName()
        {
            if (!string.IsNullOrWhiteSpace(NameInfo.DisplayName))
            {
                return NameInfo.DisplayName;
            }

            string name = ((NameInfo.GivenName ?? string.Empty) + " " + (NameInfo.Surname ?? string.Empty)).Trim();
            if (name.Length > 0)
            {
                return name;
            }

            return ElectronicAddresses.All().FirstOrDefault() ?? Subject ?? string.Empty;
        }

        /// <summary>The contact as vCard 3.0 text (RFC 2426), lines folded at 75 octets.</summary>
        private string ToVCard()
        {
            var lines = new List<string>();
            lines.Add("BEGIN:VCARD");
            lines.Add("VERSION:3.0");
            lines.Add("N:" + Escape(NameInfo.Surname) + ";" + Escape(NameInfo.GivenName) + ";;;");
            lines.Add("FN:" + Escape(ResolvedDisplayName()));
            if (!string.IsNullOrEmpty(companyName))
            {
                lines.Add("ORG:" + Escape(companyName));
            }

            bool first = true;
            foreach (string email in ElectronicAddresses.All())
            {
                lines.Add((first ? "EMAIL;TYPE=INTERNET,PREF:" : "EMAIL;TYPE=INTERNET:") + Escape(email));
                first = false;
            }

            AddPhone(lines, "CELL,VOICE", Telephones.MobileTelephoneNumber);
            AddPhone(lines, "WORK,VOICE", Telephones.BusinessTelephoneNumber);
            AddPhone(lines, "WORK,VOICE", Telephones.Business2TelephoneNumber);
            AddPhone(lines, "HOME,VOICE", Telephones.HomeTelephoneNumber);
            AddAddress(lines, "WORK", PhysicalAddresses.WorkAddress);
            AddAddress(lines, "HOME", PhysicalAddresses.HomeAddress);

            DateTime? birthday = MsgItems.Date(Events.Birthday);
            if (birthday.HasValue)
            {
                lines.Add("BDAY:" + birthday.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }

            if (Categories != null && Categories.Length > 0)
            {
                lines.Add("CATEGORIES:" + string.Join(",", Categories.Select(Escape)));
            }

            if (!string.IsNullOrEmpty(Body))
            {
                lines.Add("NOTE:" + Escape(Body));
            }

            lines.Add("END:VCARD");

            var sb = new StringBuilder();
            foreach (string line in lines)
            {
                Fold(sb, line);
            }

            return sb.ToString();
        }

        private static void AddPhone(List<string> lines, string type, string number)
        {
            if (!string.IsNullOrWhiteSpace(number))
            {
                lines.Add("TEL;TYPE=" + type + ":" + Escape(number));
            }
        }

        private static void AddAddress(List<string> lines, string type, MapiContactPhysicalAddress address)
        {
            if (address != null && !address.IsEmpty)
            {
                lines.Add("ADR;TYPE=" + type + ":;;" + Escape(address.Street) + ";" + Escape(address.City) + ";"
                    + Escape(address.StateOrProvince) + ";" + Escape(address.PostalCode) + ";" + Escape(address.Country));
            }
        }

        private static string Escape(string value)
        {
            return (value ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace(";", "\\;")
                .Replace(",", "\\,")
                .Replace("\r\n", "\\n")
                .Replace("\n", "\\n")
                .Replace("\r", "\\n");
        }

        /// <summary>Appends <paramref name="line"/> folded to 75 UTF-8 octets per physical line, with CRLF.</summary>
        private static void Fold(StringBuilder sb, string line)
        {
            int octets = 0;
            foreach (Rune rune in line.EnumerateRunes())
            {
                int size = rune.Utf8SequenceLength;
                if (octets + size > 75)
                {
                    sb.Append("\r\n ");
                    octets = 1;
                }

                sb.Append(rune.ToString());
                octets += size;
            }

            sb.Append("\r\n");
        }
    }

    // ---- calendar

    /// <summary>How an appointment repeats.</summary>
    public abstract class MapiCalendarRecurrencePattern
    {
        /// <summary>Interval: every n days, weeks or months.</summary>
        public uint Period { get; set; }

        /// <summary>First day of the recurrence.</summary>
        public DateTime StartDate { get; set; }

        /// <summary>Last day of the recurrence (with <see cref="MapiCalendarRecurrenceEndType.EndAfterDate"/>).</summary>
        public DateTime EndDate { get; set; }

        /// <summary>Number of occurrences (with <see cref="MapiCalendarRecurrenceEndType.EndAfterNOccurrences"/>).</summary>
        public uint OccurrenceCount { get; set; }

        /// <summary>How the recurrence ends.</summary>
        public MapiCalendarRecurrenceEndType EndType { get; set; }

        internal abstract Ical.Net.FrequencyType Frequency { get; }
    }

    /// <summary>Repeats every <see cref="MapiCalendarRecurrencePattern.Period"/> days.</summary>
    public sealed class MapiCalendarDailyRecurrencePattern : MapiCalendarRecurrencePattern
    {
        internal override Ical.Net.FrequencyType Frequency => Ical.Net.FrequencyType.Daily;
    }

    /// <summary>Repeats every <see cref="MapiCalendarRecurrencePattern.Period"/> weeks on the start's weekday.</summary>
    public sealed class MapiCalendarWeeklyRecurrencePattern : MapiCalendarRecurrencePattern
    {
        internal override Ical.Net.FrequencyType Frequency => Ical.Net.FrequencyType.Weekly;
    }

    /// <summary>Repeats every <see cref="MapiCalendarRecurrencePattern.Period"/> months on the start's day.</summary>
    public sealed class MapiCalendarMonthlyRecurrencePattern : MapiCalendarRecurrencePattern
    {
        internal override Ical.Net.FrequencyType Frequency => Ical.Net.FrequencyType.Monthly;
    }

    /// <summary>The recurrence of an appointment.</summary>
    public sealed class MapiCalendarEventRecurrence
    {
        /// <summary>The pattern (daily, weekly or monthly).</summary>
        public MapiCalendarRecurrencePattern RecurrencePattern { get; set; }
    }

    /// <summary>An appointment; saved as iCalendar text.</summary>
    public sealed class MapiCalendar : MapiMessageItemBase
    {
        /// <summary>
        /// Location, start and end are fixed by the constructor and private in this stub.
        /// Aspose.Email's MapiCalendar exposes Location, StartDate and EndDate as public properties
        /// that can be read and set after construction.
        /// </summary>
        private readonly string location;

        private readonly DateTime startDate;

        private readonly DateTime endDate;

        private string bodyHtml;

        /// <summary>Creates an appointment.</summary>
        public MapiCalendar(string location, string summary, string description, DateTime startDate, DateTime endDate)
        {
            MessageClass = "IPM.Appointment";
            this.location = location;
            Subject = summary;
            Body = description;
            this.startDate = startDate;
            this.endDate = endDate;
        }

        /// <summary>True for an all-day event (dates only).</summary>
        public bool IsAllDay { get; set; }

        /// <summary>True when a reminder is set.</summary>
        public bool ReminderSet { get; set; }

        /// <summary>Reminder, in minutes before the start.</summary>
        public int ReminderDelta { get; set; }

        /// <summary>The recurrence, or null.</summary>
        public MapiCalendarEventRecurrence Recurrence { get; set; }

        /// <summary>Sets the body; an HTML body is kept as HTML and as its text.</summary>
        public void SetBodyContent(string content, BodyContentType contentType)
        {
            if (contentType == BodyContentType.Html)
            {
                bodyHtml = content;
                Body = HtmlText.ToText(content);
            }
            else
            {
                bodyHtml = null;
                Body = content;
            }
        }

        /// <summary>Writes the appointment as iCalendar text (whatever the file name's extension).</summary>
        public void Save(string fileName)
        {
            using (var file = File.Create(StandInPath.Normalize(fileName)))
            {
                Save(file);
            }
        }

        /// <summary>Writes the appointment as iCalendar text (UTF-8).</summary>
        public void Save(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            byte[] text = new UTF8Encoding(false).GetBytes(ToICalendar());
            stream.Write(text, 0, text.Length);
        }

        /// <summary>Writes the appointment as .msg through MsgKit (for the stand-in PST).</summary>
        internal override void WriteStored(Stream stream)
        {
            using (var appointment = new MsgKit.Appointment(MsgItems.NoSender(), Subject ?? string.Empty))
            {
                appointment.Location = location ?? string.Empty;
                appointment.AllDay = IsAllDay;
                appointment.MeetingStart = startDate;
                appointment.MeetingEnd = endDate < startDate ? startDate : endDate;
                appointment.BodyText = Body ?? string.Empty;
                if (!string.IsNullOrEmpty(bodyHtml))
                {
                    appointment.BodyHtml = bodyHtml;
                }

                if (ReminderSet)
                {
                    appointment.AddProperty(MsgKit.NamedPropertyTags.PidLidReminderSet, true);
                    appointment.AddProperty(MsgKit.NamedPropertyTags.PidLidReminderDelta, ReminderDelta);
                }

                string recurrence = BuildRecurrenceRule()?.ToString();
                if (!string.IsNullOrEmpty(recurrence))
                {
                    appointment.AddProperty(MsgKit.NamedPropertyTags.PidLidRecurrencePattern, recurrence);
                }

                MsgItems.AddCategories(appointment, Categories);
                MsgItems.AddSensitivity(appointment, Sensitivity);
                appointment.Save(stream);
            }
        }

        private string ToICalendar()
        {
            var calendar = new Ical.Net.Calendar();
            calendar.ProductId = "-//stubs//Aspose.Email stand-in//EN";
            var ev = new CalendarEvent
            {
                Uid = Guid.NewGuid().ToString(),
                DtStamp = CalDateTime.UtcNow,
                Summary = Subject ?? string.Empty,
                Location = string.IsNullOrEmpty(location) ? null : location,
                Description = string.IsNullOrEmpty(Body) ? null : Body
            };

            if (IsAllDay)
            {
                DateTime lastDay = endDate.Date > startDate.Date ? endDate.Date : startDate.Date.AddDays(1);
                ev.DtStart = new CalDateTime(DateOnly.FromDateTime(startDate));
                ev.DtEnd = new CalDateTime(DateOnly.FromDateTime(lastDay));
            }
            else
            {
                ev.DtStart = new CalDateTime(startDate);
                ev.DtEnd = new CalDateTime(endDate < startDate ? startDate : endDate);
            }

            if (!string.IsNullOrEmpty(bodyHtml))
            {
                var alt = new Ical.Net.CalendarProperty("X-ALT-DESC", bodyHtml);
                alt.AddParameter("FMTTYPE", "text/html");
                ev.Properties.Add(alt);
            }

            if (Categories != null && Categories.Length > 0)
            {
                ev.Categories = Categories.Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
            }

            ev.Class = ICalendarClass(Sensitivity);

            if (ReminderSet)
            {
                ev.Alarms.Add(new Alarm
                {
                    Action = "DISPLAY",
                    Description = Subject ?? "Reminder",
                    Trigger = new Trigger(Duration.FromMinutes(-Math.Max(0, ReminderDelta)))
                });
            }

            RecurrenceRule rule = BuildRecurrenceRule();
            if (rule != null)
            {
                ev.RecurrenceRule = rule;
            }

            calendar.Events.Add(ev);
            return new CalendarSerializer().SerializeToString(calendar);
        }

        /// <summary>
        /// The RRULE for <see cref="Recurrence"/>: FREQ and INTERVAL from the pattern; COUNT when the
        /// pattern ends after n occurrences (or gives only a count); UNTIL when it ends on a date.
        /// </summary>
        private RecurrenceRule BuildRecurrenceRule()
        {
            MapiCalendarRecurrencePattern pattern = Recurrence?.RecurrencePattern;
            if (pattern == null)
            {
                return null;
            }

            var rule = new RecurrenceRule(pattern.Frequency, (int)Math.Max(1u, pattern.Period));
            bool hasEndDate = pattern.EndDate != DateTime.MinValue && pattern.EndDate.Year > 1601 && pattern.EndDate.Year < 4500;
            bool hasCount = pattern.OccurrenceCount > 0;

            bool useCount = hasCount && (pattern.EndType == MapiCalendarRecurrenceEndType.EndAfterNOccurrences || !hasEndDate);
            bool useDate = !useCount && hasEndDate && pattern.EndType != MapiCalendarRecurrenceEndType.NeverEnd;

            if (useCount)
            {
                rule.Count = (int)pattern.OccurrenceCount;
            }
            else if (useDate)
            {
                if (IsAllDay)
                {
                    rule.Until = new CalDateTime(DateOnly.FromDateTime(pattern.EndDate));
                }
                else
                {
                    // The last occurrence starts on the end date at the appointment's time of day.
                    DateTime until = DateTime.SpecifyKind(pattern.EndDate.Date + startDate.TimeOfDay, startDate.Kind);
                    rule.Until = new CalDateTime(until);
                }
            }

            return rule;
        }

        internal static string ICalendarClass(MapiSensitivity sensitivity)
        {
            switch (sensitivity)
            {
                case MapiSensitivity.Personal:
                case MapiSensitivity.Private:
                    return "PRIVATE";
                case MapiSensitivity.CompanyConfidential:
                    return "CONFIDENTIAL";
                default:
                    return "PUBLIC";
            }
        }
    }

    // ---- tasks

    /// <summary>A task; saved as an Outlook .msg (MsgKit) or as a VTODO (Ical.Net).</summary>
    public sealed class MapiTask : MapiMessageItemBase
    {
        /// <summary>Creates an empty task; its dates are <see cref="DateTime.MinValue"/> (not set).</summary>
        public MapiTask()
        {
            MessageClass = "IPM.Task";
        }

        /// <summary>Whether an assigned task was accepted.</summary>
        public MapiTaskAcceptanceState AcceptanceState { get; set; }

        /// <summary>Percentage done, 0 to 100.</summary>
        public int PercentComplete { get; set; }

        /// <summary>State of the task.</summary>
        public MapiTaskStatus Status { get; set; }

        /// <summary>When the task was finished, or <see cref="DateTime.MinValue"/>.</summary>
        public DateTime DateCompleted { get; set; } = DateTime.MinValue;

        /// <summary>Start date, or <see cref="DateTime.MinValue"/>.</summary>
        public DateTime StartDate { get; set; } = DateTime.MinValue;

        /// <summary>Due date, or <see cref="DateTime.MinValue"/>.</summary>
        public DateTime DueDate { get; set; } = DateTime.MinValue;

        /// <summary>True when a reminder is set.</summary>
        public bool ReminderSet { get; set; }

        /// <summary>When the reminder fires.</summary>
        public DateTime ReminderTime { get; set; } = DateTime.MinValue;

        /// <summary>Writes the task to a file as .msg or VTODO.</summary>
        public void Save(string fileName, TaskSaveFormat format)
        {
            using (var file = File.Create(StandInPath.Normalize(fileName)))
            {
                Save(file, format);
            }
        }

        /// <summary>Writes the task to <paramref name="stream"/> as .msg or VTODO.</summary>
        public void Save(Stream stream, TaskSaveFormat format)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            if (format == TaskSaveFormat.VTodo)
            {
                byte[] text = new UTF8Encoding(false).GetBytes(ToVTodo());
                stream.Write(text, 0, text.Length);
            }
            else
            {
                WriteStored(stream);
            }
        }

        /// <summary>Writes the task as .msg through MsgKit.</summary>
        internal override void WriteStored(Stream stream)
        {
            using (var task = new MsgKit.Task(MsgItems.NoSender(), Subject ?? string.Empty))
            {
                task.BodyText = Body ?? string.Empty;
                task.Status = (MsgKit.Enums.TaskStatus)(int)Status;
                task.Complete = Status == MapiTaskStatus.Complete;
                task.PercentageComplete = Math.Clamp(PercentComplete, 0, 100) / 100.0;
                task.StartDate = MsgItems.Date(StartDate);
                task.DueDate = MsgItems.Date(DueDate);
                task.AcceptanceState = AcceptanceState == MapiTaskAcceptanceState.Declined
                    ? MsgKit.Enums.TaskAcceptanceState.Refused
                    : (MsgKit.Enums.TaskAcceptanceState)(int)AcceptanceState;

                // MsgKit sets the reminder flag from the reminder time.
                if (ReminderSet)
                {
                    task.ReminderTime = MsgItems.Date(ReminderTime);
                }

                DateTime? completed = MsgItems.Date(DateCompleted);
                if (completed.HasValue)
                {
                    task.AddProperty(MsgKit.NamedPropertyTags.PidLidTaskDateCompleted, completed.Value);
                }

                MsgItems.AddCategories(task, Categories);
                MsgItems.AddSensitivity(task, Sensitivity);
                task.Save(stream);
            }
        }

        private string ToVTodo()
        {
            var calendar = new Ical.Net.Calendar();
            calendar.ProductId = "-//stubs//Aspose.Email stand-in//EN";
            var todo = new Todo
            {
                Uid = Guid.NewGuid().ToString(),
                DtStamp = CalDateTime.UtcNow,
                Summary = Subject ?? string.Empty,
                Description = string.IsNullOrEmpty(Body) ? null : Body,
                PercentComplete = Math.Clamp(PercentComplete, 0, 100),
                Status = TodoStatus(Status)
            };

            DateTime? start = MsgItems.Date(StartDate);
            if (start.HasValue)
            {
                todo.DtStart = new CalDateTime(start.Value);
            }

            DateTime? due = MsgItems.Date(DueDate);
            if (due.HasValue)
            {
                todo.Due = new CalDateTime(due.Value);
            }

            DateTime? completed = MsgItems.Date(DateCompleted);
            if (completed.HasValue)
            {
                todo.Completed = new CalDateTime(completed.Value);
            }

            DateTime? reminder = MsgItems.Date(ReminderTime);
            if (ReminderSet && reminder.HasValue)
            {
                // Ical.Net writes an absolute trigger only with its VALUE parameter named.
                var trigger = new Trigger { DateTime = new CalDateTime(reminder.Value.ToUniversalTime()) };
                trigger.Parameters.Set("VALUE", "DATE-TIME");
                todo.Alarms.Add(new Alarm
                {
                    Action = "DISPLAY",
                    Description = Subject ?? "Reminder",
                    Trigger = trigger
                });
            }

            if (Categories != null && Categories.Length > 0)
            {
                todo.Categories = Categories.Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
            }

            if (Sensitivity != MapiSensitivity.None)
            {
                todo.Class = MapiCalendar.ICalendarClass(Sensitivity);
            }

            calendar.Todos.Add(todo);
            return new CalendarSerializer().SerializeToString(calendar);
        }

        private static string TodoStatus(MapiTaskStatus status)
        {
            switch (status)
            {
                case MapiTaskStatus.Complete:
                    return "COMPLETED";
                case MapiTaskStatus.InProgress:
                    return "IN-PROCESS";
                default:
                    return "NEEDS-ACTION";
            }
        }
    }
}
