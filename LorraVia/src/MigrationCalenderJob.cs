/*
 * Backs up the calendars of the mailbox users listed in a job. startBackup reads the job's
 * credentials, format, date filter and destination, and creates a dated mailbox folder. It then
 * walks the users in order, sets each user's status and checks for a user stop. It hands each user
 * to UserDrive on a worker task and waits for that task to finish. UserDrive picks a writer for
 * the chosen file extension and passes it the source credential and date range, which are held in
 * fields. ProcessDriveItems is a separate path that writes calendars fetched through
 * CalendarOperations into one PST, and it needs OneDriveEnurum to have set the token handler,
 * logger and execution handler first.
 */
using CommonAPI;
using LocalOprations;
using MOCommunicator;
using static MOCommunicator.CalendarOperations;
using FolderInfo = MOCommunicator.CalendarOperations.FolderInfo;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LorraVia;

public class MigrationCalenderJob
{
    #region Variables
    /// <summary>
    /// Set only by OneDriveEnurum and read by ProcessDriveItems when it builds CalendarOperations.
    /// </summary>
    TokkenHandler m_objTokenHandler;
    LogGenerator m_objLogger;
    /// <summary>
    /// These are compared exactly with the job's BackupFormat in UserDrive. An empty format falls
    /// back to FormatPST, while any other text, including a different letter case, matches none of
    /// the four and produces no output.
    /// </summary>
    private const string FormatPST = ".pst";
    private const string FormatEML = ".eml";
    private const string FormatPDF = ".pdf";
    private const string FormatMSG = ".msg";
    /// <summary>
    /// m_CExeHandler comes from OneDriveEnurum and goes to CalendarOperations.
    /// m_objExecutionHandler is rebuilt for each user in startBackup and read by the worker task
    /// for its stop checks.
    /// </summary>
    private CExecutionHandlerForBackend m_CExeHandler;
    CExecutionHandlerForBackend m_objExecutionHandler;


    /// <summary>
    /// Must be called before ProcessDriveItems, which otherwise hands the fields' default null
    /// values to CalendarOperations.
    /// </summary>
    public void OneDriveEnurum(TokkenHandler tokenHandler ,  LogGenerator logger, CExecutionHandlerForBackend exeHandler)
    {
        m_objTokenHandler = tokenHandler;
        m_objLogger = logger;
        m_CExeHandler = exeHandler;
    }

    string m_jobId;
    /// <summary>
    /// Has three slots; each user's worker task takes one and gives it back in its finally block.
    /// Since startBackup waits on each task before it starts the next, one loop holds at most one
    /// slot at a time.
    /// </summary>
    Semaphore m_SemaphoreForUsersControl = new Semaphore(3, 3);
    XmlUserMappingService objMappingService = new XmlUserMappingService();
    XmlFileProgressService fileProgressStatusService = new XmlFileProgressService();
    
    CommonAPI.Credential m_SrcCred = new CommonAPI.Credential();

    /// <summary>
    /// Set by the constructor. In demo mode only the first user recorded through DemoUserTrack gets
    /// backed up, and the others are marked failed.
    /// </summary>
    private bool m_demo = false;
    /// <summary>
    /// Only ever set to true by startBackup, so after a selective job runs on an instance, later
    /// calls on that instance stay selective.
    /// </summary>
    private bool Selective = false;

    //date Filter start and END
    string startDate = string.Empty;
    /// <summary>
    /// Both dates are reset at each startBackup and read by UserDrive. A non-empty startDate
    /// chooses the writer constructors that take a date range.
    /// </summary>
    string enddate = string.Empty;
    #endregion

    #region  Constructor
    public MigrationCalenderJob(bool is_demo)
    {
        m_demo = is_demo;
    }

