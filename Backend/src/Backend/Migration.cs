/*
 * Runs one backup job across SharePoint, OneDrive and mail. StartMigration records the job as
 * active in the recent-jobs store and marks its run state InProgress. It then opens a session,
 * writes the session id onto the shared Job, sets every mapped item's status to Failed, starts one
 * task per service and blocks until all three end. Each service method builds its own migrator,
 * hands it the same Job and logger, and swallows its own errors, so one service failing leaves the
 * others running. Afterwards the session is closed as stopped or completed, the job is marked
 * inactive and the user mapping file is copied into the session's folder.
 */
using CommonAPI;
using LicenseApi;
using LocalOprations;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Backend
{
    public class Migration
    {
        /// <summary>
        /// The job handed to all three migrators; StartMigration sets its SessionId before any of
        /// them start.
        /// </summary>
        private Job m_JobObj;
        private LicenseApi.ToolVersion m_toolVersion;
        private string m_ToolName = "";
        private int m_ToolIndex = 1;
        List<Task> m_TasksList = new List<Task>();
        private string id;
        private XmlUserMappingService objMappingService = new XmlUserMappingService();
        public Migration(Job objJob)
        {
            m_JobObj = objJob;
        }

        /// <summary>
        /// Returns only after all three service runs have ended, because the body waits on them
        /// with blocking Wait calls and contains no await.
        /// </summary>
        public async Task StartMigration(LogGenerator objLogger)
        {
            RecentJobsOperations objRecentJob = new RecentJobsOperations();
            RecentJobData recentJob = new RecentJobData();
            try
            {
                recentJob.Status = "Active";
                recentJob.JobName = m_JobObj.Name;
                recentJob.jobGuid = m_JobObj.Id;
                recentJob.LastRun = DateTime.Now.ToString();
                objRecentJob.UpdateJobData(recentJob);

                CExecutionHandlerForBackend objExecutionHandler =
                                     new CExecutionHandlerForBackend(new XmlExecutionStatusService(), m_JobObj.Id);
                // A stop or pause left from an earlier run does not hold this one.
                objExecutionHandler.UpdateCurrentJobStatus(StatusEnum.InProgress);

                XmlSessionService objSessionService = new XmlSessionService(m_JobObj.Id);
                string sessionId = objSessionService.StartSession();
                // Set before the tasks are created, so every migrator receives a Job that already
                // carries this session id.
                m_JobObj.SessionId = sessionId;

                XmlUserMappingService objReadUserMapping = new XmlUserMappingService();
                var data = objReadUserMapping.Read(m_JobObj.Id);


                List<Items> MailBoxUsersListObj = new List<Items>();
                List<Items> OneDriveUsersListObj = new List<Items>();
                List<Items> SitesListObj = new List<Items>();

                // Items are sorted by an exact, case-sensitive match of Type against the enum
                // names. An item with Type "Mail" goes to the mailbox list, while "mail" or any
                // other value matches no branch and is dropped. The per-item catch skips an entry
                // that throws, such as a null one, and the loop goes on.
                for (int i = 0; i < data.Count; i++)
                {
                    try
                    {
                        if (data[i].Type == TypeEnum.SharePoint.ToString())
                            SitesListObj.Add(data[i]);
                        else if (data[i].Type == TypeEnum.OneDrive.ToString())
                            OneDriveUsersListObj.Add(data[i]);
                        else if (data[i].Type == TypeEnum.Mail.ToString())
                            MailBoxUsersListObj.Add(data[i]);
                    }
                    catch (Exception) { }
                }

                XmlUserSelectiveMapping objSelectiveUserMapping = new XmlUserSelectiveMapping();
                var dataSelective = objSelectiveUserMapping.Read(m_JobObj.Id);

                List<Items> mailBoxSelect = new List<Items>();
                List<Items> onedriveSelect = new List<Items>();
                List<Items> siteListSelect = new List<Items>();

                for (int i = 0; i < data.Count; i++)
                {
                    try
                    {
                        if (data[i].Type == TypeEnum.SharePoint.ToString())
                            siteListSelect.Add(data[i]);
                        else if (data[i].Type == TypeEnum.OneDrive.ToString())
                            onedriveSelect.Add(data[i]);
                        else if (data[i].Type == TypeEnum.Mail.ToString())
                            mailBoxSelect.Add(data[i]);
                    }
                    catch (Exception) { }
                }



                // Every mapped item is stored as Failed, with an empty reason, before any
                // migration task starts, so an item that no later step updates keeps that status.
                foreach (var item in MailBoxUsersListObj)
                {
                    var id = item.Id;
                    var reason = "";
                    if (item == null)
                    {
                        reason = "string Empty";
                    }
                    objMappingService.UpdateStatus(m_JobObj.Id, id, TypeEnum.Mail, StatusEnum.Failed, reason);
                }
                foreach (var item in OneDriveUsersListObj)
                {
                    var id = item.Id;
                    var reason = "";
                    if (item == null)
                    {
                        reason = "string Empty";
                    }
                    objMappingService.UpdateStatus(m_JobObj.Id, id, TypeEnum.OneDrive, StatusEnum.Failed, reason);
                }

                foreach (var item in SitesListObj)
                {
                    var id = item.Id;
                    var reason = "";
                    if (item == null)
                    {
                        reason = "string Empty";
                    }
                    objMappingService.UpdateStatus(m_JobObj.Id, id, TypeEnum.SharePoint, StatusEnum.Failed, reason);
                }

                try
                {


                    // Each lambda holds its pool thread until that service's startBackup finishes;
                    // the three services run at the same time and share m_JobObj and objLogger.
                    Task sharepointTask = Task.Run(() => { MigrateSharePoints(objLogger); });
                    Task oneDriveTask = Task.Run(() => { MigrateOneDrive(objLogger); });
                    Task mailboxTask = Task.Run(() => { MigrateMailBoxMail(objLogger); });

                    m_TasksList.Add(oneDriveTask);
                    m_TasksList.Add(mailboxTask);
                    m_TasksList.Add(sharepointTask);
                    // Blocks until every task has ended; each service method catches its own
                    // exceptions, so none of the three tasks faults from an error inside a
                    // migrator.
                    Task.WhenAll(m_TasksList).Wait();
                }
                catch (Exception)
                {
                }
                finally
                {
                    try
                    {
                        // Read only after all tasks end, so a Stopped set during the run is seen
                        // here; any other status, including one still InProgress, closes the
                        // session as Completed.
                        var status = objExecutionHandler.GetCurrentJobStatus();
                        recentJob.Status = "Inactive";
                        if (status == CommonAPI.StatusEnum.Stopped)
                        {
                            objLogger.WriteLog("Process Stopped by User", 231, "StartMigration");
                            objSessionService.EndSession(sessionId, "Process Stopped by User");
                        }
                        else
                        {
                            objSessionService.EndSession(sessionId, "Completed");
                        }
                        string UserMappingfilename = CommonAPI.PathHelper.GetUserMappingFilePath(m_JobObj.Id);
                        string UserMappingDestination = CommonAPI.PathHelper.GetUserItemDirPathForSession(m_JobObj.Id, sessionId);

                        // The entry is saved as Inactive before the file copy, so a failing copy,
                        // which the empty catch swallows, does not leave the job shown as Active.
                        objRecentJob.UpdateJobData(recentJob);
                        // File.Copy without the overwrite flag throws if the destination file
                        // already exists.
                        System.IO.File.Copy(UserMappingfilename, UserMappingDestination);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the setup steps before the task launch end up here and are logged
                // with the exception text; nothing is rethrown to the caller.
                objLogger.WriteLog(" Something went wrong in session" + ex, 254, "StartMigration");
            }

        }

        /// <summary>
        /// Waits on startBackup on the current thread and discards any exception, including the
        /// AggregateException that Wait raises for a faulted backup, so the task running this
        /// always completes normally.
        /// </summary>
        private void MigrateMailBoxMail(LogGenerator objLogger)
        {
            try
            {
                LorraVia.MigrationMailJob objMigrationMailJob = new LorraVia.MigrationMailJob();
                objMigrationMailJob.startBackup(m_JobObj, objLogger).Wait();
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Same pattern as the mail method, for SharePoint: blocks on startBackup and discards any
        /// exception.
        /// </summary>
        private void MigrateSharePoints(LogGenerator objLogger)
        {
            try
            {
                EnumSharePoint.MigrationSharePoint objMigrationSharePoint = new EnumSharePoint.MigrationSharePoint(); ;
                objMigrationSharePoint.startBackup(m_JobObj, objLogger).Wait();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same blocking-and-discard pattern, for OneDrive.
        /// </summary>
        private void MigrateOneDrive(LogGenerator objLogger)
        {
            try
            {
                EnumOneDrive.OneDriveEnurum oneDriveEnurum = new EnumOneDrive.OneDriveEnurum();
                oneDriveEnurum.startBackup(m_JobObj, objLogger).Wait();

            }
            catch (Exception)
            {
            }

        }
    }

    /// <summary>
    /// Groups a job's mapping items with source and destination credentials; all three are set once
    /// in the constructor and exposed read-only.
    /// </summary>
    internal class MigrationServices
    {
        public List<Items> UserMappingData { get; }
        public Credential SourceCredential { get; }
        public Credential DestinationCredential { get; }

        public MigrationServices(List<Items> userMappingData, Credential sourceCredential, Credential destinationCredential)
        {
            UserMappingData = userMappingData;
            SourceCredential = sourceCredential;
            DestinationCredential = destinationCredential;
        }

    }
}
