/*
 * Backs up Office 365 mailboxes into local PST, MSG, EML or PDF files for a job, then runs the
 * job's contact, calendar and task exports and marks finished mailboxes as successful. startBackup
 * checks the license or trial state and builds the destination folder. It then starts one task per
 * user, with at most three running at once; each task calls UserDrive, which picks an exporter by
 * file extension and by whether a date range or incremental mode applies. The credential,
 * date-range and incremental fields that UserDrive and SelectUserDrive read are set only by
 * startBackup, so it must run first on the same instance. The stop flag and the list of backed-up
 * users are instance fields written by those concurrent tasks. ProcessFolders separately copies a
 * tree of Graph mail folders and their messages into a PST file.
 */
namespace LorraVia
{


    using Aspose.Email;
    using Aspose.Email.Storage.Pst;
    using Aspose.Words;
    using CommonAPI;
    using LicenseApi;
    using LocalOprations;
    using MOCommunicator;
    using FolderInfo = Aspose.Email.Storage.Pst.FolderInfo;
    using Solrevo.Office365Backup.Models;

    /// <summary>
    /// One instance holds the state of one mail backup run, so its fields are shared by every
    /// per-user task the run starts.
    /// </summary>
    public class MigrationMailJob
    {
        private int m_ToolId = 33;
        private int m_ModuleId = 34;
        private string m_ModuleName = "Exchange Online Backup";
        private string m_ToolName = "Solrevo Office 365 Backup";
        /// <summary>
        /// Caps the per-user export tasks at three running at once; each task takes a slot before
        /// exporting and returns it in its finally block.
        /// </summary>
        private Semaphore m_SemaphoreForUsersControl = new Semaphore(3, 3);
        /// <summary>
        /// Replaced by the license controller's answer in startBackup; MailSelective reads it
        /// without setting it.
        /// </summary>
        private ToolVersion m_ToolVersion = ToolVersion.Trial;
        /// <summary>
        /// Filled in by startBackup from the job's source credential, or set to null when the job
        /// has none; every exporter builds its token handler from it.
        /// </summary>
        private CommonAPI.Credential m_SrcCred = new CommonAPI.Credential();
        private CommonAPI.Credential m_DesCred = new CommonAPI.Credential();
        private XmlUserMappingService objMappingService = new XmlUserMappingService();
        private XmlFileProgressService fileProgressStatusService = new XmlFileProgressService();
        /// <summary>
        /// Read by ProcessFolders to build its mail operations.
        /// </summary>
        private TokkenHandler? m_objTokenHandler;

        private LogGenerator? m_objLogger;
        private CExecutionHandlerForBackend? m_CExeHandler;
        private CExecutionHandlerForBackend? m_objExecutionHandler;
        private LicenseController? m_LicController;
        /// <summary>
        /// Set to true whenever the tool runs as a trial, and passed to every exporter and to the
        /// contact, calendar and task jobs.
        /// </summary>
        private bool m_demo;
        private string m_jobId;
        /// <summary>
        /// Written by every finishing user task and read by startBackup's finally block and by
        /// ExecuteFullBackup to tell whether the run was stopped.
        /// </summary>
        private bool m_Stop = false;
        private bool Selective = false;
        /// <summary>
        /// startDate and enddate hold the two halves of the job's date filter; they stay empty when
        /// there is no usable filter, and empty startDate selects the exporters' plain
        /// constructors.
        /// </summary>
        string startDate = string.Empty;
        string enddate = string.Empty;
        /// <summary>
        /// Copied from the job in startBackup and passed to the date-range form of each exporter.
        /// </summary>
        private bool incrementalMail = false;
        List<Items> selectiveMail = new List<Items>();
        /// <summary>
        /// Set whenever a license, subscription or module check ends the run, so the finally block
        /// in startBackup writes the job-level "Not subscribed" status.
        /// </summary>
        private bool m_DemoExperied = false;
        /// <summary>
        /// Users whose task finished with no error and no stop; ExecuteFullBackup marks only these
        /// as Success. Tasks add to it under a lock because they finish concurrently.
        /// </summary>
        private List<Items> m_BackedUpUsers = new List<Items>();