    #endregion
    /// <summary>
    /// Runs the users strictly one after another. A stop found before a user returns at once, while
    /// a failure inside a user's task is caught and the loop goes on. Nothing is created if the job
    /// has no users.
    /// </summary>
    public async Task startBackup(Job objJob, LogGenerator objLogger)
    {
        m_jobId = objJob.Id;

        m_SrcCred = new CommonAPI.Credential()
        {
            TenantId = objJob.SourceCredential.TenantId,
            ClientId = objJob.SourceCredential.ClientId,
            ClientSecret = objJob.SourceCredential.ClientSecret
        };

        if (m_SrcCred == null)
        {
            return;
        }

        if (objJob.MailBoxUsersList == null || objJob.MailBoxUsersList.Count == 0)
        {
            return;
        }

        // Shared-mailbox selections, used to decide whether a user has calendar paths picked; the
        // full list is also passed to every writer.
        var FindMail = objJob.MailBoxSelect.Where(x => x.ExchangeType == CommonAPI.Type.SharedMailBoxes).ToList();
        if (objJob.MailselectiveBackup)
        {
            Selective = true;
        }
        //mailFormat
        string fileEx = objJob.BackupFormat;
        if (string.IsNullOrEmpty(fileEx))
        {
            fileEx = FormatPST;
        }
        //date Filter
        string dateFilter = objJob.dateFilterMail;
        startDate = string.Empty;
        enddate = string.Empty;
        // The filter is split on "to " with its trailing space, so "A to B" gives "A " (still
        // ending in a space) and "B". A filter holding "to" without a following space, or one that
        // splits into more than two parts, leaves both dates empty and applies no range.
        if (!string.IsNullOrEmpty(dateFilter) && dateFilter.Contains("to"))
        {
            string[] parts = dateFilter.Split(new[] { "to " }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2)
            {
                startDate = parts[0];
                enddate = parts[1];
            }
        }
        //path
        var name = "Office365_backup_" + DateTime.Now.ToString("yyyy-MM-dd");
        // The folder name carries the local date as yyyy-MM-dd under DestinationPath, and calendar
        // output goes into its mailbox subfolder.
        var baseFolder = Path.Combine(objJob.DestinationPath, name);
        if (baseFolder == null)
        {
            return;
        }
        var destinationNewFolder = Path.Combine(baseFolder, "mailbox");
        // CreateDirectory also makes any missing parent folders, including the dated one.
        if (!Directory.Exists(destinationNewFolder))
        {
            Directory.CreateDirectory(destinationNewFolder);
        }
        Console.WriteLine("In Calender");
        for (int index = 0; index < objJob.MailBoxUsersList.Count; index++)
        {
            var userID = objJob.MailBoxUsersList[index];

            //user status
            objMappingService.UpdateStatus(m_jobId, userID.Id, CommonAPI.TypeEnum.Mail, StatusEnum.Progress, "");

            // A handler is built per user; the stop status is read for the job's id.
            m_objExecutionHandler = new CExecutionHandlerForBackend(new XmlExecutionStatusService(), m_jobId);

            // A stop returns at once. The current user, just set to Progress, becomes Stopped, and
            // the users after it keep the status they had before.
            if (m_objExecutionHandler.GetCurrentJobStatus() == StatusEnum.Stopped)
            {
                objLogger.WriteLog("Process Stopped by User", 167, nameof(startBackup));
                objMappingService.UpdateStatus(m_jobId, userID.Id, TypeEnum.Mail, StatusEnum.Stopped, "stopped by user");
                return;
            }
            // This one status object is handed to the writer. The task writes it twice: once after
            // success with false, and again in finally with true.
            FileProgressStatus initialStatus = new FileProgressStatus
            {
                JobId = objJob.Id,
                UserId = userID.Id,
                FileId = "",
                FileName = "",
                SourcePath = "Calender: " + userID.Id,
                DestinationPath = destinationNewFolder,
                Status = "Running",
                LastUpdated = DateTime.UtcNow,
                Type = "M - Caldener"
            };//status initialization
            // The first user seen in demo mode is stored; any later user whose id differs is
            // marked failed and skipped without a task.
            if (m_demo)
            {
                var demoUser = DemoUserTrack.DemoUserIdMailRetrive();
                if (string.IsNullOrEmpty(demoUser) || demoUser == "Empty")
                {
                    DemoUserTrack.DemoUserIDMailSave(userID.Id);
                }
                else
                {
                    if (userID.Id != demoUser)
                    {
                        objMappingService.UpdateStatus(m_jobId, userID.Id, CommonAPI.TypeEnum.Mail, CommonAPI.StatusEnum.Failed, "You Used Different User in Demo");
                        continue;

                    }
                }

            }
            // A new history service is made for each user, tagged with the job, the session and
            // the Calendar type.
            MigrationHistoryService m_HistorySave = new MigrationHistoryService(m_jobId, objJob.SessionId, TypeEnum.Calendar, "");

            // The task is waited on right after it starts, so each user's work runs on a pool
            // thread while the loop blocks.
            var curTask = Task.Run(async () =>
            {
                try
                {
                    //Wait for an available event slot.
                    m_SemaphoreForUsersControl.WaitOne();

                    // The user's record carries the shared mailbox folder and the job's extension,
                    // which UserDrive uses to pick the writer.
                    User mapping = new User()
                    {
                        UserId = userID.Id,
                        DestinationPath = destinationNewFolder,
                        UserName = userID.Name,
                        fileExtension = fileEx
                    };

                    // A mailbox with no calendar picked is backed up whole, in a selective job too.
                    await UserDrive(mapping, objLogger, initialStatus, m_HistorySave, Selective && FindMail.Any(x => x.Id == userID.Id && !string.IsNullOrEmpty(x.Paths) && x.isSelected), FindMail);
                    if (m_objExecutionHandler.GetCurrentJobStatus() == StatusEnum.Stopped)
                    {
                        objMappingService.UpdateStatus(m_jobId, userID.Id, TypeEnum.Mail, StatusEnum.Failed, "stopped by user");
                    }
                    objMappingService.UpdateStatus(m_jobId, mapping.UserId, TypeEnum.Mail, StatusEnum.Completed, null);

                    fileProgressStatusService.Write(initialStatus, false);//status logging
                }
                catch (Exception ex)
                {
                    // A failed user is logged and marked, and the other users go on.
                    objLogger.WriteLog("Calendar backup failed for " + userID.Id + ": " + ex, 233, nameof(startBackup));
                    objMappingService.UpdateStatus(m_jobId, userID.Id, TypeEnum.Mail, StatusEnum.Error, ex.Message);
                }
                finally
                {
                    try
                    {
                        // This runs on success and on failure alike, so every user that reached
                        // the task gets a final progress write.
                        fileProgressStatusService.Write(initialStatus, true);//status logging
                        if (m_objExecutionHandler.GetCurrentJobStatus() == StatusEnum.Stopped)
                        {
                            objMappingService.UpdateStatus(m_jobId, userID.Id, TypeEnum.Mail, StatusEnum.Failed, "stopped by user");
                        }
                        m_SemaphoreForUsersControl.Release();
                    }
                    catch (Exception ex)
                    {
                        objLogger.WriteLog("eror is" + ex, 265, nameof(startBackup));
                    }

                }

            });
            // Blocks the calling thread until this user's work ends, so the next user starts only
            // after it.
            curTask.Wait();
        }
    }

