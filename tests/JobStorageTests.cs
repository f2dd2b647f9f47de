/*
 * Checks the XML stores against each other: jobs, per-job credentials, user mappings, sessions,
 * progress, migration history and the credential repositories. Each test uses a fresh GUID job id,
 * so the files of different tests do not meet. The exception is the one shared jobs file, which
 * the unreadable-file test saves and restores. Values are read back through new service instances,
 * so only what reached disk counts.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommonAPI;
using LocalOprations;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The files that the wizard's Create step writes and the backend reads (005). In the Graph
    /// collection, as the backend tests there share the one jobs file.
    /// </summary>
    [Collection("Graph")]
    public class JobStorageTests
    {
        [Fact]
        public void SavedJobCredentialsAndMappingReadBackAsTheBackendReadsThem()
        {
            string jobId = System.Guid.NewGuid().ToString();
            var credential = new Credential { TenantId = "tenant", ClientId = "client", ClientSecret = "secret", Domain = "contoso.test" };
            var job = new Job { Id = jobId, Name = "Nightly", DestinationPath = "/backup", BackupFormat = ".eml", isMailBoxSelected = true, SourceCredential = credential };
            var user = new Items { Id = "u1", Name = "Adele", isSelected = true, Type = TypeEnum.MailBox_Online.ToString() };

            new XmlJobStorageService().SaveJob(job);
            new XmlJobCredentialStorageService().SaveCredentials(jobId, credential, null);
            // The item is stored with Type MailBox_Online, yet the assertion below expects to find
            // it under TypeEnum.Mail, the backend's kind.
            new XmlUserMappingService().Write(jobId, new List<Items> { user });

            Job saved = new XmlJobStorageService().GetJob(jobId);
            Credential read = new XmlJobCredentialStorageService().GetCredentials(jobId);
            List<Items> mapping = new XmlUserMappingService().Read(jobId);

            Assert.Equal(("Nightly", "/backup", ".eml", true), (saved.Name, saved.DestinationPath, saved.BackupFormat, saved.isMailBoxSelected));
            Assert.Equal(("tenant", "client", "secret"), (read.TenantId, read.ClientId, read.ClientSecret));
            Assert.Equal("u1", Assert.Single(mapping, x => x.Type == TypeEnum.Mail.ToString()).Id);
        }

        [Fact]
        public void StatusUpdateUnderTheBackendsKindReachesTheItemTheWizardWrote()
        {
            string jobId = System.Guid.NewGuid().ToString();
            var service = new XmlUserMappingService();
            // Both items have Id u1 and differ only in Type, so the update must pick its item by
            // kind and not by id alone.
            service.Write(jobId, new List<Items>
            {
                new Items { Id = "u1", Type = TypeEnum.MailBox_Online.ToString(), Status = StatusEnum.Pending },
                new Items { Id = "u1", Type = TypeEnum.OneDrive_Online.ToString(), Status = StatusEnum.Pending },
            });

            // UserStopped is passed in, yet Stopped is expected to be stored. Only the
            // MailBox_Online item, the one matching TypeEnum.Mail, changes; the OneDrive item
            // stays Pending.
            service.UpdateStatus(jobId, "u1", TypeEnum.Mail, StatusEnum.UserStopped, "Stopped By User");

            List<Items> mapping = service.Read(jobId);
            Assert.Equal(StatusEnum.Stopped, mapping[0].Status);
            Assert.Equal("Stopped By User", mapping[0].Remark);
            Assert.Equal(StatusEnum.Pending, mapping[1].Status);
        }

        [Fact]
        public void UpdatesLeaveAFileTheyCannotReadAsItIs()
        {
            string jobId = System.Guid.NewGuid().ToString();
            string jobs = PathHelper.GetJobFilePath();
            // The jobs file is shared by all jobs, so its text is saved here and put back in
            // finally; if it did not exist, it is deleted again.
            string savedJobs = File.Exists(jobs) ? File.ReadAllText(jobs) : null;
            // Kept overwrites a file with the truncated text <Half, runs an update and requires
            // the file to be unchanged afterwards. An update must therefore not replace a file it
            // failed to parse.
            void Kept(string path, System.Action update)
            {
                File.WriteAllText(path, "<Half");
                update();
                Assert.Equal("<Half", File.ReadAllText(path));
            }
            try
            {
                Kept(jobs, () => new XmlJobStorageService().SaveJob(new Job { Id = jobId }));
            }
            finally
            {
                if (savedJobs == null) File.Delete(jobs); else File.WriteAllText(jobs, savedJobs);
            }
            // StartSession reports the unreadable sessions list by returning null.
            Kept(PathHelper.GetSessionsListFilePath(jobId), () => Assert.Null(new XmlSessionService(jobId).StartSession()));
            Kept(PathHelper.GetUserMappingFilePath(jobId), () => new XmlUserMappingService().UpdateStatus(jobId, "u1", TypeEnum.Mail, StatusEnum.Failed));
            Kept(PathHelper.GetUserProgressFilePath(jobId), () => Assert.Null(new XmlUserProgressService().Write(new UserProgressStatus { JobId = jobId, UserId = "u1" }, false)));
            // The history detail file checked is the one for session 1 of the Mail kind with an
            // empty user id.
            Kept(Path.Combine(PathHelper.GetMigrationDetailsDirectoryPath(jobId, "1", TypeEnum.Mail, ""), "000001.xml"), () => new MigrationHistoryService(jobId, "1", TypeEnum.Mail).Add(new FileProgressStatus()));
            var credentials = new CredentialXmlRepository(EnumDomainRole.Source);
            var credential = new Credential { TenantId = "t1", ClientId = "c1", ClientSecret = "s1", Domain = "contoso.test" };
            Kept(PathHelper.GetO365CredFactoryPath(EnumDomainRole.Source), () => credentials.Write(credential));
            Kept(PathHelper.GetO365CredFactoryPathHistory(EnumDomainRole.Source), () => credentials.WriteHistory(credential));
        }

        [Fact]
        public void WritesThatFailReturnNoPath()
        {
            string jobId = System.Guid.NewGuid().ToString();
            var mapping = new List<Items> { new Items { Id = "u1" } };
            // Creating a directory where each file should go makes every write fail. Each writer
            // must then return null, except the mapping writer, which returns a string starting
            // with Error: .
            foreach (string path in new[] { PathHelper.GetSessionsListFilePath(jobId), PathHelper.GetUserMappingFilePath(jobId), PathHelper.GetUserProgressFilePath(jobId), PathHelper.GetSelectiveFilePath(jobId), PathHelper.GetSelectiveFilePathOne(jobId) })
                Directory.CreateDirectory(path);

            Assert.Null(new XmlSessionService(jobId).StartSession());
            Assert.StartsWith("Error: ", new XmlUserMappingService().Write(jobId, mapping));
            Assert.Null(new XmlUserProgressService().Write(new UserProgressStatus { JobId = jobId, UserId = "u1" }, false));
            Assert.Null(new XmlUserSelectiveMapping().Write(jobId, mapping));
            Assert.Null(new XmlUserSelectiveforOneDrive().Write(jobId, mapping));
        }

        [Fact]
        public void ProgressOfTwoUsersWithTheSamePathsKeepsAnEntryEach()
        {
            string jobId = System.Guid.NewGuid().ToString();
            var progress = new XmlUserProgressService();
            UserProgressStatus Of(string user) => new UserProgressStatus { JobId = jobId, UserId = user, Type = "Mail", SourcePath = "Inbox", DestinationPath = "/backup" };

            progress.Write(Of("u1"), false);
            progress.Write(Of("u2"), false);
            // The third write, for u1 again with true, must leave u2's entry alone even though
            // Type, SourcePath and DestinationPath are the same for both users.
            progress.Write(Of("u1"), true);

            Assert.Equal("u2", Assert.Single(progress.Read(jobId, "u2")).UserId);
        }

        [Fact]
        public void RemoveTakesOutTheCredentialOfItsTenant()
        {
            var credentials = new CredentialXmlRepository(EnumDomainRole.Destination);
            // The destination repository file is deleted first, so only the two credentials
            // written here exist.
            File.Delete(PathHelper.GetO365CredFactoryPath(EnumDomainRole.Destination));
            credentials.Write(new Credential { TenantId = "t1", ClientId = "c1", ClientSecret = "s1", Domain = "one.test" });
            credentials.Write(new Credential { TenantId = "t2", ClientId = "c2", ClientSecret = "s2", Domain = "two.test" });

            // Remove is given only a TenantId, so it must match by tenant alone, and it reports
            // success with true.
            Assert.True(credentials.Remove(new Credential { TenantId = "t1" }));
            Assert.Equal("t2", Assert.Single(credentials.ReadAll()).TenantId);
        }
    }
}