        /// <summary>
        /// Runs the mail part of a job: checks licensing per user, exports every accepted mailbox
        /// in parallel tasks, waits for them, then sets a job-level status. When neither a stop nor
        /// a license failure was flagged, it chains into ExecuteFullBackup.
        /// </summary>
        public async Task startBackup(Job objJob, LogGenerator objLogger)
        {
            // The outer try exists for its finally, which writes the job-level status on every
            // path, including the early returns. The inner try logs any exception thrown before
            // the tasks are awaited.
            try
            {
            try
            {

            // Licenses are loaded before any exporter is created.
            ActivateAsposeLic();
            m_LicController = new LicenseController(m_ToolId, m_ToolName);

            var tasks = new List<Task>();
            // Trial, Demo or any other value here decides which of the per-user checks in the loop
            // below apply.
            m_ToolVersion = m_LicController.GetLicenceStatus(ModuleIdentity.Mail);
            m_jobId = objJob.Id;
                Console.WriteLine("In mailbox");
            // An empty BackupFormat falls back to PST. Any other value is matched exactly in
            // UserDrive, so a format it does not list produces no files.
            var FileEx = objJob.BackupFormat;
            if (string.IsNullOrEmpty(FileEx))
            {
                FileEx = ".pst";
            }
            // Only the three fields needed for token requests are copied; a job without a source
            // credential leaves m_SrcCred null and takes the else branch below.
            m_SrcCred = objJob.SourceCredential == null ? null : new CommonAPI.Credential { TenantId = objJob.SourceCredential.TenantId, ClientId = objJob.SourceCredential.ClientId, ClientSecret = objJob.SourceCredential.ClientSecret };
            // With no credential or no destination, every user is marked as an error. The finally
            // block then still calls ExecuteFullBackup, which returns at once because of the same
            // missing values.
            if (m_SrcCred != null && objJob.DestinationPath != null)
            {

                    int AllMailBoxUsers;
                    // An empty user list returns here. The finally block still writes a Pending
                    // job status and calls ExecuteFullBackup, which then returns at its own
                    // user-count check.
                    if (objJob.MailBoxUsersList.Count != 0)
                    {
                        AllMailBoxUsers = objJob.MailBoxUsersList.Count;
                    }
                    else
                    {
                        return;
                    }
                    // Input: full string
                    var startRaw = objJob.dateFilterMail;

                    // Defaults

                    startDate = string.Empty;
                    enddate = string.Empty;
                    // Read later by UserDrive: incremental mode alone is enough to choose the
                    // date-range exporter constructors, even with no date filter.
                    incrementalMail = objJob.incrementalMigration;
                    // Parse
                    if (!string.IsNullOrEmpty(startRaw) && startRaw.Contains("to"))
                    {
                        // The split is on "to " with its trailing space. For "A to B" the parts
                        // are "A " and "B", so startDate keeps a trailing space. A filter with no
                        // "to " yields one part, and one with two yields three; both keep the
                        // empty defaults.
                        var parts = startRaw.Split(new string[] { "to " }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length == 2)
                        {
                            startDate = parts[0];
                            enddate = parts[1];
                        }
                    }
                    // The day's local date in yyyy-MM-dd form names a fresh backup folder for each
                    // day.
                    string currentDate = string.Format("{0:yyyy-MM-dd}", DateTime.Now);
                    if (objJob.incrementalMigration)
                        currentDate = null;

                    // For an incremental job currentDate is null, and concatenating null adds
                    // nothing, so every run writes into the same "Office365_backup_" folder. Other
                    // runs get a folder suffixed with the day's date.
                    var folderName = "Office365_backup_" + currentDate;
                // The final path is DestinationPath/<folderName>/mailbox; CreateDirectory below
                // also creates the dated folder if it is missing.
                var destinationFilePath = Path.Combine(Path.Combine(objJob.DestinationPath, folderName), "mailbox");
                if (!Directory.Exists(destinationFilePath))
                {
                    Directory.CreateDirectory(destinationFilePath);

                }
                var destinationNewFolder = destinationFilePath;
                // Only Email entries of the job's selection are kept; they decide per user whether
                // a selective export applies and are handed to the exporter.
                var FindMail = objJob.MailBoxSelect.Where(x => x.ExchangeType == Type.Email).ToList();
                if (objJob.MailselectiveBackup)
                {
                    Selective = true;
                }
                // The loop only starts tasks and does not wait for them. A return from a license
                // check below leaves tasks already started still running.
                for (int i = 0; i < objJob.MailBoxUsersList.Count(); i++)
                {
                    var userID = objJob.MailBoxUsersList[i];
                    // The per-user database is initialized before the license checks, so it also
                    // happens for a user who is then rejected.
                    DatabaseHandler.InitializeDatabase(userID.Id, objLogger);
                    // In Demo state the first user is marked "Demo Expired" and the whole loop
                    // ends, so no further user is exported.
                    if (m_ToolVersion == ToolVersion.Demo)
                    {
                        objMappingService.UpdateStatus(m_jobId, userID.Id, TypeEnum.Mail, StatusEnum.Error, $"Demo Expired");
                        m_DemoExperied = true;
                        return;
                    }
                    // For a bought license the module is checked for Inactive and then Expired;
                    // either ends the loop for all remaining users after marking the current one.
                    if (m_ToolVersion != ToolVersion.Trial)
                    {
                        //When user buy licence,we will check the status of the licence. When licence expires, Status is become Inactive and tool will stopped.
                        if (m_LicController?.GetModuleStatus(m_ModuleId, m_ModuleName) == ModuleStatus.Inactive)
                        {
                            objMappingService.UpdateStatus(m_jobId, userID.Id, TypeEnum.Mail, StatusEnum.Error, $"Not subscribed");
                            m_DemoExperied = true;
                            return;
                        }

                        //Status of module,If anything wrong ,module will be inactive.
                        if (m_LicController?.GetModuleStatus(m_ModuleId, m_ModuleName) == ModuleStatus.Expired)
                        {
                            objMappingService.UpdateStatus(m_jobId, userID.Id, TypeEnum.Mail, StatusEnum.Error, $"Module Expired");
                            m_DemoExperied = true;
                            return;
                        }
                        var msg = "";
                        var sta = m_LicController.GetItemStatusOnAddItem(m_ModuleId, m_ModuleName, userID.Id, ref msg);
                    }
                    // A trial may back up only one mailbox. The first user seen is recorded, and
                    // any other user is marked as an error and skipped without starting a task.
                    // The recorded user passes on every later run.
                    if (m_ToolVersion == ToolVersion.Trial)
                    {
                        //====CHECK DEMO ACCOUNT CONTROL ======
                        m_demo = true;
                        string DemoUxser = DemoUserTrack.DemoUserIdMailRetrive();
                        // A stored value that is empty or the literal "Empty" counts as no trial
                        // user recorded yet.
                        if (string.IsNullOrEmpty(DemoUxser) || DemoUxser == "Empty")
                        {
                            DemoUserTrack.DemoUserIDMailSave(userID.Id);
                        }
                        else if (userID.Id != DemoUxser)
                        {
                            objMappingService.UpdateStatus(m_jobId, userID.Id, TypeEnum.Mail, StatusEnum.Error, $"You Used Different User in Demo");
                            continue;
                        }

                    }
                    // One progress record per mailbox is passed to the exporter, saved to history,
                    // and written to the progress service twice: first with false after the
                    // export, then with true in the finally block if the task neither failed nor
                    // was stopped.
                    var initialStatus = new FileProgressStatus
                    {
                        JobId = m_jobId,
                        UserId = userID.Id,
                        FileId = "",
                        FileName = "",
                        SourcePath = $"Mailbox: {userID.Name}",
                        DestinationPath = destinationNewFolder,
                        Status = "Running",
                        LastUpdated = DateTime.UtcNow,
                        Type = "Mailbox"
                    };
                    // A history service per user, tagged with the job, session and user id,
                    // receives the progress record once the export returns.
                    MigrationHistoryService m_HistorySave = new MigrationHistoryService(m_jobId, objJob.SessionId, TypeEnum.Mail, userID.Id);

                    // userID, initialStatus and m_HistorySave are declared inside the loop body,
                    // so each task captures its own user's values rather than the last
                    // iteration's.
                    var task = Task.Run(async () =>
                    {
                        string stoppedError = null;
                        try
                        {
                            // WaitOne blocks a thread-pool thread until one of the three slots is
                            // free; the finally block returns the slot.
                            m_SemaphoreForUsersControl.WaitOne();
                            // The per-user target passed to the exporter: the shared mailbox
                            // folder, the user's id and name, and the job's file extension.
                            User mapping = new User
                            {
                                UserId = userID.Id,
                                DestinationPath = destinationNewFolder,
                                UserName = userID.Name,

                                fileExtension = FileEx,
                            };
                            // A mailbox with no folder picked is backed up whole, in a selective job too.
                            await UserDrive(mapping, objLogger, initialStatus, m_HistorySave, objJob.MailselectiveBackup && FindMail.Any(x => x.Id == userID.Id && !string.IsNullOrEmpty(x.Paths) && x.isSelected), FindMail);
                                // UserDrive contains no await and catches its own exceptions, so
                                // these lines run after the export has finished, whether or not it
                                // succeeded.
                                m_HistorySave.Add(initialStatus);
                            // The mailbox stays Pending here; it becomes Success only in
                            // ExecuteFullBackup, after the contact, calendar and task exports.
                            objMappingService.UpdateStatus(m_jobId, mapping.UserId, TypeEnum.Mail, StatusEnum.Pending);
                            fileProgressStatusService.Write(initialStatus, false);
                        }
                        catch (Exception ex)
                        {
                            // Only the message is kept; any non-empty stoppedError makes the
                            // finally block mark this user as an error.
                            stoppedError = ex.Message;
                        }
                        finally
                        {
                            try
                            {
                                // The current job status is read again after each user's export,
                                // so a stop requested while exports run is seen as each task
                                // finishes.
                                m_objExecutionHandler = new CExecutionHandlerForBackend(new XmlExecutionStatusService(), m_jobId);

                                // A stop marks the run as stopped; exceptions from the status
                                // check are swallowed so the semaphore release below still
                                // happens.
                                if (m_objExecutionHandler.GetCurrentJobStatus() == StatusEnum.Stopped)
                                {
                                    m_Stop = true;

                                    stoppedError = "user Stopped";
                                }
                            }
                            catch { }
                            // A clean finish clears m_Stop. Since every task writes this shared
                            // flag, the value seen after all tasks end is the one written by
                            // whichever task finished last.
                            if (string.IsNullOrEmpty(stoppedError))
                            {
                                m_Stop = false;
                                fileProgressStatusService.Write(initialStatus, true);
                                // The list is not thread-safe, so the add is locked;
                                // ExecuteFullBackup reads the list only after all tasks have been
                                // awaited.
                                lock (m_BackedUpUsers) m_BackedUpUsers.Add(userID);
                            }
                            else
                            {
                                // The same "Stopped By User" text is written whether the task
                                // threw an exception or the job was stopped.
                                objMappingService.UpdateStatus(m_jobId, userID.Id, TypeEnum.Mail, StatusEnum.Error, $"Stopped By User");
                            }

                            try
                            {
                                // Release runs in finally so a failed export still frees its slot
                                // for the next waiting user.
                                m_SemaphoreForUsersControl.Release();
                            }
                            catch { }

                        }

                    });
                    // All tasks are collected and, after the loop, waited on together with a
                    // blocking Wait, so the finally block sees every task's result.
                    tasks.Add(task);


                }
                //wait all the tasks end
                Task.WhenAll(tasks).Wait();
            }
            else
            {
                // Each user gets the same error because no export could run without a source
                // credential and a destination.
                foreach (var user in objJob.MailBoxUsersList)
                    objMappingService.UpdateStatus(m_jobId, user.Id, TypeEnum.Mail, StatusEnum.Error, $"No credential or destination");
            }
            }
                catch (Exception ex)
                {
                    // The full exception, including its stack trace, is logged; the finally block
                    // still writes the job status.
                    objLogger.WriteLog("Mail backup failed: " + ex, 282, nameof(startBackup));
                }
            }
            finally
            {
                // The job-level status is stored under the job id in the user mapping service:
                // stop wins over a license failure, and only when neither happened does the run go
                // on to contacts, calendars and tasks.
                if (m_Stop)
            {

                objMappingService.UpdateStatus(m_jobId, objJob.Id, TypeEnum.Mail, StatusEnum.Error, $"stopped by user");

            }
            else if (m_DemoExperied)
            {
                objMappingService.UpdateStatus(m_jobId, objJob.Id, TypeEnum.Mail, StatusEnum.Error, $"Not subscribed");
            }
            else
            {
                objMappingService.UpdateStatus(m_jobId, objJob.Id, TypeEnum.Mail, StatusEnum.Pending, $"");
                // Awaited inside finally, so startBackup completes only after those exports and
                // the final Success marks.
                await ExecuteFullBackup(objJob, objLogger);
            }
            }


        }


