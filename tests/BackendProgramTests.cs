/*
 * Runs the Backend program's entry point on jobs saved through the same XML storage services that
 * the wizard's Create step uses, then checks the session, the dashboard's recent jobs and the
 * files under the destination. Save and RunBackend are internal static so that other test classes,
 * such as the contacts, calendar and tasks tests, can save and run their jobs the same way.
 * RunBackend swaps the process-wide Console.Out for a StringWriter, so tests that use it must not
 * run at the same time. The Graph collection gives that, because xUnit runs the tests of one
 * collection one after another and shares GraphStandInFixture between them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommonAPI;
using LocalOprations;
using Xunit;

namespace Tests
{
    /// <summary>
    /// "Backend &lt;jobId&gt;" (004) on jobs saved as the wizard saves them.
    /// </summary>
    [Collection("Graph")]
    public class BackendProgramTests
    {
        /// <summary>
        /// Its DataFolder holds the files the tenant serves, so a downloaded file can be compared
        /// byte for byte with its source.
        /// </summary>
        private readonly GraphStandInFixture _tenant;

        public BackendProgramTests(GraphStandInFixture tenant)
        {
            _tenant = tenant;
        }

        /// <summary>
        /// Saves the job, its credentials and its mapping as the wizard's Create step does.
        /// </summary>
        internal static void Save(Job job, List<Items> mapping)
        {
            // The job, its credentials and its mapping are all keyed by job.Id, the only argument
            // the backend is given, so all three must be saved before RunBackend.
            new XmlJobStorageService().SaveJob(job);
            new XmlJobCredentialStorageService().SaveCredentials(job.Id, job.SourceCredential, null);
            new XmlUserMappingService().Write(job.Id, mapping);
        }

        internal static string RunBackend(params string[] args)
        {
            // Whatever the entry point prints goes here, and the tests search this text for its
            // messages.
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                // Main takes a string[], so args is wrapped as the single element of the parameter
                // array. Passed bare, a string[] would be read as the parameter list itself, one
                // parameter per string. An exception thrown inside Main reaches the caller wrapped
                // in a TargetInvocationException.
                typeof(Backend.Migration).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restored in finally, so that output written after a failed run does not go into
                // a StringWriter that is no longer read.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>The text of today's log that "Backend jobId" writes for the job.</summary>
        internal static string BackendLog(string jobId) =>
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Logs", "main_TempLog", $"{jobId}_{DateTime.Now:yyyyMMdd}.log"));

        /// <summary>
        /// One mapping item of each kind (mailbox, OneDrive, SharePoint site) in a single job, with
        /// all three kinds selected on the job.
        /// </summary>
        [Fact]
        public void JobWithMailOneDriveAndSiteRunsAllThreeBackups()
        {
            // A fresh Guid and destination keep this run's sessions, logs and files apart from
            // those of every other test.
            var job = new Job
            {
                Id = Guid.NewGuid().ToString(),
                Name = "all kinds",
                SourceCredential = GraphStandInFixture.Credential(),
                DestinationPath = GraphStandInFixture.NewDestination(),
                BackupFormat = ".eml",
                isMailBoxSelected = true,
                isDriveSelected = true,
                isSitesSelected = true,
            };
            // The Type of each item is the TypeEnum name as a string, and it decides which backup
            // handles the item.
            Save(job, new List<Items>
            {
                new Items { Id = GraphStandInFixture.Anna, Name = "Anna Berg", isSelected = true, Type = TypeEnum.MailBox_Online.ToString() },
                new Items { Id = GraphStandInFixture.Ben, Name = "Ben Carter", isSelected = true, Type = TypeEnum.OneDrive_Online.ToString() },
                new Items { Id = GraphStandInFixture.Marketing, Name = "Marketing", isSelected = true, Type = TypeEnum.SharePoint_Online.ToString() },
            });

            // The printed output is not needed here; the checks read what the run left in storage
            // and on disk.
            RunBackend(job.Id);

            // Assert.Single also fails if the run created no session or more than one.
            Assert.Equal("Completed", Assert.Single(new XmlSessionService(job.Id).GetAllSessions()).Status);
            // The dashboard's recent jobs list the run, ended.
            Assert.Equal(("all kinds", "Inactive"), new RecentJobsOperations().GetJobData().Where(x => x.jobGuid == job.Id).Select(x => (x.JobName, x.Status)).Single());
            // Every file the run wrote at any depth, so the three checks below can each find their
            // own kind.
            string[] files = Directory.GetFiles(job.DestinationPath, "*", SearchOption.AllDirectories);
            // Anna's mail lands under her display name, in Mailbackup and then the mail folder
            // name, saved in the job's .eml format.
            Assert.Contains(files, f => f.Contains(Path.Combine("Anna Berg", "Mailbackup", "Inbox")) && f.EndsWith(".eml"));
            // Assert.Single makes sure exactly one values.csv was written for Ben's drive.
            string values = Assert.Single(files, f => f.EndsWith(Path.Combine("Alpha", "Data", "values.csv")));
            // The source file sits under the served user's drive folder, so equal bytes show the
            // file was downloaded unchanged.
            Assert.Equal(File.ReadAllBytes(Path.Combine(_tenant.DataFolder, "users", "ben@contoso.onmicrosoft.com", "drive", "Projects", "Alpha", "Data", "values.csv")), File.ReadAllBytes(values));
            // A site's files keep the path site name, library, then folders.
            Assert.Contains(files, f => f.EndsWith(Path.Combine("Marketing", "Documents", "Campaigns", "2024", "plan.txt")));
        }

        /// <summary>
        /// Neither case has a saved job to run; each only prints a message.
        /// </summary>
        [Fact]
        public void MissingArgumentAndUnknownJobEachSaySoAndEnd()
        {
            // With no arguments at all, the entry point reports the missing job id.
            Assert.Contains("JobId argument is missing.", RunBackend());
            // An id with no saved job is named in the message.
            Assert.Contains("No saved job has the id nosuchjob.", RunBackend("nosuchjob"));
        }
    }
}
