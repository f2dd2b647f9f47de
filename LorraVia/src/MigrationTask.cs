/*
 * Backs up each mailbox user's To Do tasks in a job to local files. startBackup reads the job's
 * credential, date range and output format, and creates a dated destination folder. It then walks
 * the user list in order, checking for a stop request and the demo limit, runs one user at a time
 * and records mapping status and file progress for each. UserDrive picks a writer class by file
 * extension and calls its SaveMessage. The two methods share JobId, the source credential and the
 * start and end dates through instance fields, so UserDrive relies on startBackup having set them
 * first.
 */
using Aspose.Email;
using CommonAPI;
using LocalOprations;
using MOCommunicator;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;
using static System.Runtime.InteropServices.JavaScript.JSType;


namespace LorraVia
{
    /// <summary>
    /// Carries one user's details to a writer; startBackup fills only UserId, DestinationPath,
    /// UserName and fileExtension.
    /// </summary>
    public class User
    {
        public string UserId { get; set; }
        public string DestinationPath { get; set; }
        public string paths { get; set; }
        public string folderID { get; set; }
        public string UserName { get; set; }
        public string fileExtension { get; set; }
    }
    /// <summary>
    /// Runs a To Do tasks backup job user by user and hands each user to the writer for the chosen
    /// file format.
    /// </summary>
    public class MigrationTask
    {
        private TokkenHandler m_objTokenHandler;
        private readonly LogGenerator m_objLogger;
        private readonly CExecutionHandlerForBackend m_CExeHandler;
        private CExecutionHandlerForBackend m_objExecutionHandler;
        /// <summary>
        /// Records the per-user job status: waiting, skipped, stopped, error, success or completed.
        /// </summary>
        private XmlUserMappingService objMappingService = new XmlUserMappingService();
        /// <summary>
        /// Stores the progress record built for each user, written once more in the finally block
        /// when that user is done.
        /// </summary>
        private XmlFileProgressService fileProgressStatusService = new XmlFileProgressService();
        /// <summary>
        /// Has three slots, but startBackup waits for each user's task before starting the next, so
        /// one call holds at most one slot at a time.
        /// </summary>
        private readonly Semaphore m_SemaphoreForUsersControl = new(3, 3);
        private readonly bool m_demo;
        private bool Selective;
        CommonAPI.Credential m_SrcCred = new CommonAPI.Credential();
        /// <summary>
        /// JobId, startDate and enddate are set by startBackup and read by UserDrive; an empty
        /// startDate makes UserDrive use the writer constructors without a date range.
        /// </summary>
        string JobId = string.Empty;
        string startDate = string.Empty;
        string enddate = string.Empty;
        public MigrationTask(bool demo)
        {
            m_demo = demo;
        }