        /// <summary>
        /// Runs the selected contact, calendar and task exports one after another once the mail
        /// export has finished, then marks each mailbox whose mail was backed up as Success. It does
        /// nothing if a stop was flagged, the credential or destination is missing, or there are no
        /// users.
        /// </summary>
        public async Task ExecuteFullBackup(Job objJob, LogGenerator objLogger)
        {
            if (m_Stop || objJob.SourceCredential == null || objJob.DestinationPath == null)
                return;
           

            if (objJob.MailBoxUsersList.Count == 0)
            {
                return;
            }
            int userCount = objJob.MailBoxUsersList.Count();
            if (userCount == 0)
            {
                return; // no user to back up
            }

            // Each export runs only when its kind is selected in the job. A failure is logged
            // here, so it cannot end the backend.
            try
            {
                // Each export object is created with the trial flag from the mail run, whether or
                // not its kind is selected; only selected kinds are started.
                MigationContact migrationOneContact = new MigationContact(m_demo); //Export Contacts
                if (objJob.isContactsSelected)
                    await migrationOneContact.startBackup(objJob, objLogger);

                MigrationCalenderJob migrationOneCalender = new MigrationCalenderJob(m_demo); //Export Calender
                if (objJob.isCalendarSelected)
                    await migrationOneCalender.startBackup(objJob, objLogger);

                MigrationTask migrationOneTask = new MigrationTask(m_demo); //Export Tasks
                if (objJob.isTasksSelected)
                    migrationOneTask.startBackup(objJob, objLogger);
            }
            catch (Exception ex)
            {
                objLogger.WriteLog("Contacts, calendar or tasks export failed: " + ex, 339, nameof(ExecuteFullBackup));
            }

            // Runs even when an export above failed, because that failure is caught and logged.
            // Users marked as errors or skipped are never in this list.
            foreach (var user in m_BackedUpUsers)
                objMappingService.UpdateStatus(m_jobId, user.Id, TypeEnum.Mail, StatusEnum.Success);


        }


