using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommonAPI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The mail job (001) as the backend runs it, against the stand-in.
    /// </summary>
    [Collection("Graph")]
    public class MailJobTests
    {
        private readonly GraphStandInFixture _tenant;

        public MailJobTests(GraphStandInFixture tenant)
        {
            _tenant = tenant;
        }

        private static Job MailJob(string format, params Items[] users) => new Job
        {
            Id = System.Guid.NewGuid().ToString(),
            Name = "mail",
            SourceCredential = GraphStandInFixture.Credential(),
            DestinationPath = GraphStandInFixture.NewDestination(),
            BackupFormat = format,
            isMailBoxSelected = true,
            MailBoxUsersList = users.ToList(),
            MailBoxSelect = new List<Items>(),
        };

        private static Items Anna() => new Items { Id = GraphStandInFixture.Anna, Name = "Anna Berg", isSelected = true, Type = TypeEnum.Mail.ToString() };

        /// <summary>Subjects of the user's served messages.</summary>
        private List<string> ServedSubjects(string upn) =>
            Directory.GetFiles(Path.Combine(_tenant.DataFolder, "users", upn, "mail"), "*.eml", SearchOption.AllDirectories)
                .Select(f => MimeKit.MimeMessage.Load(f).Subject).OrderBy(s => s).ToList();

        [Fact]
        public void EmlJobSavesEveryMessageOfTheUserAsEml()
        {
            Job job = MailJob(".eml", Anna());

            new LorraVia.MigrationMailJob().startBackup(job, new LogGenerator("tests", job.Id)).Wait();

            var saved = Directory.GetFiles(job.DestinationPath, "*.eml", SearchOption.AllDirectories)
                .Where(f => f.Contains(Path.Combine("Anna Berg", "Mailbackup")))
                .Select(f => MimeKit.MimeMessage.Load(f).Subject).OrderBy(s => s).ToList();
            Assert.Equal(ServedSubjects("anna@contoso.onmicrosoft.com"), saved);
        }
    }
}