        public void startBackup(Job objJob, LogGenerator objLogger)
        {
            var backup_task = new List<Task>();

            if (objJob.MailBoxUsersList == null || objJob.MailBoxUsersList.Count == 0)

                return;


            // Kept in a field because UserDrive builds a new token handler from this tenant,
            // client id and secret for each writer.
            JobId = objJob.Id;
            m_SrcCred = new CommonAPI.Credential
            {
                TenantId = objJob.SourceCredential.TenantId,
                ClientId = objJob.SourceCredential.ClientId,
                ClientSecret = objJob.SourceCredential.ClientSecret,
            };

            if (string.IsNullOrEmpty(JobId))
               return;

            if (m_SrcCred == null)
               return;

            var dateFilter = objJob.dateFilterMail;
            startDate = string.Empty;
            enddate = string.Empty;


            // The text is split on "to " with empty parts dropped, so "X to Y" gives "X " and "Y",
            // with the space left on the start date. Text with "to" but no following space, or
            // with more than two parts, leaves both dates empty and the backup unfiltered.
            if (!string.IsNullOrEmpty(dateFilter) && dateFilter.Contains("to"))
            {
                string[] dates = dateFilter.Split(new[] { "to " }, StringSplitOptions.RemoveEmptyEntries);

                if (dates.Length == 2)
                {
                    startDate = dates[0];
                    enddate = dates[1];
                }
            }
            // A missing format falls back to PST.
            string fileEx = objJob.BackupFormat;
            if (string.IsNullOrEmpty(fileEx))
            {
                fileEx = ".pst";
            }
            // Uses the local date, so destination D gives D/Office365_backup_yyyy-MM-dd/mailbox,
            // and runs on the same day share one folder.
            string foldername = $"Office365_backup_{DateTime.Now:yyyy-MM-dd}";
            string baseFolder = Path.Combine(objJob.DestinationPath, foldername);
            string destinationNewFolder = Path.Combine(baseFolder, "mailbox");

            if (!Directory.Exists(destinationNewFolder))
            {
                Directory.CreateDirectory(destinationNewFolder);
            }

            // Items of the MailCalanders type; these drive the selective check per user and are
            // passed on to the writer.
            var FindMail = ((from x in objJob.MailBoxSelect
                             where x.ExchangeType == CommonAPI.Type.MailCalanders
                             select x).ToList());


            if (objJob.MailselectiveBackup)
            {
                Selective = true;
            }

            // Users are handled strictly in list order, one finished before the next begins.
            for (int n = 0; n < objJob.MailBoxUsersList.Count; n++)
            {
                var user = objJob.MailBoxUsersList[n];
                objMappingService.UpdateStatus(JobId, user.Id, TypeEnum.Mailbox, StatusEnum.WatingForJob);
                // A new handler is built for every user so the job status is read fresh each time.
                // The task below reads the same field after the user finishes.
                m_objExecutionHandler = new CExecutionHandlerForBackend(new XmlExecutionStatusService(), JobId);
                // On a stop request, the current user is marked Stopped and the method returns
                // without touching later users.
                if (m_objExecutionHandler.GetCurrentJobStatus() == StatusEnum.Stopped)
                {
                    objLogger.WriteLog("Process Stopped by User");
                    objMappingService.UpdateStatus(JobId, user.Id, TypeEnum.Mail, StatusEnum.Stopped, "stopped by user");
                    return;
                }
                // One progress record per user, with empty file id and name, marked Running from
                // the start.
                var initialStatus = new FileProgressStatus
                {
                    JobId = objJob.Id,
                    UserId = user.Id,
                    FileId = "",
                    FileName = "",
                    SourcePath = "Tasks: " + user.Id,
                    DestinationPath = destinationNewFolder,
                    Status = "Running",
                    LastUpdated = DateTime.UtcNow,
                    Type = "M - Tasks"
                };
                // In demo mode, the first user seen is saved when nothing is stored yet or the
                // stored value is "Empty". Any other user is then marked Skipped, while the saved
                // user keeps being processed.
                if (m_demo == true)
                {
                    string admin_id = DemoUserTrack.DemoUserIdMailRetrive();

                    if (string.IsNullOrEmpty(admin_id) || admin_id == "Empty")
                    {
                        DemoUserTrack.DemoUserIDMailSave(user.Id);
                    }
                    else
                    {
                        if (user.Id != admin_id)
                        {
                            objMappingService.UpdateStatus(JobId, user.Id, TypeEnum.Mailbox, StatusEnum.Skipped, "You Used Different User in Demo");
                            continue;
                        }
                    }
                }

                // A separate history service of the tasks type is made for each user and handed to
                // the writer.
                MigrationHistoryService m_HistorySave = new MigrationHistoryService(JobId, objJob.SessionId, CommonAPI.TypeEnum.tasks);

                // Wait blocks the loop until this user's work, including the finally block, has
                // finished.
                Task.Run(async () =>
                {
                    bool failed = false;
                    try
                    {
                        // Taken inside the try so that the finally block below releases it.
                        m_SemaphoreForUsersControl.WaitOne();

                        User mapping = new()
                        {
                            UserId = user.Id,
                            DestinationPath = destinationNewFolder,
                            UserName = user.Name,
                            fileExtension = fileEx


                        };

                        // A mailbox with no task list picked is backed up whole, in a selective job too.
                        await UserDrive(mapping, objLogger, initialStatus, m_HistorySave, Selective && FindMail.Any(x => x.Id == user.Id && !string.IsNullOrEmpty(x.Paths) && x.isSelected), FindMail);
                        // This stop check runs after the writer returns, before the success status
                        // and the first progress write.
                        if (m_objExecutionHandler.GetCurrentJobStatus() == StatusEnum.Stopped)
                        {
                            objMappingService.UpdateStatus(JobId, user.Id, TypeEnum.Mail, StatusEnum.Skipped, "stopped by user");
                        }

                        objMappingService.UpdateStatus(JobId, mapping.UserId, TypeEnum.Mail, StatusEnum.Success, null);
                        fileProgressStatusService.Write(initialStatus, false);

                    }
                    catch (Exception ex)
                    {
                        // A failed user is logged and marked, and the loop goes on to the next one.
                        failed = true;
                        objLogger.WriteLog("Tasks backup failed for " + user.Id + ": " + ex);
                        objMappingService.UpdateStatus(JobId, user.Id, TypeEnum.Mail, StatusEnum.Error, ex.Message);
                    }
                    finally
                    {
                        try
                        {
                            // This runs even when UserDrive throws, so every user gets a closing
                            // progress record and a final Stopped, Completed or Error state.
                            fileProgressStatusService.Write(initialStatus, true);
                            // The status is read again here, so a stop that came during the backup
                            // marks the user Skipped.
                            if (m_objExecutionHandler.GetCurrentJobStatus() == StatusEnum.Stopped)
                            {
                                objMappingService.UpdateStatus(JobId, user.Id, TypeEnum.Mail, StatusEnum.Skipped, "stopped by user");
                            }
                            else if (!failed)
                            {
                                objMappingService.UpdateStatus(JobId, user.Id, TypeEnum.Mail, StatusEnum.Completed);
                            }
                            // Released only after the progress write and status updates succeed,
                            // because an exception there jumps straight to the catch below.
                            m_SemaphoreForUsersControl.Release();
                        }
                        catch (Exception ex)
                        {
                            // Errors from the closing writes are only logged, so they never reach
                            // the loop.
                            objLogger.WriteLog("eror is" + ex);
                        }
                    }

                }).Wait();
            }
        }