        /// <summary>
        /// Starts a PST export per selected mailbox directly under the job's destination path, with
        /// no dated subfolder, and returns once all tasks are started without waiting for them. It
        /// reads m_ToolVersion, m_LicController and the credential and date fields as left by
        /// startBackup on this instance.
        /// </summary>
        public void MailSelective(Job objJob, LogGenerator ObjLogger)
        {
            var destinationFolder = objJob.DestinationPath;
            List<Task> tasks = new List<Task>();

            for (int i = 0; i < objJob.MailBoxUsersList.Count(); i++)
            {
                var userID = objJob.MailBoxUsersList[i];

                //check the trial or not
                if (m_ToolVersion == ToolVersion.Demo)
                {
                    objMappingService.UpdateStatus(m_jobId, userID.Id, TypeEnum.Mail, StatusEnum.Error, $"Demo Expired");

                    break;
                }

                // The same Inactive and Expired module checks as in startBackup, each ending the
                // loop after marking the current user.
                if (m_ToolVersion != ToolVersion.Trial)
                {
                    //When user buy licence,we will check the status of the licence. When licence expires, Status is become Inactive and tool will stopped.
                    if (m_LicController.GetModuleStatus(m_ModuleId, m_ModuleName) == ModuleStatus.Inactive)
                    {
                        objMappingService.UpdateStatus(m_jobId, userID.Id, TypeEnum.Mail, StatusEnum.Error, $"Not subscribed");

                        break;
                    }
                    //check the status of module
                    if (m_LicController?.GetModuleStatus(m_ModuleId, m_ModuleName) == ModuleStatus.Expired)
                    {
                        objMappingService.UpdateStatus(m_jobId, userID.Id, TypeEnum.Mail, StatusEnum.Error, $"Module Expired");
                        break;
                    }
                    var msg = "";
                    var sta = m_LicController?.GetItemStatusOnAddItem(m_ModuleId, m_ModuleName, userID.Id, ref msg);

                }
                // Same single-mailbox rule for trials: the first user is recorded, and any other
                // is marked as an error and gets no task.
                if (m_ToolVersion == ToolVersion.Trial)
                {
                    //====CHECK DEMO ACCOUNT CONTROL ======
                    m_demo = true;
                    string DemoUser = DemoUserTrack.DemoUserIdMailRetrive();
                    if (string.IsNullOrEmpty(DemoUser) || DemoUser == "Empty")
                    {
                        DemoUserTrack.DemoUserIDMailSave(userID.Id);

                    }
                    else if (userID.Id != DemoUser)
                    {
                        objMappingService.UpdateStatus(m_jobId, userID.Id, TypeEnum.Mail, StatusEnum.Error, $"You Used Different User in Demo");

                        continue;
                    }

                }

                // Write initial "Running" status for this user/mailbox
                var initialStatus = new FileProgressStatus
                {
                    JobId = m_jobId,
                    UserId = userID.Id,
                    FileId = "",
                    FileName = "",
                    SourcePath = $"Mailbox-Id: {userID.Id}",
                    DestinationPath = objJob.DestinationPath,
                    Status = "Running",
                    LastUpdated = DateTime.UtcNow,
                    Type = "Mailbox"
                };

                // This history service is built without a user id and receives the progress record
                // after the export.
                MigrationHistoryService m_HistorySave = new MigrationHistoryService(m_jobId, objJob.SessionId, TypeEnum.Mail);

                MigrationHistoryService m_HistorySaveSelective = new MigrationHistoryService(m_jobId, objJob.SessionId, TypeEnum.Mail, "");

                // The task mirrors startBackup's per-user task, except that a clean finish marks
                // the user Success at once instead of waiting for other exports.
                var task = Task.Run(async () =>
                {
                    string stoppedError = null;
                    try
                    {
                        m_SemaphoreForUsersControl.WaitOne();
                        User mapping = new User
                        {
                            UserId = userID.Id,
                            DestinationPath = destinationFolder,
                            UserName = userID.Name,

                            fileExtension = ".pst"
                        };

                        // The job's whole selective flag and its full selection list are passed as
                        // they are; SelectUserDrive handles only PST output.
                        await SelectUserDrive(mapping, ObjLogger, initialStatus, m_HistorySave, objJob.MailselectiveBackup, objJob.MailBoxSelect);
                        m_HistorySave.Add( initialStatus);
                        objMappingService.UpdateStatus(m_jobId, mapping.UserId, TypeEnum.Mail, StatusEnum.Pending);
                        fileProgressStatusService.Write(initialStatus, false);
                    }
                    catch (Exception ex)
                    {
                        stoppedError = ex.Message;
                    }

                    finally
                    {
                        try
                        {
                            // Re-reads the job status after the export so a stop requested
                            // meanwhile turns this user's result into an error.
                            m_objExecutionHandler = new CExecutionHandlerForBackend(new XmlExecutionStatusService(), m_jobId);


                            if (m_objExecutionHandler.GetCurrentJobStatus() == StatusEnum.Stopped)
                            {
                                m_Stop = true;

                                stoppedError = "user Stopped";

                            }


                        }
                        catch { }
                        // With no error and no stop, the progress record is written with true and
                        // the user is marked Success right away.
                        if (string.IsNullOrEmpty(stoppedError))
                        {
                            m_Stop = true;
                            fileProgressStatusService.Write(initialStatus, true);
                            objMappingService.UpdateStatus(m_jobId, userID.Id, TypeEnum.Mail, StatusEnum.Success);
                        }

                        else
                        {
                            objMappingService.UpdateStatus(m_jobId, userID.Id, TypeEnum.Mail, StatusEnum.Error, $"Stopped By User");

                        }

                        // In trial mode the recorded trial user is checked again after the export.
                        // If none is recorded, this user is saved; if another user is recorded,
                        // the status just written is replaced with an error.
                        if (m_ToolVersion == ToolVersion.Trial)
                        {
                            //====CHECK DEMO ACCOUNT CONTROL ======
                            m_demo = true;
                            string DemoUser = DemoUserTrack.DemoUserIdMailRetrive();
                            if (string.IsNullOrEmpty(DemoUser) || DemoUser == "Empty")
                            {
                                DemoUserTrack.DemoUserIDMailSave(userID.Id);

                            }
                            else if (userID.Id != DemoUser)
                            {
                                objMappingService.UpdateStatus(m_jobId, userID.Id, TypeEnum.Mail, StatusEnum.Error, $"You Used Different User in Demo");


                            }
                        }

                        try
                        {
                            // The slot is freed last, after every status write for this user.
                            m_SemaphoreForUsersControl.Release();
                        }
                        catch { }
                    }
                });
                    tasks.Add(task);
            }
            }