    /// <summary>
    /// Builds the writer that matches userInfo.fileExtension and calls its SaveMessage
    /// synchronously. Since nothing is awaited, the returned task is already complete on return.
    /// Each writer gets a new object made from the source tenant, client id, secret and logger,
    /// along with the demo flag, status, job id, history and selection. When startDate is
    /// non-empty, the writer also gets startDate and enddate.
    /// </summary>
    public async Task UserDrive(User userInfo,LogGenerator logger, FileProgressStatus initialStatus, MigrationHistoryService m_HistorySave, bool selective, List<Items> fullMailboxList)
    {
        if (userInfo.fileExtension == FormatPST)
        {
            if (startDate == String.Empty)
            {
                IFileExtention writer = new CaPST(new(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret, logger), logger,m_demo, initialStatus, m_jobId, m_HistorySave, selective, fullMailboxList);
                writer.SaveMessage(userInfo, logger);
            }
            else
            {
                IFileExtention writer = new CaPST(new(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret, logger), logger,m_demo, initialStatus, m_jobId, m_HistorySave, selective, fullMailboxList, startDate, enddate);
                writer.SaveMessage(userInfo, logger);
            }
            
        }
        if (userInfo.fileExtension == FormatMSG)
        {
            if (startDate == String.Empty)
            {
                IFileExtention writer = new CaMsg(new(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret, logger), logger,m_demo, initialStatus, m_jobId, m_HistorySave, selective, fullMailboxList);
                writer.SaveMessage(userInfo, logger);
            }
            else
            {
                IFileExtention writer = new CaMsg(new(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret, logger), logger,m_demo, initialStatus, m_jobId, m_HistorySave, selective, fullMailboxList, startDate, enddate);
                writer.SaveMessage(userInfo, logger);
            }
            
        }
        if (userInfo.fileExtension == FormatEML)
        {
            if (startDate == String.Empty)
            {
                IFileExtention writer = new CaEml(new(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret, logger), logger,m_demo, initialStatus, m_jobId, m_HistorySave, selective, fullMailboxList);
                writer.SaveMessage(userInfo, logger);
            }
            else
            {
                IFileExtention writer = new CaEml(new(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret, logger), logger,m_demo, initialStatus, m_jobId, m_HistorySave, selective, fullMailboxList, startDate, enddate);
                writer.SaveMessage(userInfo, logger);
            }
            
        }
        // The four checks are separate ifs, but the constants differ, so at most one writer runs
        // for a user.
        if (userInfo.fileExtension == FormatPDF)
        {
            if (startDate == String.Empty)
            {
                IFileExtention writer = new CaPdf(new(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret, logger), logger,m_demo, initialStatus, m_jobId, m_HistorySave, selective, fullMailboxList);
                writer.SaveMessage(userInfo, logger); 
            }
            else
            {
                IFileExtention writer = new CaPdf(new(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret, logger), logger, m_demo, initialStatus, m_jobId, m_HistorySave, selective, fullMailboxList, startDate, enddate);
                writer.SaveMessage(userInfo, logger);
            }
        }


    }

