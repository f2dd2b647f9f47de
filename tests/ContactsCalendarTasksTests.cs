/*
 * Saves mailbox jobs for Anna with contacts, calendar and tasks turned on in different
 * combinations, runs them through the backend (or calls the exporters directly), and compares what
 * lands in her output folder with what the tenant's JSON files serve. Served walks those JSON
 * files to get the expected names and counts. AnnaFolder rebuilds the dated folder that a run
 * today writes to. History and AnnaStatus read back the session's records and Anna's status in the
 * mapping. Selective jobs also get their picks written through XmlUserSelectiveMapping before they
 * run. Every .pst output is opened as a zip archive and its .msg entries are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;
using CommonAPI;
using LocalOprations;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Contacts, calendar and To Do tasks (001), exported after the mail of a mailbox as the
    /// backend runs a saved job, against the stand-in.
    /// </summary>
    [Collection("Graph")]
    public class ContactsCalendarTasksTests
    {
        /// <summary>
        /// Used only to find Anna's served JSON files under the users folder of the fixture's data.
        /// </summary>
        private const string AnnaUpn = "anna@contoso.onmicrosoft.com";

        /// <summary>
        /// Gives Served the data folder that holds the JSON files Anna's exports are checked
        /// against.
        /// </summary>
        private readonly GraphStandInFixture _tenant;

        public ContactsCalendarTasksTests(GraphStandInFixture tenant)
        {
            _tenant = tenant;
        }

        /// <summary>A mailbox job for Anna with only the given kind of the three selected.</summary>
        private static Job AnnaJob(string format, bool contacts, bool calendar, bool tasks) => new Job
        {
            Id = Guid.NewGuid().ToString(),
            Name = "contacts calendar tasks",
            SourceCredential = GraphStandInFixture.Credential(),
            DestinationPath = GraphStandInFixture.NewDestination(),
            BackupFormat = format,
            isMailBoxSelected = true,
            isEmailSelected = true,
            isContactsSelected = contacts,
            isCalendarSelected = calendar,
            isTasksSelected = tasks,
        };

        /// <summary>Saves the job with Anna's mailbox in its mapping and runs "Backend jobId".</summary>
        private static void SaveAndRun(Job job)
        {
            // The mapping holds Anna's mailbox alone, so every output and status checked below is
            // hers.
            BackendProgramTests.Save(job, new List<Items>
            {
                new Items { Id = GraphStandInFixture.Anna, Name = "Anna Berg", isSelected = true, Type = TypeEnum.MailBox_Online.ToString() },
            });
            // The printed output is ignored; results are read from disk, the sessions and the
            // mapping.
            BackendProgramTests.RunBackend(job.Id);
        }

        /// <summary>The output folder of Anna's mailbox for a run today.</summary>
        private static string AnnaFolder(Job job) =>
            Path.Combine(job.DestinationPath, $"Office365_backup_{DateTime.Now:yyyy-MM-dd}", "mailbox", "Anna Berg");

        /// <summary>The values of one field of every item in a stand-in JSON file, at any depth.</summary>
        private List<string> Served(string file, string field, string skipList = null)
        {
            // Filled by Walk in the order items appear in the file, and sorted before it is
            // returned.
            var values = new List<string>();
            // Recurses through objects and arrays, so items nested inside folders or lists are
            // found as well as top-level ones.
            void Walk(JsonNode node)
            {
                if (node is JsonObject obj)
                {
                    // An object whose displayName equals skipList is dropped together with
                    // everything under it. For example, skipping "Flagged Emails" leaves out that
                    // list and all of its tasks. An object with no displayName is never skipped.
                    if (skipList != null && (string)obj["displayName"] == skipList)
                    {
                        return;
                    }
                    // A missing field gives null, and a nested object or array is not a JsonValue,
                    // so only scalar values are collected.
                    if (obj[field] is JsonValue value)
                    {
                        values.Add((string)value);
                    }
                    // Child properties are walked even after the object's own field has been
                    // taken, so nested items under it are still counted.
                    foreach (var child in obj)
                    {
                        Walk(child.Value);
                    }
                }
                else if (node is JsonArray array)
                {
                    foreach (JsonNode item in array)
                    {
                        Walk(item);
                    }
                }
            }
            Walk(JsonNode.Parse(File.ReadAllText(Path.Combine(_tenant.DataFolder, "users", AnnaUpn, file))));
            // Sorted so the result can be compared in order with file-derived lists that are
            // sorted the same way.
            return values.OrderBy(v => v).ToList();
        }

        /// <summary>The history records of one kind in the job's only session.</summary>
        private static List<FileProgressStatus> History(Job job, TypeEnum kind)
        {
            // Assert.Single requires that the run produced exactly one session.
            string session = Assert.Single(new XmlSessionService(job.Id).GetAllSessions()).SessionId;
            // The records are stored per job, per session and per kind, so only records of this
            // kind are returned.
            return new MigrationHistoryService(job.Id, session, kind).GetAll();
        }

        /// <summary>Anna's status in the job's mapping.</summary>
        private static StatusEnum AnnaStatus(Job job) =>
            new XmlUserMappingService().Read(job.Id).Single(x => x.Id == GraphStandInFixture.Anna).Status;

        [Fact]
        public void ContactsOnlyJobSavesEveryContactAsVCardAndNoCalendarOrTasks()
        {
            Job job = AnnaJob(".eml", contacts: true, calendar: false, tasks: false);

            SaveAndRun(job);

            // Takes each vCard's single FN: line and drops its three-character prefix to get the
            // full name. Single fails if a file has no FN line or more than one.
            var names = Directory.GetFiles(AnnaFolder(job), "*.vcf", SearchOption.AllDirectories)
                .Select(f => File.ReadAllLines(f).Single(l => l.StartsWith("FN:")).Substring(3)).OrderBy(n => n).ToList();
            // The walk also collects the displayName of the "Suppliers" contact folder, which is
            // not a contact, so it is removed before comparing.
            Assert.Equal(Served("contacts.json", "displayName").Where(n => n != "Suppliers"), names);
            // With calendar and tasks off, neither of their folders may be created.
            Assert.False(Directory.Exists(Path.Combine(AnnaFolder(job), "CalendarBackup")));
            Assert.False(Directory.Exists(Path.Combine(AnnaFolder(job), "TasksBackup")));
            // Either of the two finished states is accepted for Anna.
            Assert.Contains(AnnaStatus(job), new[] { StatusEnum.Completed, StatusEnum.Success });
            // Assert.All passes on an empty list, so the NotEmpty check below is needed to prove
            // that records were written at all.
            Assert.All(History(job, TypeEnum.Contact), h => Assert.Equal(job.Id, h.JobId));
            Assert.NotEmpty(History(job, TypeEnum.Contact));
        }

        /// <summary>The number of contacts saved for Anna.</summary>
        private static int SavedContacts(Job job)
        {
            // Other formats write one file per contact under ContactBackup. A .pst is opened as a
            // zip archive, and each contact is one .msg entry in it.
            if (job.BackupFormat != ".pst")
                return Directory.GetFiles(Path.Combine(AnnaFolder(job), "ContactBackup"), "*", SearchOption.AllDirectories).Length;
            using ZipArchive pst = ZipFile.OpenRead(Path.Combine(AnnaFolder(job), "ContactBackup.pst"));
            return pst.Entries.Count(e => e.FullName.EndsWith(".msg"));
        }

        /// <summary>
        /// Four formats with the Contacts folder picked, plus .eml with only Inbox picked.
        /// </summary>
        [Theory]
        [InlineData(".eml", true)]
        [InlineData(".msg", true)]
        [InlineData(".pdf", true)]
        [InlineData(".pst", true)]
        [InlineData(".eml", false)]
        public void SelectiveJobSavesEachContactOnceWithOrWithoutTheContactsFolderPicked(string format, bool pickContacts)
        {
            // Picked: the Contacts folder, or only a mail folder, which leaves the contacts, calendar and tasks whole.
            Job job = AnnaJob(format, contacts: true, calendar: !pickContacts, tasks: !pickContacts);
            // With this flag set, the backend reads the picks from the selective mapping instead
            // of exporting the whole mailbox.
            job.MailselectiveBackup = true;
            // One pick: either the Contacts folder, as an EXCHANGE item with folderId "contacts",
            // or Inbox, as an Email item.
            new XmlUserSelectiveMapping().Write(job.Id, new List<Items>
            {
                new Items { Id = GraphStandInFixture.Anna, Name = pickContacts ? "Contacts" : "Inbox", Paths = pickContacts ? "Contacts" : "Inbox", folderId = pickContacts ? "contacts" : "inbox",
                    ExchangeType = pickContacts ? CommonAPI.Type.EXCHANGE : CommonAPI.Type.Email, isSelected = true, Type = TypeEnum.Mail.ToString() },
            });

            SaveAndRun(job);

            // In both cases the count equals the served contacts (without the Suppliers folder),
            // so no contact is missed or written twice.
            Assert.Equal(Served("contacts.json", "displayName").Count(n => n != "Suppliers"), SavedContacts(job));
            // With only Inbox picked, calendar and tasks are switched on and are exported whole,
            // so their counts must match what is served.
            if (!pickContacts)
            {
                // To Do titles, leaving out the "Flagged Emails" list, give the expected number of
                // task files.
                Assert.Equal(Served("todo.json", "title", skipList: "Flagged Emails").Count,
                    Directory.GetFiles(Path.Combine(AnnaFolder(job), "TasksBackup"), "*.eml", SearchOption.AllDirectories).Length);
                Assert.Equal(Served("events.json", "subject").Count,
                    Directory.GetFiles(Path.Combine(AnnaFolder(job), "CalendarBackup"), "*.eml", SearchOption.AllDirectories).Length);
            }
        }

        [Fact]
        public void PickedContactFolderWhoseContactsCannotBeReadIsLogged()
        {
            // The picked folder is gone from the mailbox since the job was made.
            Job job = AnnaJob(".eml", contacts: true, calendar: false, tasks: false);
            // Selective, with a pick whose folderId matches no folder in Anna's mailbox.
            job.MailselectiveBackup = true;
            new XmlUserSelectiveMapping().Write(job.Id, new List<Items>
            {
                new Items { Id = GraphStandInFixture.Anna, Name = "Gone", Paths = "Contacts/Gone", folderId = "no-such-folder",
                    ExchangeType = CommonAPI.Type.EXCHANGE, isSelected = true, Type = TypeEnum.Mail.ToString() },
            });

            SaveAndRun(job);

            // The name of the missing folder still appears in the job's log for this run.
            Assert.Contains("Fetching contacts of Gone", BackendProgramTests.BackendLog(job.Id));
        }

        [Fact]
        public void CalendarOnlyJobSavesEveryEventAsMsgAndNoContactsOrTasks()
        {
            // Calendar only, in .msg format.
            Job job = AnnaJob(".msg", contacts: false, calendar: true, tasks: false);

            SaveAndRun(job);

            // Each saved .msg is loaded to read its Subject, and the subjects are sorted to match
            // the order of Served.
            var subjects = Directory.GetFiles(Path.Combine(AnnaFolder(job), "CalendarBackup"), "*.msg", SearchOption.AllDirectories)
                .Select(f => Aspose.Email.MailMessage.Load(f).Subject).OrderBy(s => s).ToList();
            // Every served event subject must appear, with none missing and none extra.
            Assert.Equal(Served("events.json", "subject"), subjects);
            Assert.False(Directory.Exists(Path.Combine(AnnaFolder(job), "ContactBackup")));
            Assert.False(Directory.Exists(Path.Combine(AnnaFolder(job), "TasksBackup")));
            Assert.Contains(AnnaStatus(job), new[] { StatusEnum.Completed, StatusEnum.Success });
            // The calendar export must leave history records behind.
            Assert.NotEmpty(History(job, TypeEnum.Calendar));
        }

        [Fact]
        public void TasksOnlyJobSavesEveryTaskInThePstAndNoContactsOrCalendar()
        {
            // Tasks only, in .pst format.
            Job job = AnnaJob(".pst", contacts: false, calendar: false, tasks: true);

            SaveAndRun(job);

            var titles = new List<string>();
            // The tasks .pst is a zip archive, and each task is a .msg entry whose Subject holds
            // the task title.
            using (ZipArchive pst = ZipFile.OpenRead(Path.Combine(AnnaFolder(job), "TaskBackup.pst")))
            {
                foreach (ZipArchiveEntry entry in pst.Entries.Where(e => e.FullName.EndsWith(".msg")))
                {
                    using (Stream item = entry.Open())
                    {
                        titles.Add(Aspose.Email.MailMessage.Load(item).Subject);
                    }
                }
            }
            // The "Flagged Emails" list holds flagged mail, which the tasks export leaves out.
            Assert.Equal(Served("todo.json", "title", skipList: "Flagged Emails"), titles.OrderBy(t => t).ToList());
            // Neither the contacts archive nor the calendar archive may exist, under the names
            // checked here.
            Assert.False(File.Exists(Path.Combine(AnnaFolder(job), "ContactBackup.pst")));
            Assert.False(File.Exists(Path.Combine(AnnaFolder(job), "Calendarbackup.pst")));
            Assert.Contains(AnnaStatus(job), new[] { StatusEnum.Completed, StatusEnum.Success });
            // Every task record is typed "M - Tasks".
            Assert.All(History(job, TypeEnum.tasks), h => Assert.Equal("M - Tasks", h.Type));
            Assert.NotEmpty(History(job, TypeEnum.tasks));
        }

        [Fact]
        public void CalendarMsgJobWithDateRangeSavesOnlyEventsCreatedInTheRangeAsMsg()
        {
            Job job = AnnaJob(".msg", contacts: false, calendar: true, tasks: false);
            // The range is two day-month-year dates joined by " to ", as the job stores it.
            job.dateFilterMail = "01-03-2024 to 30-09-2024";

            SaveAndRun(job);

            // Exactly one file may sit under a calendar folder, with either capitalisation of the
            // folder name.
            string saved = Assert.Single(Directory.GetFiles(AnnaFolder(job), "*", SearchOption.AllDirectories), f => f.Contains("CalendarBackup") || f.Contains("Calendarbackup"));
            Assert.EndsWith(".msg", saved);
            // Of the served events, only "Company holiday" was created inside the range.
            Assert.Equal("Company holiday", Aspose.Email.MailMessage.Load(saved).Subject);
        }

        [Fact]
        public async System.Threading.Tasks.Task StoppedJobExportsNoContactsEventsOrTasksAndMarksTheUserStopped()
        {
            Job job = AnnaJob(".eml", contacts: true, calendar: true, tasks: true);
            // The exporters are called directly, without the backend, so the job carries its user
            // list itself and no selective picks.
            job.MailBoxUsersList = new List<Items> { new Items { Id = GraphStandInFixture.Anna, Name = "Anna Berg", isSelected = true, Type = TypeEnum.Mail.ToString() } };
            job.MailBoxSelect = new List<Items>();
            // The mapping is saved so that AnnaStatus can read Anna's status afterwards.
            BackendProgramTests.Save(job, job.MailBoxUsersList);
            // The job is marked Stopped before any exporter starts.
            new XmlExecutionStatusService().Update(job.Id, new ExecutionStatus { JobId = job.Id, Status = StatusEnum.Stopped });
            var logger = new LogGenerator("tests", job.Id);

            // After the contacts exporter, Anna is already marked Stopped.
            await new LorraVia.MigationContact(true).startBackup(job, logger);
            Assert.Equal(StatusEnum.Stopped, AnnaStatus(job));
            await new LorraVia.MigrationCalenderJob(true).startBackup(job, logger);
            new LorraVia.MigrationTask(true).startBackup(job, logger);

            // No exporter wrote anything, at any depth, under the destination.
            Assert.Empty(Directory.GetFiles(job.DestinationPath, "*", SearchOption.AllDirectories));
            Assert.Equal(StatusEnum.Stopped, AnnaStatus(job));
        }

        [Fact]
        public void ContactsFolderThatCannotBeMadeIsLoggedAndTheCalendarStillSaved()
        {
            Job job = AnnaJob(".eml", contacts: true, calendar: true, tasks: false);
            // A file named ContactBackup sits where that folder would go, so creating the folder
            // fails.
            Directory.CreateDirectory(AnnaFolder(job));
            File.WriteAllText(Path.Combine(AnnaFolder(job), "ContactBackup"), "a file where the folder goes");

            SaveAndRun(job);

            // The failure does not fail the run: the session still ends Completed.
            Assert.Equal("Completed", Assert.Single(new XmlSessionService(job.Id).GetAllSessions()).Status);
            // The calendar is still exported in full after the contacts step fails.
            Assert.Equal(Served("events.json", "subject").Count,
                Directory.GetFiles(Path.Combine(AnnaFolder(job), "CalendarBackup"), "*.eml", SearchOption.AllDirectories).Length);
        }

        // ---- Calendar and tasks exporters: event times, selected lists, errors ----

        /// <summary>
        /// Runs a calendar and tasks job for Anna; a selective one has her "Calendar" calendar and
        /// her To Do lists picked, as the backend reads them from SelectiveMapping.xml.
        /// </summary>
        private static Job RunCalendarAndTasks(string format, bool selective)
        {
            // Calendar and tasks on, contacts off, in the given format.
            Job job = AnnaJob(format, contacts: false, calendar: true, tasks: true);
            job.MailselectiveBackup = selective;
            BackendProgramTests.Save(job, new List<Items>
            {
                new Items { Id = GraphStandInFixture.Anna, Name = "Anna Berg", isSelected = true, Type = TypeEnum.MailBox_Online.ToString() },
            });
            if (selective)
            {
                // Tokens are built from the fixture's app credentials, as the backend builds its
                // own.
                var tokens = new MOCommunicator.TokkenHandler(GraphStandInFixture.TenantId, GraphStandInFixture.ClientId, GraphStandInFixture.ClientSecret);
                string error = "";
                Items Pick(string name, string folderId, CommonAPI.Type kind) => new Items
                {
                    Id = GraphStandInFixture.Anna, Name = name, Type = TypeEnum.Mail.ToString(), Paths = name, folderId = folderId, ExchangeType = kind, isSelected = true,
                };
                // Of Anna's calendars, only the one named "Calendar" is picked.
                var calendar = new MOCommunicator.CalendarOperations(tokens, null, null).getCalendarFolder(GraphStandInFixture.Anna, null, ref error).Single(c => c.DisplayName == "Calendar");
                // Every To Do list is picked and tagged MailCalanders; the calendar is tagged
                // SharedMailBoxes, as these picks carry them.
                var picks = new MOCommunicator.TaskOperations(null, tokens, null).GetTaskFolders(GraphStandInFixture.Anna, "", ref error)
                    .Select(list => Pick(list.DisplayName, list.Id, CommonAPI.Type.MailCalanders)).ToList();
                picks.Add(Pick(calendar.DisplayName, calendar.Id, CommonAPI.Type.SharedMailBoxes));
                // Written before the run, because the backend reads the picks when it starts.
                new XmlUserSelectiveMapping().Write(job.Id, picks);
            }
            BackendProgramTests.RunBackend(job.Id);
            return job;
        }

        /// <summary>The text of a saved item, as an .eml or as the words of a PDF.</summary>
        private static string SavedText(string file)
        {
            // The PDF's words are joined with single spaces, so a phrase split across several
            // words still matches as one string.
            if (file.EndsWith(".pdf"))
            {
                using var pdf = UglyToad.PdfPig.PdfDocument.Open(file);
                return string.Join(" ", pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
            }
            // Other formats are loaded and saved again as EML, so the text holds the headers and
            // the body.
            using var mail = Aspose.Email.MailMessage.Load(file);
            var eml = new MemoryStream();
            mail.Save(eml, Aspose.Email.SaveOptions.DefaultEml);
            return System.Text.Encoding.UTF8.GetString(eml.ToArray());
        }

        [Theory]
        [InlineData(".pst", false)]
        [InlineData(".pst", true)]
        [InlineData(".eml", true)]
        [InlineData(".msg", true)]
        [InlineData(".pdf", true)]
        public void EventsKeepTheServedTimeAndEverySelectedTaskListIsSaved(string format, bool selective)
        {
            // The non-selective case runs only for .pst, where the whole mailbox is exported.
            Job job = RunCalendarAndTasks(format, selective);

            // Graph serves "Quarterly planning" from 09:00 UTC.
            int tasks;
            if (format == ".pst")
            {
                var appointment = new MemoryStream();
                // The wildcard with Single requires exactly one calendar archive.
                using (ZipArchive pst = ZipFile.OpenRead(Directory.GetFiles(AnnaFolder(job), "Calen*backup.pst").Single()))
                using (Stream item = pst.Entries.Single(e => e.Name == "Quarterly planning.msg").Open())
                {
                    // Copied into memory so the raw bytes can be searched.
                    item.CopyTo(appointment);
                }
                // The .msg keeps its start as a UTC file time.
                byte[] start = BitConverter.GetBytes(new DateTime(2024, 3, 5, 9, 0, 0, DateTimeKind.Utc).ToFileTimeUtc());
                // The start is looked for as its 8-byte FILETIME, counted in 100-nanosecond ticks
                // since 1601 UTC. BitConverter writes these bytes in the machine's byte order,
                // little-endian on common platforms. A match anywhere in the item means the served
                // start was stored without any shift.
                Assert.True(appointment.ToArray().AsSpan().IndexOf(start) >= 0);
                using (ZipArchive pst = ZipFile.OpenRead(Path.Combine(AnnaFolder(job), "TaskBackup.pst")))
                {
                    tasks = pst.Entries.Count(e => e.Name.EndsWith(".msg"));
                }
            }
            else
            {
                // The event's file is named after its subject plus the job's format.
                string saved = Directory.GetFiles(Path.Combine(AnnaFolder(job), "CalendarBackup"), "Quarterly planning" + format, SearchOption.AllDirectories).Single();
                // The rendered start shows the served hour, not one shifted to local time.
                Assert.Contains("5 March 2024 09:00", SavedText(saved));
                // All task files of this format under TasksBackup, at any depth.
                tasks = Directory.GetFiles(Path.Combine(AnnaFolder(job), "TasksBackup"), "*" + format, SearchOption.AllDirectories).Length;
            }
            // Every list picked or exported gives all of its tasks, except those in "Flagged
            // Emails".
            Assert.Equal(Served("todo.json", "title", skipList: "Flagged Emails").Count, tasks);
        }

        [Theory]
        [InlineData("CaMsg")]
        [InlineData("CaEml")]
        [InlineData("CaPdf")]
        public void CalendarExporterLogsTheErrorThatEndsAUsersBackup(string exporter)
        {
            // A new id gives a log file of its own, so only this call's errors are in it.
            string jobId = Guid.NewGuid().ToString();
            var logger = new LogGenerator("tests", jobId);
            var tokens = new MOCommunicator.TokkenHandler(GraphStandInFixture.TenantId, GraphStandInFixture.ClientId, GraphStandInFixture.ClientSecret);
            // Unknown names fall through to CaMsg.
            LorraVia.IFileExtention calendar = exporter switch
            {
                "CaEml" => new LorraVia.CaEml(tokens, logger, false, new FileProgressStatus(), jobId, null, false, new List<Items>()),
                "CaPdf" => new LorraVia.CaPdf(tokens, logger, false, new FileProgressStatus(), jobId, null, false, new List<Items>()),
                _ => new LorraVia.CaMsg(tokens, logger, false, new FileProgressStatus(), jobId, null, false, new List<Items>()),
            };

            // A user with no destination folder: the backup folder cannot be named.
            calendar.SaveMessage(new LorraVia.User { UserId = GraphStandInFixture.Anna }, logger);

            // The logger writes to Logs, then its folder name, then the job id and today's date.
            string log = Path.Combine(AppContext.BaseDirectory, "Logs", "tests", $"{jobId}_{DateTime.Now:yyyyMMdd}.log");
            Assert.True(File.Exists(log));
            // The error that ends the user's backup is logged under this tag.
            Assert.Contains("[SaveMessage Fatal Error]", File.ReadAllText(log));
        }

        [Fact]
        public void FullPdfCalendarGivesASensitivityOnlyToEventsThatAreNotNormal()
        {
            // Calendar only, as PDF.
            Job job = AnnaJob(".pdf", contacts: false, calendar: true, tasks: false);

            SaveAndRun(job);

            // Each event's PDF ends in an underscore, its subject and ".pdf".
            string Saved(string subject) => SavedText(Directory.GetFiles(Path.Combine(AnnaFolder(job), "CalendarBackup"), "*_" + subject + ".pdf", SearchOption.AllDirectories).Single());
            // A normal event gets no Sensitivity line at all.
            Assert.DoesNotContain("Sensitivity", Saved("Quarterly planning"));
            // The private event shows its sensitivity.
            Assert.Contains("Sensitivity: Private", Saved("Doctor appointment"));
        }

        /// <summary>The property tags of a .msg in a stand-in PST.</summary>
        private static List<uint> MsgTags(ZipArchiveEntry entry)
        {
            // Copied into memory so that OpenMcdf can open the .msg, which is a compound file,
            // from a seekable stream.
            var msg = new MemoryStream();
            using (Stream item = entry.Open())
            {
                item.CopyTo(msg);
            }
            using var root = OpenMcdf.RootStorage.Open(msg);
            using var stream = root.OpenStream("__properties_version1.0");
            // For a 96-byte stream the next step takes Range(4, 8), reading 4-byte tags at offsets
            // 32, 40 and so on up to 88.
            var properties = new byte[stream.Length];
            stream.ReadExactly(properties);
            // After the 32-byte header, each property begins on an 8-byte step with its tag.
            return Enumerable.Range(4, properties.Length / 8 - 4).Select(i => BitConverter.ToUInt32(properties, i * 8)).ToList();
        }

        [Fact]
        public void CalendarJobsPstWalkGivesASensitivityOnlyToEventsThatAreNotNormal()
        {
            var tokens = new MOCommunicator.TokkenHandler(GraphStandInFixture.TenantId, GraphStandInFixture.ClientId, GraphStandInFixture.ClientSecret);
            // An empty job id, as this walk runs outside any job.
            var logger = new LogGenerator("tests", "");
            var calendarJob = new LorraVia.MigrationCalenderJob(false);
            // Given the tokens and logger before ProcessDriveItems walks the calendars.
            calendarJob.OneDriveEnurum(tokens, logger, null);
            string error = "";
            // All of Anna's calendars are passed to the walk, not only the one named "Calendar".
            var calendars = new MOCommunicator.CalendarOperations(tokens, null, null).getCalendarFolder(GraphStandInFixture.Anna, null, ref error);
            // A fresh folder, so backup.pst belongs to this walk alone.
            string folder = GraphStandInFixture.NewDestination();

            // Wait blocks until the walk has written the archive.
            calendarJob.ProcessDriveItems(calendars, "", GraphStandInFixture.Anna, folder, logger).Wait();

            using ZipArchive pst = ZipFile.OpenRead(Path.Combine(folder, "backup.pst"));
            // The tag packs the property id in its upper 16 bits and the type in its lower 16,
            // here a 32-bit integer.
            var sensitive = pst.Entries.Where(e => e.Name.EndsWith(".msg") && MsgTags(e).Contains(0x00360003u)).Select(e => e.Name);
            // PR_SENSITIVITY is written for the private event alone.
            Assert.Equal(new[] { "Doctor appointment.msg" }, sensitive);
        }
    }
}