        /// <summary>
        /// Exports one mailbox to PST with the exporter's plain constructor when no start date is
        /// set, or with the date-range constructor otherwise. Unlike UserDrive it does not catch
        /// exceptions, so they reach the calling task, and any extension other than ".pst" does
        /// nothing.
        /// </summary>
        public async Task SelectUserDrive(User userInfo, LogGenerator logger, FileProgressStatus initialStatus, MigrationHistoryService m_HistorySave, bool selective, List<Items> fullMailboxList)
        {

            if (userInfo.fileExtension == ".pst")
            {
                if (startDate == string.Empty)
                {
                    // A new token handler is built for each mailbox from the source credential set
                    // by startBackup.
                    IFileExtention fileProcessor = new MailPST(new TokkenHandler(
                    m_SrcCred.TenantId,
                    m_SrcCred.ClientId,
                    m_SrcCred.ClientSecret, logger), logger, m_demo, initialStatus, m_jobId, m_HistorySave, selective, fullMailboxList);

                    fileProcessor.SaveMessage(userInfo, logger);
                }
                else
                {
                    IFileExtention fileProcessor = new MailPST(new TokkenHandler(
m_SrcCred.TenantId,
m_SrcCred.ClientId,
m_SrcCred.ClientSecret, logger), logger, m_demo, initialStatus, m_jobId, m_HistorySave, selective, fullMailboxList, startDate, enddate, incrementalMail);

                    fileProcessor.SaveMessage(userInfo, logger);
                }
            }

        }

