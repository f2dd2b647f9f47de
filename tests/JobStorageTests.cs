using System.Collections.Generic;
using System.Linq;
using CommonAPI;
using LocalOprations;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The files that the wizard's Create step writes and the backend reads (005).
    /// </summary>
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
            service.Write(jobId, new List<Items>
            {
                new Items { Id = "u1", Type = TypeEnum.MailBox_Online.ToString(), Status = StatusEnum.Pending },
                new Items { Id = "u1", Type = TypeEnum.OneDrive_Online.ToString(), Status = StatusEnum.Pending },
            });

            service.UpdateStatus(jobId, "u1", TypeEnum.Mail, StatusEnum.UserStopped, "Stopped By User");

            List<Items> mapping = service.Read(jobId);
            Assert.Equal(StatusEnum.Stopped, mapping[0].Status);
            Assert.Equal("Stopped By User", mapping[0].Remark);
            Assert.Equal(StatusEnum.Pending, mapping[1].Status);
        }
    }
}