        /// <summary>
        /// The extension is matched exactly against ".pst", ".msg", ".eml" and ".pdf". Any other
        /// value, including a different letter case, matches no branch, and the method returns
        /// without writing anything. There is no await, so SaveMessage runs on the calling thread
        /// and the returned Task is already complete when control comes back.
        /// </summary>
        public async Task UserDrive(User userInfo, LogGenerator logger, FileProgressStatus initialStatus, MigrationHistoryService m_HistorySave, bool selective, List<Items> fullMailboxList)
        {
            if (userInfo.fileExtension == ".pst")
            {
                if (startDate == string.Empty)
                {
                    // Each branch builds a fresh token handler from the stored credential and
                    // passes the same job context. It differs from the other branches only in the
                    // writer class and in whether the date range is added.
                    IFileExtention writer = new TPST(new TokkenHandler(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret, logger), logger, m_demo, initialStatus, JobId, m_HistorySave, selective, fullMailboxList);

                    writer.SaveMessage(userInfo, logger);

                }
                else
                {
                    // The date-range constructor receives startDate and enddate as parsed,
                    // including any trailing space.
                    IFileExtention writer = new TPST(new TokkenHandler(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret, logger), logger, m_demo, initialStatus, JobId, m_HistorySave, selective, fullMailboxList, startDate, enddate);

                    writer.SaveMessage(userInfo, logger);

                }
            }
            if (userInfo.fileExtension == ".msg")
            {
                if (startDate == string.Empty)
                {
                    IFileExtention writer = new TMSG(new TokkenHandler(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret, logger), logger, m_demo, initialStatus, JobId, m_HistorySave, selective, fullMailboxList);
                    writer.SaveMessage(userInfo, logger);

                }
                else
                {
                    IFileExtention writer = new TMSG(new TokkenHandler(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret, logger), logger, m_demo, initialStatus, JobId, m_HistorySave, selective, fullMailboxList, startDate, enddate);
                    writer.SaveMessage(userInfo, logger);

                }
            }

            if (userInfo.fileExtension == ".eml")
            {
                if (startDate == string.Empty)
                {
                    IFileExtention writer = new TEML(new TokkenHandler(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret, logger), logger, m_demo, initialStatus, JobId, m_HistorySave, selective, fullMailboxList);
                    writer.SaveMessage(userInfo, logger);

                }
                else
                {
                    IFileExtention writer = new TEML(new TokkenHandler(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret, logger), logger, m_demo, initialStatus, JobId, m_HistorySave, selective, fullMailboxList, startDate, enddate);
                    writer.SaveMessage(userInfo, logger);
                }
            }

            if (userInfo.fileExtension == ".pdf")
            {
                if (startDate == string.Empty)
                {
                    IFileExtention writer = new TPDF(new TokkenHandler(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret, logger), logger, m_demo, initialStatus, JobId, m_HistorySave, selective, fullMailboxList);
                    writer.SaveMessage(userInfo, logger);

                }
                else
                {
                    IFileExtention writer = new TPDF(new TokkenHandler(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret, logger), logger, m_demo, initialStatus, JobId, m_HistorySave, selective, fullMailboxList, startDate, enddate);
                    writer.SaveMessage(userInfo, logger);
                }
            }
        }
    }
}