        /// <summary>
        /// Picks the exporter for the mailbox's file extension. The plain constructor is used only
        /// when there is no start date and the job is not incremental; otherwise the date range and
        /// incremental flag are passed. Exceptions are logged and swallowed, so the calling task
        /// still takes its success path.
        /// </summary>
        public async Task UserDrive(User userInfo, LogGenerator logger, FileProgressStatus initialStatus, MigrationHistoryService m_HistorySave, bool selective, List<Items> fullMailboxList)
        {

            try
            {


                // Extensions are compared exactly, leading dot included, so a value such as ".PST"
                // or "pst" matches no branch and nothing is written.
                if (userInfo.fileExtension == ".pst")
                {
                    // Example: a job with no date filter but incrementalMigration set skips this
                    // branch and passes empty dates with incremental true to the exporter.
                    if (startDate == string.Empty && !incrementalMail)
                    {
                        IFileExtention fileProcessor = new MailPST(new TokkenHandler(
                        m_SrcCred.TenantId,
                        m_SrcCred.ClientId,
                        m_SrcCred.ClientSecret, logger), logger, m_demo, initialStatus, m_jobId, m_HistorySave, selective, fullMailboxList);

                        fileProcessor.SaveMessage(userInfo, logger);
                    }
                    else
                    {
                        IFileExtention fileProcessor = new MailPST(new TokkenHandler(
   m_SrcCred.TenantId,
   m_SrcCred.ClientId,
   m_SrcCred.ClientSecret, logger), logger, m_demo, initialStatus, m_jobId, m_HistorySave, selective, fullMailboxList, startDate, enddate, incrementalMail);

                        fileProcessor.SaveMessage(userInfo, logger);
                    }
                }

                // The MSG, EML and PDF branches repeat the PST choice with their own exporter
                // types; each builds its own token handler from m_SrcCred.
                if (userInfo.fileExtension == ".msg")
                {
                    if (startDate == string.Empty && !incrementalMail)
                    {
                        IFileExtention fileProcessor = new MailMSG(new TokkenHandler(
                            m_SrcCred.TenantId,
                            m_SrcCred.ClientId,
                            m_SrcCred.ClientSecret, logger), logger, m_demo, initialStatus, m_jobId, m_HistorySave, selective, fullMailboxList);

                        fileProcessor.SaveMessage(userInfo, logger);
                    }
                    else
                    {
                        IFileExtention fileProcessor = new MailMSG(new TokkenHandler(
    m_SrcCred.TenantId,
    m_SrcCred.ClientId,
    m_SrcCred.ClientSecret, logger), logger, m_demo, initialStatus, m_jobId, m_HistorySave, selective, fullMailboxList, startDate, enddate, incrementalMail);

                        fileProcessor.SaveMessage(userInfo, logger);
                    }
                }
                if (userInfo.fileExtension == ".eml")
                {
                    if (startDate == string.Empty && !incrementalMail)
                    {
                        IFileExtention fileProcessor = new MailEml(new TokkenHandler(
                        m_SrcCred.TenantId,
                        m_SrcCred.ClientId,
                        m_SrcCred.ClientSecret, logger), logger, m_demo, initialStatus, m_jobId, m_HistorySave, selective, fullMailboxList);

                        fileProcessor.SaveMessage(userInfo, logger);
                    }
                    else
                    {
                        IFileExtention fileProcessor = new MailEml(new TokkenHandler(
                            m_SrcCred.TenantId,
                            m_SrcCred.ClientId,
                            m_SrcCred.ClientSecret, logger), logger, m_demo, initialStatus, m_jobId, m_HistorySave, selective, fullMailboxList, startDate, enddate, incrementalMail);

                        fileProcessor.SaveMessage(userInfo, logger);
                    }
                }

                // PDF output uses the same two constructor forms and the same inputs as the other
                // formats.
                if (userInfo.fileExtension == ".pdf")
                {
                    if (startDate == string.Empty && !incrementalMail)
                    {
                        IFileExtention fileProcessor = new mailPDF(new TokkenHandler(
                                      m_SrcCred.TenantId,
                                      m_SrcCred.ClientId,
                                      m_SrcCred.ClientSecret, logger), logger, m_demo, initialStatus, m_jobId, m_HistorySave, selective, fullMailboxList);

                        fileProcessor.SaveMessage(userInfo, logger);
                    }
                    else
                    {
                        IFileExtention fileProcessor = new mailPDF(new TokkenHandler(
                           m_SrcCred.TenantId,
                           m_SrcCred.ClientId,
                           m_SrcCred.ClientSecret, logger), logger, m_demo, initialStatus, m_jobId, m_HistorySave, selective, fullMailboxList, startDate, enddate, incrementalMail);

                        fileProcessor.SaveMessage(userInfo, logger);
                    }
                }

            }
            catch (Exception ex)
            {
                // Only the message is logged, and nothing is rethrown, so the caller cannot tell
                // this mailbox failed.
                logger.WriteLog($"[Exception]: {ex.Message}", 759, nameof(UserDrive));
            }

        }