    /// <summary>
    /// Creates backup.pst in Unicode format in SaveFolder and adds one appointment folder per
    /// calendar, filled with the events CalendarOperations returns for user. Errors are contained
    /// at three levels: a bad event is logged and skipped, a bad calendar is logged before the next
    /// one starts, and any other failure is logged as fatal. Nothing is thrown to the caller.
    /// </summary>
    public async Task ProcessDriveItems(List<FolderInfo> calendars, string token, string user, string SaveFolder, LogGenerator logger)
    {
        try
        {
            if (!Directory.Exists(SaveFolder))
            {
                Directory.CreateDirectory(SaveFolder);
            }

            string pstPath = Path.Combine(SaveFolder, "backup.pst");

            // using var disposes the PST when the try block is left, either after the final log
            // line or when an exception leaves it.
            using var pst = Aspose.Email.Storage.Pst.PersonalStorage.Create(
                pstPath,
                Aspose.Email.Storage.Pst.FileFormatVersion.Unicode
            );

            

            CalendarOperations calendarAPI = new CalendarOperations(m_objTokenHandler, logger, m_CExeHandler);


            foreach (var cal in calendars)
            {
                try
                {
                    // Calendars without an Id are skipped before any folder is added for them.
                    if (string.IsNullOrEmpty(cal.Id)) continue;

                    Aspose.Email.Storage.Pst.FolderInfo? folder = null;
                    try
                    {
                        // IPF.Appointment is the container class Outlook uses for calendar
                        // folders. If the folder cannot be added, the whole calendar is skipped.
                        folder = pst.RootFolder.AddSubFolder(cal.DisplayName, "IPF.Appointment");
                    }
                    catch (Exception ex)
                    {
                        logger.WriteLog($"Failed to create folder '{cal.DisplayName}': {ex.Message}", 462, nameof(ProcessDriveItems));
                        continue;
                    }
                    var events = calendarAPI.GetEventsByCalendarId(user, cal.Id);

                    // An empty calendar still leaves its empty folder in the PST.
                    if (events == null || events.Count == 0)
                    {
                        logger.WriteLog($"Calendar '{cal.DisplayName}' has no events.", 470, nameof(ProcessDriveItems));
                        continue;
                    }

                    // Events are read as dynamic, so a member the object lacks raises an error at
                    // run time, which the per-event catch logs.
                    foreach (dynamic ev in events)
                    {
                        try
                        {
                            string subject = ev.Subject ?? "No Subject";
                            string location = ev.Location?.DisplayName ?? "";
                            string body = ev.Body?.Content ?? "";

                            // A missing start becomes now and a missing end becomes now plus one
                            // hour. DateTime.Parse throws on text it cannot read, which skips the
                            // event.
                            DateTime start = ev.Start?.DateTime != null ? DateTime.Parse(ev.Start.DateTime) : DateTime.Now;
                            DateTime end = ev.End?.DateTime != null ? DateTime.Parse(ev.End.DateTime) : DateTime.Now.AddHours(1);

                            // Create event
                            var evObj = new Aspose.Email.Mapi.MapiCalendar(location, subject, body, start, end);

                            // A null IsAllDay counts as false.
                            evObj.IsAllDay = (bool)(ev.IsAllDay ?? false);

                            // ============================
                            // Recurrence
                            // ============================
                            if (ev.Recurrence != null &&
                                ev.Recurrence.Pattern != null)
                            {
                                // Any failure while building the recurrence is dropped silently,
                                // and the event is still saved without one.
                                try
                                {
                                    var recPattern = ev.Recurrence.Pattern;
                                    var recRange = ev.Recurrence.Range;

                                    var rec = new Aspose.Email.Mapi.MapiCalendarEventRecurrence();

                                    Aspose.Email.Mapi.MapiCalendarRecurrencePattern pattern = null;

                                    // Types are matched by substring of the lower-cased name, so
                                    // absoluteMonthly and relativeMonthly both give a monthly
                                    // pattern. A type matching none of the four leaves pattern
                                    // null, and the event is saved without recurrence.
                                    string patternType = recPattern.Type.ToString().ToLower();
                                    // An interval of zero or below counts as 1.
                                    uint interval = (uint)(recPattern.Interval > 0 ? recPattern.Interval : 1);

                                    // A yearly type becomes a monthly pattern with the interval
                                    // times 12, so an interval of 2 gives a period of 24.
                                    if (patternType.Contains("daily"))
                                        pattern = new Aspose.Email.Mapi.MapiCalendarDailyRecurrencePattern { Period = interval };

                                    else if (patternType.Contains("weekly"))
                                        pattern = new Aspose.Email.Mapi.MapiCalendarWeeklyRecurrencePattern { Period = interval };

                                    else if (patternType.Contains("monthly"))
                                        pattern = new Aspose.Email.Mapi.MapiCalendarMonthlyRecurrencePattern { Period = interval };

                                    else if (patternType.Contains("yearly"))
                                        pattern = new Aspose.Email.Mapi.MapiCalendarMonthlyRecurrencePattern { Period = interval * 12 }; // yearly uses a monthly pattern of 12 months a year

                                    // Without a range no recurrence is attached, even when a
                                    // pattern was built.
                                    if (pattern != null && recRange != null)
                                    {
                                        // Set range end type: a positive count ends after that
                                        // many occurrences, else an end date ends on it, unless
                                        // the range is a noEnd one, whose end date is only a
                                        // placeholder; else the series never ends.
                                        if (recRange.NumberOfOccurrences != null && recRange.NumberOfOccurrences > 0)
                                        {
                                            pattern.OccurrenceCount = (uint)recRange.NumberOfOccurrences;
                                            pattern.EndType = Aspose.Email.Mapi.MapiCalendarRecurrenceEndType.EndAfterNOccurrences;
                                        }
                                        else if (((string)recRange.Type)?.ToLower() != "noend" && DateTime.TryParse((string)recRange.EndDate, out DateTime rangeEnd))
                                        {
                                            // The end date's kind is set to Unspecified, so no
                                            // time zone is attached to it.
                                            pattern.EndDate = DateTime.SpecifyKind(rangeEnd, DateTimeKind.Unspecified);
                                            pattern.EndType = Aspose.Email.Mapi.MapiCalendarRecurrenceEndType.EndAfterDate;
                                        }
                                        else
                                        {
                                            pattern.EndType = Aspose.Email.Mapi.MapiCalendarRecurrenceEndType.NeverEnd;
                                        }


                                        rec.RecurrencePattern = pattern;

                                        evObj.Recurrence = rec;
                                    }
                                }
                                catch (Exception)
                                {

                                }
                            }
                            

                            // ============================
                            // Sensitivity
                            // ============================
                            string sens = ev.Sensitivity?.ToString().ToLower() ?? "normal";
                            // Only private, personal and confidential map to a level; normal, a
                            // missing value or any other text gives None.
                            switch (sens)
                            {
                                case "private":
                                    evObj.Sensitivity = Aspose.Email.Storage.Pst.MapiSensitivity.Private;
                                    break;
                                case "personal":
                                    evObj.Sensitivity = Aspose.Email.Storage.Pst.MapiSensitivity.Personal;
                                    break;
                                case "confidential":
                                    evObj.Sensitivity = Aspose.Email.Storage.Pst.MapiSensitivity.CompanyConfidential;
                                    break;
                                default:
                                    evObj.Sensitivity = Aspose.Email.Storage.Pst.MapiSensitivity.None;
                                    break;


                            }

                            // ============================
                            // Reminder
                            // ============================
                            if (ev.ReminderMinutesBeforeStart != null)
                            {
                                evObj.ReminderSet = true;
                                // The minutes are used as given, so a value of 15 sets the
                                // reminder 15 minutes before the start.
                                evObj.ReminderDelta = (int)ev.ReminderMinutesBeforeStart;

                            }

                            // ============================
                            // Categories
                            // ============================
                            if (ev.Categories != null)
                            {
                                // The categories value is assigned as it comes from the event.
                                evObj.Categories = ev.Categories;
                            }

                            // Add to folder
                            if (folder != null)
                            {
                                folder.AddMapiMessageItem(evObj);

                            }
                        }

                        catch (Exception exEvent)
                        {
                            // The message reads ev.Subject again, defaulting to No Subject when it
                            // is null.
                            logger.WriteLog($"Event error ({ev.Subject ?? "No Subject"}): {exEvent.Message}", 561, nameof(ProcessDriveItems));
                        }
                    }



                    // This is logged after the event loop even when some events failed and were
                    // skipped.
                    logger.WriteLog($"Calendar '{cal.DisplayName}' exported successfully.", 564, nameof(ProcessDriveItems));
                }
                catch (Exception exCal)
                {
                    logger.WriteLog($"Calendar error ({cal.DisplayName}): {exCal.Message}", 568, nameof(ProcessDriveItems));
                }
            }

            // This is logged even when every calendar failed, since those errors are caught inside
            // the loop.
            logger.WriteLog("PST saved at: " + pstPath, 571, nameof(ProcessDriveItems));
        }
        catch (Exception ex)
        {
            logger.WriteLog("ProcessDriveItems fatal error: " + ex.Message, 576, nameof(ProcessDriveItems));
        }

    }
    
}
