/*
 * Runs whole backup jobs through the backend against the fixture's Graph server. It compares what
 * reached the destination with the message files the server serves. Each test builds a job with
 * NewJob, saves it and its mapping through BackendProgramTests.Save and calls RunBackend. Saved
 * then reads subjects back in the job's format, and Served reads them from the server's folders.
 * Tests that add messages delete them in finally, because the collection shares the data folder
 * and later tests compare against it. Status, sessions and history are read from the XML stores
 * that the backend writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CommonAPI;
using LocalOprations;
using MOCommunicator;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Mailbox mail backup (issue 6) as "Backend &lt;jobId&gt;" runs a saved job: each format read
    /// back, then the rules the mail job rests on.
    /// </summary>
    [Collection("Graph")]
    public class MailBackupTests
    {
        private readonly GraphStandInFixture _tenant;

        public MailBackupTests(GraphStandInFixture tenant)
        {
            _tenant = tenant;
        }

        /// <summary>
        /// Message files under this folder of the fixture's data folder are what the server serves
        /// for the Anna user; AddMail writes here so that a new message gets served.
        /// </summary>
        private string AnnaMail => Path.Combine(_tenant.DataFolder, "users", "anna@contoso.onmicrosoft.com", "mail");

        private static Job NewJob(string format) => new Job
        {
            Id = Guid.NewGuid().ToString(),
            Name = "mail " + format,
            SourceCredential = GraphStandInFixture.Credential(),
            DestinationPath = GraphStandInFixture.NewDestination(),
            BackupFormat = format,
            isMailBoxSelected = true,
            isEmailSelected = true,
        };

        private static Items Mailbox(string id, string name) =>
            new Items { Id = id, Name = name, isSelected = true, Type = TypeEnum.MailBox_Online.ToString() };

        private static Items Anna() => Mailbox(GraphStandInFixture.Anna, "Anna Berg");

        /// <summary>
        /// Single fails the test unless the mapping holds exactly one item with this user id.
        /// </summary>
        private static Items Status(Job job, string userId) =>
            new XmlUserMappingService().Read(job.Id).Single(x => x.Id == userId);

        private static List<SessionInfo> Sessions(Job job) => new XmlSessionService(job.Id).GetAllSessions();

        /// <summary>Adds a message to one of Anna's mail folders of the stand-in.</summary>
        private string AddMail(string folder, string fileName, string subject, string date)
        {
            string path = Path.Combine(AnnaMail, folder, fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Each message gets a fresh Message-ID, so a copy with a repeated subject is still a
            // distinct message.
            File.WriteAllText(path, $"From: Ben Carter <ben@contoso.onmicrosoft.com>\r\nTo: Anna Berg <anna@contoso.onmicrosoft.com>\r\n" +
                $"Subject: {subject}\r\nDate: {date}\r\nMessage-ID: <{Guid.NewGuid():N}@contoso.example>\r\nMIME-Version: 1.0\r\n" +
                "Content-Type: text/plain; charset=utf-8\r\n\r\nAdded by a test.\r\n");
            return path;
        }

        /// <summary>Subjects of Anna's served messages, all or those of one folder.</summary>
        private List<string> Served(string folder = "") =>
            Directory.GetFiles(Path.Combine(AnnaMail, folder), "*.eml", SearchOption.AllDirectories)
                .Select(f => MimeKit.MimeMessage.Load(f).Subject).OrderBy(s => s, StringComparer.Ordinal).ToList();

        /// <summary>Subjects of Anna's mail read back from the destination in the job's format.</summary>
        private static List<string> Saved(Job job)
        {
            IEnumerable<string> subjects;
            // The .pst is found by the name Mailbackup.pst under a path containing the user's
            // display name. PersonalStorage must open it and show root subfolders. The same file
            // is then opened as a zip archive, and the subject of each .msg entry is read.
            if (job.BackupFormat == ".pst")
            {
                string pst = Directory.GetFiles(job.DestinationPath, "Mailbackup.pst", SearchOption.AllDirectories)
                    .Single(f => f.Contains("Anna Berg"));
                using (var storage = Aspose.Email.Storage.Pst.PersonalStorage.FromFile(pst))
                {
                    Assert.NotEmpty(storage.RootFolder.GetSubFolders());
                }
                using ZipArchive zip = ZipFile.OpenRead(pst);
                subjects = zip.Entries.Where(e => e.FullName.EndsWith(".msg")).Select(e =>
                {
                    using Stream msg = e.Open();
                    return Aspose.Email.MailMessage.Load(msg).Subject;
                }).ToList();
            }
            else
            {
                // Other formats keep one file per message under a path containing the display name
                // followed by Mailbackup, filtered by the format's extension; .pdf subjects come
                // from PdfSubject.
                var files = Directory.GetFiles(job.DestinationPath, "*" + job.BackupFormat, SearchOption.AllDirectories)
                    .Where(f => f.Contains(Path.Combine("Anna Berg", "Mailbackup")));
                subjects = job.BackupFormat == ".eml" ? files.Select(f => MimeKit.MimeMessage.Load(f).Subject)
                    : job.BackupFormat == ".msg" ? files.Select(f => Aspose.Email.MailMessage.Load(f).Subject)
                    : files.Select(PdfSubject);
            }
            // Sorting ordinally while keeping duplicates lets the lists be compared with Equal
            // whatever the export order. A message saved twice or missing then shows up as a
            // mismatch.
            return subjects.OrderBy(s => s, StringComparer.Ordinal).ToList();
        }

        private static string PdfSubject(string file)
        {
            using var pdf = UglyToad.PdfPig.PdfDocument.Open(file);
            string text = string.Join(" ", pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
            // The words of all pages are joined with single spaces, and the lazy group takes the
            // text between the first Subject: and the next From:. For example, Subject: Weekly
            // status 1 From: x gives Weekly status 1, and no match gives an empty string.
            return Regex.Match(text, "Subject: (.*?) From:").Groups[1].Value;
        }

        [Theory]
        [InlineData(".pst")]
        [InlineData(".eml")]
        [InlineData(".msg")]
        [InlineData(".pdf")]
        public void SavedJobLeavesAnnasMailInItsFormatWithStatusSessionAndHistory(string format)
        {
            // A second mail with the subject of another in the same folder is kept too.
            string twin = AddMail("Inbox", "twin.eml", "Weekly status 1", "Tue, 09 Jan 2024 09:00:00 +0000");
            try
            {
                Job job = NewJob(format);
                BackendProgramTests.Save(job, new List<Items> { Anna() });

                BackendProgramTests.RunBackend(job.Id);

                // Served() with no folder covers every mail folder and subfolder, so the job must
                // have saved the whole mailbox, twin included.
                Assert.Equal(Served(), Saved(job));
                Assert.Equal(StatusEnum.Success, Status(job, GraphStandInFixture.Anna).Status);
                SessionInfo session = Assert.Single(Sessions(job));
                Assert.Equal("Completed", session.Status);
                // History is looked up by the single session's id, the Mail kind and the user's
                // id.
                Assert.NotEmpty(new MigrationHistoryService(job.Id, session.SessionId, TypeEnum.Mail, GraphStandInFixture.Anna).GetAll());
            }
            finally
            {
                File.Delete(twin);
            }
        }

        [Theory]
        [InlineData(".eml", true)]
        [InlineData(".pdf", true)]
        [InlineData(".msg", false)]
        public void SelectiveJobBacksUpThePickedFolderOrAWholeMailbox(string format, bool pickProjects)
        {
            Job job = NewJob(format);
            job.MailselectiveBackup = true;
            BackendProgramTests.Save(job, new List<Items> { Anna() });
            // With pickProjects, the selective mapping names the Projects subfolder both by path
            // and by the id found under the Inbox. Without it, no selective mapping is written and
            // the expected result is the whole mailbox.
            if (pickProjects)
            {
                string error = "";
                var mail = new MailOperations(new TokkenHandler(GraphStandInFixture.TenantId, GraphStandInFixture.ClientId, GraphStandInFixture.ClientSecret), null, null);
                string inbox = mail.GetMailFolders(ref error, GraphStandInFixture.Anna).Single(f => f.displayName == "Inbox").id;
                string projects = mail.GetMailFolders(ref error, GraphStandInFixture.Anna, inbox).Single(f => f.displayName == "Projects").id;
                Items pick = Mailbox(GraphStandInFixture.Anna, "Projects");
                pick.Paths = "Inbox/Projects";
                pick.folderId = projects;
                pick.ExchangeType = CommonAPI.Type.Email;
                new XmlUserSelectiveMapping().Write(job.Id, new List<Items> { pick });
            }

            BackendProgramTests.RunBackend(job.Id);

            Assert.Equal(pickProjects ? Served(Path.Combine("Inbox", "Projects")) : Served(), Saved(job));
        }

        [Fact]
        public void SelectivePstWithAFolderPickedByPathAloneSavesThatFolderOnce()
        {
            Job job = NewJob(".pst");
            job.MailselectiveBackup = true;
            BackendProgramTests.Save(job, new List<Items> { Anna() });
            // This pick has a path but no folderId. The expected result is every served message
            // exactly once, since Saved keeps duplicates.
            Items pick = Mailbox(GraphStandInFixture.Anna, "Inbox");
            pick.Paths = "Inbox";
            pick.ExchangeType = CommonAPI.Type.Email;
            new XmlUserSelectiveMapping().Write(job.Id, new List<Items> { pick });

            BackendProgramTests.RunBackend(job.Id);

            Assert.Equal(Served(), Saved(job));
        }

        [Theory]
        [InlineData(".pst")]
        [InlineData(".eml")]
        [InlineData(".msg")]
        [InlineData(".pdf")]
        public void IncrementalJobsSecondRunAddsOnlyTheMailAddedInBetween(string format)
        {
            // The records of what was exported are kept per mailbox beside the program; earlier
            // tests' jobs recorded Anna's mail there, so this job starts as on a new install.
            File.Delete(Path.Combine(AppContext.BaseDirectory, "BackupMetadata_" + GraphStandInFixture.Anna + ".db"));
            Job job = NewJob(format);
            job.incrementalMigration = true;
            BackendProgramTests.Save(job, new List<Items> { Anna() });
            BackendProgramTests.RunBackend(job.Id);
            // The first run must already export the whole mailbox.
            Assert.Equal(Served(), Saved(job));

            string added = AddMail("Inbox", "added.eml", "Added between runs", "Mon, 06 Jan 2025 09:00:00 +0000");
            try
            {
                BackendProgramTests.RunBackend(job.Id);

                // Because Saved keeps duplicates, mail exported again by the second run would
                // appear twice and fail this comparison, so only the added message may be new.
                Assert.Equal(Served(), Saved(job));
            }
            finally
            {
                File.Delete(added);
            }
        }

        [Fact]
        public void DateRangeKeepsOnlyMailCreatedInsideIt()
        {
            Job job = NewJob(".pst");
            // The range reads as day-month-year, since 31-03-2024 has no month 31: 1 February to
            // 31 March 2024.
            job.dateFilterMail = "01-02-2024 to 31-03-2024";
            BackendProgramTests.Save(job, new List<Items> { Anna() });

            BackendProgramTests.RunBackend(job.Id);

            Assert.Equal(new[] { "Project Alpha update 1", "Weekly status 3", "Weekly status 4", "Weekly status 5", "Weekly status 6" }, Saved(job));
        }

        [Fact]
        public void TrialBacksUpTheFirstMailboxWithItsCapAndRefusesASecond()
        {
            string bulk = Path.Combine(AnnaMail, "Bulk");
            for (int i = 1; i <= 101; i++)
            {
                // Three-digit file names and subjects, Bulk 001 to Bulk 101, put 101 messages in
                // one folder.
                AddMail("Bulk", $"{i:000}.eml", $"Bulk {i:000}", "Mon, 01 Jul 2024 09:00:00 +0000");
            }
            try
            {
                Job job = NewJob(".eml");
                BackendProgramTests.Save(job, new List<Items> { Anna(), Mailbox(GraphStandInFixture.Ben, "Ben Carter") });

                // With 101 messages in Bulk and a cap of 100 a folder, exactly one served message
                // is expected to be missing from the saved set.
                BackendProgramTests.RunBackend(job.Id);

                // 100 mails a folder in a trial.
                Assert.Equal(Served().Count - 1, Saved(job).Count);
                Assert.Equal(StatusEnum.Success, Status(job, GraphStandInFixture.Anna).Status);
                Items ben = Status(job, GraphStandInFixture.Ben);
                // The second mailbox, Ben, must fail with the demo remark and leave no files under
                // its display name.
                Assert.NotEqual(StatusEnum.Success, ben.Status);
                Assert.Equal("You Used Different User in Demo", ben.Remark);
                Assert.DoesNotContain(Directory.GetFiles(job.DestinationPath, "*.eml", SearchOption.AllDirectories), f => f.Contains("Ben Carter"));
            }
            finally
            {
                Directory.Delete(bulk, true);
            }
        }

        [Fact]
        public void StopEndsTheRunAndTheNextRunIsNotHeldByIt()
        {
            string bulk = Path.Combine(AnnaMail, "Bulk");
            for (int i = 1; i <= 90; i++)
            {
                AddMail("Bulk", $"{i:000}.eml", $"Bulk {i:000}", "Mon, 01 Jul 2024 09:00:00 +0000");
            }
            try
            {
                Job job = NewJob(".eml");
                BackendProgramTests.Save(job, new List<Items> { Anna() });
                // The monitor's Stop, written once the first mail is saved.
                Task stop = Task.Run(() =>
                {
                    // Polls every 2 ms for up to 30 seconds until any .eml exists in the
                    // destination; the Stopped status is written even if the wait runs out.
                    for (DateTime end = DateTime.Now.AddSeconds(30); DateTime.Now < end; Thread.Sleep(2))
                    {
                        if (Directory.EnumerateFiles(job.DestinationPath, "*.eml", SearchOption.AllDirectories).Any())
                            break;
                    }
                    new XmlExecutionStatusService().Update(job.Id, new ExecutionStatus { JobId = job.Id, Status = StatusEnum.Stopped });
                });

                BackendProgramTests.RunBackend(job.Id);
                // Waiting on stop after the run ensures the status write has finished before the
                // next run reads it.
                stop.Wait();

                // At least one and fewer than all messages saved shows that the run ended early;
                // the 90 added messages give the run time to be stopped part-way.
                Assert.InRange(Saved(job).Count, 1, Served().Count - 1);
                Assert.Equal("Process Stopped by User", Assert.Single(Sessions(job)).Status);
                Assert.Equal(StatusEnum.Error, Status(job, GraphStandInFixture.Anna).Status);

                // The second run on the same job must finish normally, so the Stopped status left
                // by the first run must not end it again.
                BackendProgramTests.RunBackend(job.Id);

                // The job now has two sessions, so they are ordered by StartTime and the latest
                // must be Completed.
                Assert.Equal("Completed", Sessions(job).OrderBy(s => s.StartTime).Last().Status);
                Assert.Equal(StatusEnum.Success, Status(job, GraphStandInFixture.Anna).Status);
            }
            finally
            {
                Directory.Delete(bulk, true);
            }
        }

        [Fact]
        public void BackupFolderThatCannotBeMadeIsLogged()
        {
            Job job = NewJob(".eml");
            // A file named from today's date sits at the backup folder's path and blocks creating
            // that folder, so the run must record a failure in the backend log.
            File.WriteAllText(Path.Combine(job.DestinationPath, $"Office365_backup_{DateTime.Now:yyyy-MM-dd}"), "a file where the folder goes");
            BackendProgramTests.Save(job, new List<Items> { Anna() });

            BackendProgramTests.RunBackend(job.Id);

            Assert.Contains("Mail backup failed", BackendProgramTests.BackendLog(job.Id));
        }

        [Fact]
        public void JobWithoutCredentialMarksTheMailboxAndEnds()
        {
            Job job = NewJob(".eml");
            // The job and mapping are written directly, without BackendProgramTests.Save and
            // without XmlJobCredentialStorageService, so no per-job credentials are saved.
            new XmlJobStorageService().SaveJob(job);
            new XmlUserMappingService().Write(job.Id, new List<Items> { Anna() });

            BackendProgramTests.RunBackend(job.Id);

            Items anna = Status(job, GraphStandInFixture.Anna);
            Assert.Equal((StatusEnum.Error, "No credential or destination"), (anna.Status, anna.Remark));
            // A mailbox that cannot start still leaves one session, marked Completed.
            Assert.Equal("Completed", Assert.Single(Sessions(job)).Status);
        }
    }
}