        /// <summary>
        /// Loads the Aspose Email and Aspose Words licenses from a license string held in code. Any
        /// failure is swallowed, so the backup goes on whether or not the licenses loaded.
        /// </summary>
        public void ActivateAsposeLic()
        {
            try
            {
                string licStr = "ASPOSE_LICENSE_XML_PLACEHOLDER";
                // The same bytes back two separate streams because each SetLicense call reads its
                // own stream; one shared stream would be left at its end by the first read.
                byte[] licData = System.Text.Encoding.UTF8.GetBytes(licStr);
                System.IO.MemoryStream licStream = new System.IO.MemoryStream(licData);
                System.IO.MemoryStream licStreamWord = new System.IO.MemoryStream(licData);

                Aspose.Email.License license = new Aspose.Email.License();
                license.SetLicense(licStream);

                Aspose.Words.License licenses = new Aspose.Words.License();
                licenses.SetLicense(licStreamWord);

            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Copies a list of Graph mail folders, their messages and all their subfolders into a PST.
        /// Each Graph folder becomes a subfolder of parentPstFolder, or of the PST root on the
        /// first call, and each folder's children are handled by a recursive call with that new PST
        /// folder as parent.
        /// </summary>
        public async Task ProcessFolders(
         List<GraphMailFolder> folders,
         Aspose.Email.Storage.Pst.PersonalStorage pst,
         string user, LogGenerator logger,
         FolderInfo? parentPstFolder = null)
        {
            try
            {
                // The map exists for one call only, so it links Graph folder ids to PST folders
                // among siblings; a repeated id in the same list reuses the folder made for it.
                var folderInfoMap = new Dictionary<string, FolderInfo>();

                foreach (var folder in folders)
                {
                    // Errors are caught per folder and per message, so one bad folder or message
                    // is logged and the rest still proceed.
                    try
                    {
                        logger.WriteLog($"Processing Folder: {folder.displayName}", 810, nameof(ProcessFolders));

                        string returnMessage = "";
                        // A new mail operations object is built for each folder from the
                        // instance's token and execution handlers.
                        var m_objMail = new MailOperations(m_objTokenHandler, logger, m_CExeHandler);

                        // Ensure the folder exists in PST
                        if (!folderInfoMap.ContainsKey(folder.id))
                        {
                            FolderInfo? pstFolder;

                            if (parentPstFolder != null)
                            {
                                pstFolder = parentPstFolder.AddSubFolder(folder.displayName);
                            }
                            else
                            {
                                pstFolder = pst.RootFolder.AddSubFolder(folder.displayName);
                            }

                            folderInfoMap[folder.id] = pstFolder;
                        }

                        var currentPstFolder = folderInfoMap[folder.id];

                        // Get messages from the folder
                        var messagesResult = m_objMail.GetMessages(user, folder.id, ref returnMessage);
                        // A non-empty returnMessage is logged but does not stop processing;
                        // whatever data came back is still used.
                        if (!string.IsNullOrEmpty(returnMessage))
                        {
                            logger.WriteLog($"[Email Error]: {returnMessage}", 843, nameof(ProcessFolders));
                        }

                        // A null result or null data skips the messages, but the subfolders are
                        // still fetched below.
                        if (messagesResult?.Data != null)
                        {
                            foreach (var messageInfo in messagesResult.Data)
                            {
                                try
                                {
                                    // Each message is fetched as MIME bytes; one that fails or
                                    // returns no bytes is skipped without a log entry.
                                    var result = m_objMail.GetMimeContent(user, messageInfo.MessageId, ref returnMessage);
                                    if (result?.IsSuccess == true && result.MimeBytes != null)
                                    {
                                        using (var mimeStream = new MemoryStream(result.MimeBytes))
                                        {
                                            var mailMessage = Aspose.Email.MailMessage.Load(mimeStream);
                                            // The loaded MIME message is converted to MAPI form
                                            // because the PST folder stores MAPI messages.
                                            Aspose.Email.Mapi.MapiMessage? mapi = Aspose.Email.Mapi.MapiMessage.FromMailMessage(mailMessage);

                                            // Add the message to the appropriate folder in PST
                                            currentPstFolder.AddMessage(mapi);
                                            logger.WriteLog($"Saved Email: {messageInfo.MessageId}", 872, nameof(ProcessFolders));
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logger.WriteLog($"Email Error ({messageInfo.MessageId}): {ex.Message}", 880, nameof(ProcessFolders));
                                }
                            }
                        }

                        // Recursive processing for subfolders
                        var subfolders = m_objMail.GetMailFolders(ref returnMessage, user, folder.id);
                        // Subfolders are fetched per folder and processed depth-first with the new
                        // PST folder as their parent, which rebuilds the mailbox's folder tree in
                        // the PST.
                        if (subfolders != null && subfolders.Count > 0)
                        {
                            await ProcessFolders(subfolders, pst, user, logger, currentPstFolder);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.WriteLog($"Folder Error ({folder.displayName}): {ex.Message}", 908, nameof(ProcessFolders));
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches anything thrown outside the per-folder handling so the caller's await
                // does not fail.
                logger.WriteLog($"[ProcessFolders Exception]: {ex.Message}", 916, nameof(ProcessFolders));
            }
        }

  
    }
}
