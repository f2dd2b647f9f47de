/*
 * Runs the backend's OneDrive and SharePoint backups end to end against the data folder served by
 * the shared Graph fixture, then compares what lands under each job's destination with the served
 * files, byte for byte. Each test builds a fresh job with NewJob and records its users or sites
 * through BackendProgramTests.Save. It then calls a migration or backup entry point and reads back
 * each item's status from the XML user mapping, keyed by the job id. Tests that add files to the
 * served data remove them in finally blocks, so later tests in the collection see the tree they
 * expect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommonAPI;
using LocalOprations;
using MOCommunicator;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The OneDrive and SharePoint backups (002) as the backend runs them, against the stand-in.
    /// </summary>
    [Collection("Graph")]
    public class OneDriveSharePointTests
    {
        /// <summary>
        /// xUnit hands one instance to every test class of the Graph collection and runs those
        /// tests one after another, which matters because several tests change files under
        /// DataFolder.
        /// </summary>
        private readonly GraphStandInFixture _tenant;

        public OneDriveSharePointTests(GraphStandInFixture tenant)
        {
            _tenant = tenant;
        }

        /// <summary>
        /// Every item is marked selected, and its type is stored as the enum name string, which is
        /// the form Status matches on.
        /// </summary>
        private static Items Item(string id, string name, TypeEnum type) =>
            new Items { Id = id, Name = name, isSelected = true, Type = type.ToString() };

        /// <summary>
        /// A new Guid per call keeps the mapping, status and progress files, all keyed by job id,
        /// apart between tests; the list fields start empty rather than null.
        /// </summary>
        private static Job NewJob() => new Job
        {
            Id = Guid.NewGuid().ToString(),
            Name = "files",
            SourceCredential = GraphStandInFixture.Credential(),
            DestinationPath = GraphStandInFixture.NewDestination(),
            MailBoxUsersList = new List<Items>(),
            OneDriveUsersList = new List<Items>(),
            SitesList = new List<Items>(),
            MailBoxSelect = new List<Items>(),
            OneDriveSelect = new List<Items>(),
            SiteListSelect = new List<Items>(),
        };

        /// <summary>Writes a file of a chunk and a half (10 MB chunks) into the served data.</summary>
        private string WriteLargeFile(params string[] path)
        {
            // The parent folders must already exist in the served data, because File.WriteAllBytes
            // does not create them.
            string file = Path.Combine(new[] { _tenant.DataFolder }.Concat(path).ToArray());
            // At 15 MiB plus 7 bytes, the file holds one whole 10 MB chunk and a partial one, and
            // the odd 7 keeps the last chunk from ending on a round size.
            var bytes = new byte[15 * 1024 * 1024 + 7];
            // The fixed seed gives the same content on every run, and random bytes mean a chunk
            // that is dropped or written out of order changes the bytes compared.
            new Random(8).NextBytes(bytes);
            File.WriteAllBytes(file, bytes);
            return file;
        }

        /// <summary>The files below one folder, by relative path.</summary>
        private static Dictionary<string, string> Files(string folder) =>
            Directory.GetFiles(folder, "*", SearchOption.AllDirectories).ToDictionary(f => Path.GetRelativePath(folder, f), f => f);

        /// <summary>Asserts that saved holds exactly the given files of source, byte-equal.</summary>
        private static void AssertSaved(string source, string saved, params string[] only)
        {
            // An empty only list expects the whole source tree; otherwise it keeps just the listed
            // relative paths, which use the platform separator, so callers build them with
            // Path.Combine.
            var expected = Files(source).Where(f => only.Length == 0 || only.Contains(f.Key)).ToDictionary(f => f.Key, f => f.Value);
            var actual = Files(saved);
            // Comparing the sorted key lists fails on a missing file and on an extra one alike.
            Assert.Equal(expected.Keys.OrderBy(k => k), actual.Keys.OrderBy(k => k));
            foreach (var file in expected)
                Assert.True(File.ReadAllBytes(file.Value).SequenceEqual(File.ReadAllBytes(actual[file.Key])), file.Key);
        }

        /// <summary>
        /// Single throws when the mapping has no row, or more than one row, for that id and type,
        /// so duplicate rows also fail the test.
        /// </summary>
        private static StatusEnum Status(Job job, string id, TypeEnum type) =>
            new XmlUserMappingService().Read(job.Id).Single(x => x.Id == id && x.Type == type.ToString()).Status;

        private string UserDrive(string upn) => Path.Combine(_tenant.DataFolder, "users", upn, "drive");

        private string Library() => Path.Combine(_tenant.DataFolder, "sites", "Marketing", "Documents");

        [Fact]
        public void OneDriveJobSavesEachUsersDriveWholeAndMarksThemSuccess()
        {
            // Putting a file larger than one chunk into the first user's drive makes the
            // whole-drive check below cover a multi-chunk download.
            string large = WriteLargeFile("users", "anna@contoso.onmicrosoft.com", "drive", "Photos", "large.bin");
            try
            {
                Job job = NewJob();
                job.isDriveSelected = true;
                job.OneDriveUsersList = new List<Items> { Item(GraphStandInFixture.Anna, "Anna Berg", TypeEnum.OneDrive), Item(GraphStandInFixture.Ben, "Ben Carter", TypeEnum.OneDrive) };
                // The same user list is saved, so each user has the mapping row that Status reads
                // after the run.
                BackendProgramTests.Save(job, job.OneDriveUsersList);

                // Wait blocks until the migration ends and rethrows any failure wrapped in an
                // AggregateException.
                new Backend.Migration(job).StartMigration(new LogGenerator("tests", job.Id)).Wait();

                // Single on the OneDrive_Backup* match asserts there is exactly one backup folder
                // under each user's display name.
                AssertSaved(UserDrive("anna@contoso.onmicrosoft.com"), Directory.GetDirectories(Path.Combine(job.DestinationPath, "Anna Berg"), "OneDrive_Backup*").Single());
                AssertSaved(UserDrive("ben@contoso.onmicrosoft.com"), Directory.GetDirectories(Path.Combine(job.DestinationPath, "Ben Carter"), "OneDrive_Backup*").Single());
                Assert.Equal(StatusEnum.Success, Status(job, GraphStandInFixture.Anna, TypeEnum.OneDrive));
                Assert.Equal(StatusEnum.Success, Status(job, GraphStandInFixture.Ben, TypeEnum.OneDrive));
                Assert.True(File.Exists(PathHelper.GetFileProgressFilePath(job.Id)));
            }
            finally
            {
                // This runs even when an assert fails, so the served drive returns to its earlier
                // file set for the other tests.
                File.Delete(large);
            }
        }

        [Fact]
        public void SharePointJobSavesTheSiteLibraryWholeAndMarksItSuccess()
        {
            string large = WriteLargeFile("sites", "Marketing", "Documents", "Campaigns", "large.bin");
            try
            {
                Job job = NewJob();
                job.isSitesSelected = true;
                job.SitesList = new List<Items> { Item(GraphStandInFixture.Marketing, "Marketing", TypeEnum.SharePoint) };
                BackendProgramTests.Save(job, job.SitesList);

                new Backend.Migration(job).StartMigration(new LogGenerator("tests", job.Id)).Wait();

                // The SharePoint backup folder sits directly under the destination, with the site
                // name and then the library name below it.
                string backup = Directory.GetDirectories(job.DestinationPath, "SharePoint_Backup*").Single();
                AssertSaved(Library(), Path.Combine(backup, "Marketing", "Documents"));
                Assert.Equal(StatusEnum.Success, Status(job, GraphStandInFixture.Marketing, TypeEnum.SharePoint));
                Assert.True(File.Exists(PathHelper.GetFileProgressFilePath(job.Id)));
            }
            finally
            {
                File.Delete(large);
            }
        }

        [Fact]
        public void SiteWalkReadsEveryPageOfAFoldersChildren()
        {
            // One more file than a page of children (200) holds.
            string many = Directory.CreateDirectory(Path.Combine(Library(), "Many")).FullName;
            // 201 is one page of 200 plus one, so a walk that stops after the first page counts
            // 200 and fails.
            for (int i = 0; i < 201; i++)
                File.WriteAllText(Path.Combine(many, i + ".txt"), "x");
            try
            {
                string error = "";
                // Failures are reported through the ref error string.
                string token = new TokkenHandler(GraphStandInFixture.TenantId, GraphStandInFixture.ClientId, GraphStandInFixture.ClientSecret).GetToken(ref error);

                List<string> walked = new SitesOperations().GetFilesFromSiteAsync(token, GraphStandInFixture.Marketing, "paging").Result;

                // Only lines that start with File: and contain the folder name are counted, so
                // folder lines and files elsewhere in the library do not count.
                Assert.Equal(201, walked.Count(l => l.StartsWith("File:") && l.Contains("Many")));
            }
            finally
            {
                Directory.Delete(many, true);
            }
        }

        [Fact]
        public void SelectiveJobSavesOnlyThePickedFoldersAndWholeUsersWithoutPicks()
        {
            string error = "";
            var credential = GraphStandInFixture.Credential();
            string token = new TokkenHandler(credential.TenantId, credential.ClientId, credential.ClientSecret).GetToken(ref error);
            var drives = new OneDriveOperations(new TokkenHandler(credential.TenantId, credential.ClientId, credential.ClientSecret), new LogGenerator("tests", ""), null);
            // The walk goes down by name from the drive root (empty parent id) to Projects, Alpha
            // and Data, each call taking the previous result's id as its parent.
            string projects = drives.GetItems("", GraphStandInFixture.Ben, ref error).Single(x => x.Name == "Projects").Id;
            string alpha = drives.GetItems(projects, GraphStandInFixture.Ben, ref error).Single(x => x.Name == "Alpha").Id;
            string data = drives.GetItems(alpha, GraphStandInFixture.Ben, ref error).Single(x => x.Name == "Data").Id;
            var sites = new SitesOperations();
            string library = sites.GetDrivesAsync(token, GraphStandInFixture.Marketing, null).Result.Single(x => x.Name == "Documents").Id;
            // Passing root as the folder id lists the top level of the library, where both
            // Campaigns and welcome.txt are found.
            var root = sites.GetSharePointItemsAsync(token, GraphStandInFixture.Marketing, library, "root", logger: null).Result;
            string campaigns = root.Single(x => x.Name == "Campaigns").Id;
            string welcome = root.Single(x => x.Name == "welcome.txt").Id;
            // The 2024 folder is found inside Campaigns, so its id can be saved as a folder pick.
            string year = sites.GetSharePointItemsAsync(token, GraphStandInFixture.Marketing, library, campaigns, logger: null).Result.Single(x => x.Name == "2024").Id;

            Job job = NewJob();
            job.isDriveSelected = true;
            job.isSitesSelected = true;
            job.OneDriveBackupBool = true;
            job.SharePointBool = true;
            BackendProgramTests.Save(job, new List<Items>
            {
                Item(GraphStandInFixture.Anna, "Anna Berg", TypeEnum.OneDrive_Online),
                Item(GraphStandInFixture.Ben, "Ben Carter", TypeEnum.OneDrive_Online),
                Item(GraphStandInFixture.Marketing, "Marketing", TypeEnum.SharePoint_Online),
            });
            // The picks as the wizard writes them: folders and files by id, under their folder path.
            new XmlUserSelectiveforOneDrive().Write(job.Id, new List<Items>
            {
                new Items { Id = GraphStandInFixture.Ben, Name = "Data", isSelected = true, Type = TypeEnum.OneDrive_Online.ToString(), folderId = data, Paths = "Projects/Alpha/Data", folderPaths = "Projects/Alpha" },
                new Items { Id = GraphStandInFixture.Marketing, Name = "2024", isSelected = true, Type = TypeEnum.SharePoint_Online.ToString(), driveId = library, folderId = year, Paths = $"{GraphStandInFixture.Marketing}/{library}/Campaigns/2024", folderPaths = "Campaigns" },
                new Items { Id = GraphStandInFixture.Marketing, Name = "welcome.txt", isSelected = true, IsFile = true, Type = TypeEnum.SharePoint_Online.ToString(), driveId = library, fileId = welcome, Paths = $"{GraphStandInFixture.Marketing}/{library}/welcome.txt", folderPaths = "" },
            });

            // This test goes through RunBackend with only the job id, while the other tests call
            // Migration or the backup classes directly.
            BackendProgramTests.RunBackend(job.Id);

            // The first user has no picks, so that user's whole drive is expected.
            AssertSaved(UserDrive("anna@contoso.onmicrosoft.com"), Directory.GetDirectories(Path.Combine(job.DestinationPath, "Anna Berg"), "OneDrive_Backup*").Single());
            // For the second user, only the file inside the picked Data folder may appear.
            AssertSaved(UserDrive("ben@contoso.onmicrosoft.com"), Directory.GetDirectories(Path.Combine(job.DestinationPath, "Ben Carter"), "OneDrive_Backup*").Single(),
                Path.Combine("Projects", "Alpha", "Data", "values.csv"));
            string backup = Directory.GetDirectories(job.DestinationPath, "SharePoint_Backup*").Single();
            // The picked 2024 folder brings both of its files, and the separate file pick adds
            // welcome.txt from the library root.
            AssertSaved(Library(), Path.Combine(backup, "Marketing", "Documents"),
                Path.Combine("Campaigns", "2024", "plan.txt"), Path.Combine("Campaigns", "2024", "budget.csv"), "welcome.txt");
            Assert.Equal(StatusEnum.Success, Status(job, GraphStandInFixture.Ben, TypeEnum.OneDrive));
            Assert.Equal(StatusEnum.Success, Status(job, GraphStandInFixture.Marketing, TypeEnum.SharePoint));
        }
    
        [Fact]
        public void StoppedJobSavesNoFilesAndMarksEachUserAndSiteStopped()
        {
            Job job = NewJob();
            job.isDriveSelected = true;
            job.OneDriveUsersList = new List<Items> { Item(GraphStandInFixture.Anna, "Anna Berg", TypeEnum.OneDrive), Item(GraphStandInFixture.Ben, "Ben Carter", TypeEnum.OneDrive) };
            job.SitesList = new List<Items> { Item(GraphStandInFixture.Marketing, "Marketing", TypeEnum.SharePoint) };
            BackendProgramTests.Save(job, job.OneDriveUsersList.Concat(job.SitesList).ToList());
            // Stopped is written before either backup starts, so both of them see it from their
            // first check.
            new XmlExecutionStatusService().Update(job.Id, new ExecutionStatus { JobId = job.Id, Status = StatusEnum.Stopped });

            // The two backup classes are called directly, so the SharePoint one runs even though
            // isSitesSelected is not set.
            new EnumOneDrive.OneDriveEnurum().startBackup(job, new LogGenerator("tests", job.Id)).Wait();
            new EnumSharePoint.MigrationSharePoint().startBackup(job, new LogGenerator("tests", job.Id)).Wait();

            // Searching all subfolders makes any saved file, at any depth, fail the test.
            Assert.Empty(Directory.GetFiles(job.DestinationPath, "*", SearchOption.AllDirectories));
            Assert.Equal(StatusEnum.Stopped, Status(job, GraphStandInFixture.Anna, TypeEnum.OneDrive));
            Assert.Equal(StatusEnum.Stopped, Status(job, GraphStandInFixture.Ben, TypeEnum.OneDrive));
            Assert.Equal(StatusEnum.Stopped, Status(job, GraphStandInFixture.Marketing, TypeEnum.SharePoint));
        }

        [Fact]
        public void DateRangeKeepsOnlyFilesModifiedInItAndIncrementalRunsShareOneFolder()
        {
            // These times fall inside the filter range as UTC, one close to its last day's end and
            // one close to its first day's start.
            File.SetLastWriteTimeUtc(Path.Combine(UserDrive("ben@contoso.onmicrosoft.com"), "todo.txt"), new DateTime(2020, 3, 31, 22, 0, 0));
            File.SetLastWriteTimeUtc(Path.Combine(Library(), "welcome.txt"), new DateTime(2020, 3, 1, 1, 0, 0));
            Job job = NewJob();
            job.isDriveSelected = true;
            job.OneDriveUsersList = new List<Items> { Item(GraphStandInFixture.Ben, "Ben Carter", TypeEnum.OneDrive) };
            job.SitesList = new List<Items> { Item(GraphStandInFixture.Marketing, "Marketing", TypeEnum.SharePoint) };
            // Both filters take the same range string.
            job.dateFilterOneDrive = job.dateFilterSharepoint = "01-03-2020 to 31-03-2020";
            job.incrementalOndrive = job.incrementalSharePoint = true;

            // With incremental on, the second run must reuse the first run's folder, which is why
            // the checks below use the fixed folder names instead of a wildcard match.
            for (int run = 0; run < 2; run++)
            {
                new EnumOneDrive.OneDriveEnurum().startBackup(job, new LogGenerator("tests", job.Id)).Wait();
                new EnumSharePoint.MigrationSharePoint().startBackup(job, new LogGenerator("tests", job.Id)).Wait();
            }

            AssertSaved(UserDrive("ben@contoso.onmicrosoft.com"), Path.Combine(job.DestinationPath, "Ben Carter", "OneDrive_Backup"), "todo.txt");
            // In the library, only welcome.txt falls in the range, so the library backup must hold
            // that one file.
            AssertSaved(Library(), Path.Combine(job.DestinationPath, "SharePoint_Backup", "Marketing", "Documents"), "welcome.txt");
        }
}
}
