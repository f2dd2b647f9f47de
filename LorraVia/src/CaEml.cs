/*
 * Exports one user's calendar events to separate .eml files on disk, with one subfolder per
 * calendar, using events fetched through CalendarOperations. SaveMessage is the entry point. It
 * creates a job status handler, builds the destination folder and hands off to one of two paths.
 * ProcessDriveItems walks every calendar returned for the user. selectiveMailBoxPst walks only the
 * calendar entries marked as selected for that user. Both paths can filter events by creation
 * date, map each event onto an Aspose MapiCalendar, convert it through a memory stream into a
 * MailMessage saved as EML, and report progress through the shared m_fileProgressStatus record.
 * Before each calendar and each event, both paths call CheckUserStopStatus, which sets the shared
 * m_stop flag once a stop is seen.
 */
using CommonAPI;
using LocalOprations;
using MOCommunicator;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace LorraVia
{
    /// <summary>
    /// Its methods all read and overwrite the same m_fileProgressStatus object and m_stop flag, so
    /// two exports running at once on one instance would mix their progress and stop state.
    /// </summary>
    public class CaEml : IFileExtention
    {
        private TokkenHandler m_objTokenHandler;
        private CommonAPI.LogGenerator logger;
        private bool m_demo;
        private MigrationHistoryService m_HistorySave;
        /// <summary>
        /// Used by SaveMessage for its own log lines, and passed to both export paths as their
        /// logger parameter.
        /// </summary>
        private CommonAPI.LogGenerator m_objLogger;
        private FileProgressStatus m_fileProgressStatus;
        /// <summary>
        /// Used only when a stop is detected, to mark this user's mapping entry as cancelled for
        /// the job.
        /// </summary>
        private LocalOprations.XmlUserMappingService objMappingService = new LocalOprations.XmlUserMappingService();
        /// <summary>
        /// Receives every progress write made by both export paths and by the stop check.
        /// </summary>
        private LocalOprations.XmlFileProgressService fileProgressStatusService = new LocalOprations.XmlFileProgressService();

        private CExecutionHandlerForBackend m_CExeHandler;
        /// <summary>
        /// Job identifier given to the execution handler created in SaveMessage and to the
        /// cancellation status update in CheckUserStopStatus.
        /// </summary>
        public string m_jobid;
        /// <summary>
        /// Set only inside CheckUserStopStatus and never cleared. Every loop reads it before it
        /// polls the job status, so once a stop is seen, later checks return at once.
        /// </summary>
        private volatile bool m_stop;

        /// <summary>
        /// Created anew on each SaveMessage call. CheckUserStopStatus polls it and skips the
        /// job-status query while it is still null.
        /// </summary>
        private CExecutionHandlerForBackend m_objExecutionHandler;

        /// <summary>
        /// Both date strings must be non-empty for either export path to filter events. The
        /// constructor without dates leaves them empty, so no filtering happens.
        /// </summary>
        private string startdate = string.Empty;
        private string enddate = string.Empty;
        /// <summary>
        /// Chooses the export path in SaveMessage: true runs selectiveMailBoxPst, false runs
        /// ProcessDriveItems.
        /// </summary>
        private bool m_selective;
        /// <summary>
        /// May hold entries for several users. selectiveMailBoxPst keeps only those whose Id equals
        /// the current user's id.
        /// </summary>
        public List<Items> selectivelist;

        /// <summary>
        /// Builds an exporter with no date range, so every fetched event is a candidate for export.
        /// </summary>
        public CaEml(TokkenHandler tokenHandler, CommonAPI.LogGenerator logger, bool is_demo, FileProgressStatus initialStatus, string Jobid, MigrationHistoryService historySave, bool selective, List<Items> selectivelist)
        {

            m_objTokenHandler = tokenHandler;
            m_demo = is_demo;
            m_jobid = Jobid;
            m_fileProgressStatus = initialStatus;
            m_objLogger = logger;
            m_HistorySave = historySave;


            m_selective = selective;
            this.selectivelist = selectivelist;
        }
        /// <summary>
        /// Like the constructor above, but also stores a start and end date, each expected as
        /// dd-MM-yyyy text, which limits export to events created inside that range.
        /// </summary>
        public CaEml(TokkenHandler tokenHandler, CommonAPI.LogGenerator logger, bool is_demo, FileProgressStatus initialStatus, string Jobid, MigrationHistoryService historySave, bool selective, List<Items> selectivelist, string startdate, string enddate)
        {

            m_objTokenHandler = tokenHandler;
            m_demo = is_demo;
            m_jobid = Jobid;
            m_fileProgressStatus = initialStatus;
            m_objLogger = logger;
            m_HistorySave = historySave;
            this.startdate = startdate;
            this.enddate = enddate;
            m_selective = selective;
            this.selectivelist = selectivelist;
        }
        /// <summary>
        /// This exports one user's calendars either through the selection list or by taking all
        /// calendars. Exceptions are caught and logged here, so callers never see a failure.
        /// </summary>
        public async void SaveMessage(User userInfo, LogGenerator objlogger)
        {

            try
            {
                // A new handler bound to this job's id is created on every call. It is what
                // CheckUserStopStatus polls for the Stopped or Cancelled job status.
                m_objExecutionHandler = new CExecutionHandlerForBackend(new XmlExecutionStatusService(), m_jobid);



                string apiError = "";
                // The same apiError variable is passed by ref to GetToken and then to
                // getCalendarFolder, so a message from either call can be in it when it is checked
                // below.
                string token = m_objTokenHandler.GetToken(ref apiError);
                string user = userInfo.UserId;
                // A null UserName becomes an empty segment, so its files go straight into
                // DestinationPath\CalendarBackup rather than into a per-user folder.
                string saveFolder = Path.Combine(userInfo.DestinationPath, userInfo.UserName ?? "");
                saveFolder = Path.Combine(saveFolder, "CalendarBackup");
                CalendarOperations calendarAPI = new CalendarOperations(m_objTokenHandler, logger, m_CExeHandler);
                // The calendar list is fetched before the branch, but only the full export uses
                // it. The selective path fetches events by the folder ids in selectivelist
                // instead.
                List<CalendarOperations.FolderInfo> calendars = calendarAPI.getCalendarFolder(user, logger, ref apiError);
                if (m_selective)
                {
                    // The selective path runs whether or not apiError holds a message, because the
                    // error check below applies only to the full export.
                    await selectiveMailBoxPst(userInfo, saveFolder, m_objLogger);
                }
                else
                {
                    // A token or calendar-listing error stops the full export before any folder is
                    // created, and the error is only logged.
                    if (!string.IsNullOrEmpty(apiError))
                    {
                        m_objLogger.WriteLog("[API Error]: " + apiError, 105, "SaveMessage");
                        return;
                    }


                    // Awaited inside the try, so an exception that escapes the export is caught
                    // and logged by the handler below.
                    await ProcessDriveItems(calendars, token, user, saveFolder, m_objLogger);
                }
            }
            catch (Exception ex)
            {
                // The null-conditional call means a missing logger silently drops this last fatal
                // message.
                m_objLogger?.WriteLog("[SaveMessage Fatal Error]: " + ex.Message, 110, "SaveMessage");
            }

        }

        /// <summary>
        /// Exports every calendar in the list that has an Id. It writes progress before each
        /// calendar and each event, and adds the progress record to history once per calendar that
        /// has events left after filtering. Errors are caught at three levels (per event, per
        /// calendar and for the whole run) and are logged, not rethrown.
        /// </summary>
        public async Task ProcessDriveItems(List<CalendarOperations.FolderInfo> calendars, string token, string user, string SaveFolder, LogGenerator logger)
        {
            fileProgressStatusService.Write(m_fileProgressStatus, true);
            // A stop seen here returns before the save folder is created, so a stopped job leaves
            // no empty backup folder.
            if (m_stop || CheckUserStopStatus(user, logger))
                return;

            Console.WriteLine("In Calender Process mailbox");
            fileProgressStatusService.Write(m_fileProgressStatus, true);
            try
            {
                // Ensure master save folder exists
                if (!Directory.Exists(SaveFolder))
                    Directory.CreateDirectory(SaveFolder);

                // One CalendarOperations instance fetches events for all calendars in the loop.
                CalendarOperations calendarProcessor = new CalendarOperations(m_objTokenHandler, logger, m_CExeHandler);

                long calendarSizeInByte = 0;

                foreach (var cal in calendars)
                {
                    try
                    {
                        // The progress record is written at the start of every calendar, including
                        // calendars about to be skipped for having no Id.
                        fileProgressStatusService.Write(m_fileProgressStatus, true);
                        // Retrieve details
                        if (cal == null || string.IsNullOrEmpty(cal.Id))
                            continue;
                        // FileId holds the calendar's display name while that calendar is
                        // exported, so readers of the progress file can see which calendar is
                        // active.
                        m_fileProgressStatus.FileId = cal.DisplayName;
                        fileProgressStatusService.Write(m_fileProgressStatus, false);


                        // Calendars whose names sanitize to the same text share one folder. Their
                        // files are then kept apart only by the counter prefix and the collision
                        // loop below.
                        string folderName = SanitizeFileName(cal.DisplayName);
                        string currentSavePath = Path.Combine(SaveFolder, folderName);

                        if (!Directory.Exists(currentSavePath))
                            Directory.CreateDirectory(currentSavePath);

                        List<GraphEvent> eventsList = calendarProcessor.GetEventsByCalendarId(user, cal.Id);
                        // FileSize first shows the unfiltered event count. UploadedBytes is reset
                        // to 0 (calendarSizeInByte is never changed) until the per-event updates
                        // begin.
                        m_fileProgressStatus.FileSize = eventsList.Count.ToString();
                        m_fileProgressStatus.UploadedBytes = calendarSizeInByte.ToString();
                        fileProgressStatusService.Write(m_fileProgressStatus, false);

                        // Filtering happens only when both dates are set. One empty string turns
                        // the date range off completely.
                        if (!string.IsNullOrEmpty(startdate) && !string.IsNullOrEmpty(enddate))
                        {
                            try
                            {
                                string startStr = startdate.Trim();
                                string endStr = enddate.Trim();

                                // ParseExact accepts only the dd-MM-yyyy layout. Any other text
                                // throws, the catch below logs it, and eventsList keeps all
                                // fetched events.
                                DateTime startDateInput = DateTime.ParseExact(startStr, "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
                                DateTime endDateInput = DateTime.ParseExact(endStr, "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);

                                // Adding a day and taking away one tick moves the end to the last
                                // instant of the end day. An end of 10-02 is then compared as
                                // 10-02 23:59:59.9999999, so events created late that day are
                                // kept.
                                endDateInput = endDateInput.AddDays(1).AddTicks(-1);

                                // The range is tested against when each event was created, not
                                // when it takes place. A meeting created before the range is
                                // dropped even if it occurs inside it.
                                eventsList = eventsList.Where(x =>
                                    x.CreatedDateTime >= startDateInput &&
                                    x.CreatedDateTime <= endDateInput).ToList();
                            }
                            catch (Exception ex)
                            {
                                logger?.WriteLog("[Date Filter Exception]: " + ex.Message, 191, "ProcessDriveItems");
                            }
                        }




                        // A calendar with no events left is skipped completely. It writes no
                        // history entry and no "exported successfully" log line.
                        if (eventsList == null || eventsList.Count == 0)
                            continue;

                        // The counter starts at 1 and is used both for progress and as the
                        // file-name prefix. It goes up only after a successful save, so a failed
                        // event's number is used again by the next event.
                        int calentyCount = 1;
                        int totalEvents = eventsList.Count;

                        // FileSize is replaced with the count after filtering, the total that the
                        // per-event UploadedBytes values count up to.
                        m_fileProgressStatus.FileSize = totalEvents.ToString();

                        // Iterating as dynamic makes every member access on the event resolve at
                        // run time. A missing member throws, so each field read below has its own
                        // try and falls back to a default.
                        foreach (dynamic eventItem in eventsList)
                        {
                            if (m_stop || CheckUserStopStatus(user, logger))
                                return;

                            try
                            {
                                m_fileProgressStatus.UploadedBytes = calentyCount.ToString();
                                fileProgressStatusService.Write(m_fileProgressStatus, false);

                                string subject = "No Subject";
                                // If Subject is missing or null, the subject stays "No Subject".
                                try { if (eventItem.Subject != null) subject = eventItem.Subject.ToString(); } catch { }


                                string locationStr = "";
                                try
                                {
                                    if (eventItem.Location != null)
                                    {

                                        // Prefers the location's DisplayName. If that is null, it
                                        // falls back to the Location object's own text.
                                        locationStr = eventItem.Location.DisplayName?.ToString() ?? eventItem.Location.ToString() ?? "";
                                    }
                                }
                                catch { }


                                string bodyStr = "";
                                try
                                {
                                    // Takes Body.Content when present, otherwise the Body object's
                                    // text. Any failure leaves the body empty.
                                    if (eventItem.Body != null)
                                        bodyStr = eventItem.Body.Content?.ToString() ?? eventItem.Body.ToString() ?? "";
                                }
                                catch { }


                                // If no start value can be parsed, the event is dated at the
                                // moment of export.
                                DateTime startDt = DateTime.Now;
                                DateTime parsedStart = default;

                                try
                                {
                                    if (eventItem.Start != null)
                                    {
                                        // Start is tried first as plain text. When it is an object
                                        // instead, its DateTime member is tried, and after that
                                        // its ToString text.
                                        string startText = eventItem.Start as string;
                                        if (startText != null && DateTime.TryParse(startText, out DateTime sdtText))
                                        {
                                            startDt = sdtText;
                                        }
                                        else
                                        {
                                            dynamic startObj = eventItem.Start;
                                            string startValue = null;
                                            try { startValue = startObj.DateTime?.ToString(); } catch { }

                                            if (!string.IsNullOrEmpty(startValue) && DateTime.TryParse(startValue, out DateTime sdtValue))
                                            {
                                                startDt = sdtValue;
                                            }
                                            else if (DateTime.TryParse(startObj.ToString(), out parsedStart))
                                            {
                                                startDt = parsedStart;
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                    startDt = DateTime.Now;
                                }

                                // The end defaults to one hour after whatever start was chosen,
                                // and end values are read the same three ways as the start.
                                DateTime endDt = startDt.AddHours(1);
                                DateTime parsedEnd = default;

                                try
                                {
                                    if (eventItem.End != null)
                                    {
                                        string endText = eventItem.End as string;
                                        if (endText != null && DateTime.TryParse(endText, out DateTime edtText))
                                        {
                                            endDt = edtText;
                                        }
                                        else
                                        {
                                            dynamic endObj = eventItem.End;
                                            string endValue = null;
                                            try { endValue = endObj.DateTime?.ToString(); } catch { }

                                            if (!string.IsNullOrEmpty(endValue) && DateTime.TryParse(endValue, out DateTime edtValue))
                                            {
                                                endDt = edtValue;
                                            }
                                            else if (DateTime.TryParse(endObj.ToString(), out parsedEnd))
                                            {
                                                endDt = parsedEnd;
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                    endDt = startDt.AddHours(1);
                                }

                                // The constructor takes location, subject, body, start and end in
                                // that order.
                                Aspose.Email.Mapi.MapiCalendar mapiCal = new Aspose.Email.Mapi.MapiCalendar(
                                    locationStr,
                                    subject,
                                    bodyStr,
                                    startDt,
                                    endDt
                                );


                                try
                                {
                                    // A null IsAllDay becomes false. If the member is missing, the
                                    // catch also gives false.
                                    mapiCal.IsAllDay = eventItem.IsAllDay ?? false;
                                }
                                catch
                                {
                                    mapiCal.IsAllDay = false;
                                }


                                try
                                {
                                    // A reminder is turned on only when a minutes value exists.
                                    // Convert.ToInt32 turns the run-time value into the delta in
                                    // minutes.
                                    if (eventItem.ReminderMinutesBeforeStart != null)
                                    {
                                        mapiCal.ReminderSet = true;
                                        mapiCal.ReminderDelta = Convert.ToInt32(eventItem.ReminderMinutesBeforeStart);
                                    }
                                }
                                catch { }


                                try
                                {
                                    if (eventItem.Categories != null)
                                    {
                                        mapiCal.Categories = eventItem.Categories;

                                    }
                                }
                                catch { }


                                try
                                {
                                    // Values are lower-cased first, so "Private" and "private" map
                                    // the same. "normal", null and any other value fall to
                                    // MapiSensitivity.None.
                                    string sens = "normal";
                                    if (eventItem.Sensitivity != null)
                                        sens = eventItem.Sensitivity.ToString().ToLower();
                                    switch (sens)
                                    {
                                        case "private":
                                            mapiCal.Sensitivity = Aspose.Email.Storage.Pst.MapiSensitivity.Private;
                                            break;
                                        case "personal":
                                            mapiCal.Sensitivity = Aspose.Email.Storage.Pst.MapiSensitivity.Personal;
                                            break;
                                        case "confidential":
                                            mapiCal.Sensitivity = Aspose.Email.Storage.Pst.MapiSensitivity.CompanyConfidential;
                                            break;
                                        default:
                                            mapiCal.Sensitivity = Aspose.Email.Storage.Pst.MapiSensitivity.None;
                                            break;
                                    }
                                }
                                catch { }

                                // A subject of "Q1/Q2" becomes "Q1_Q2", because '/' is never
                                // allowed in a file name.
                                string safeName = SanitizeFileName(subject);
                                if (string.IsNullOrEmpty(safeName)) safeName = "Event";

                                // With counter 3 and subject "Sync", the file is "3_Sync.eml". If
                                // that exists, the loop below tries "3_Sync_1.eml", then
                                // "3_Sync_2.eml", and so on until a free name is found.
                                string filename = $"{calentyCount}_{safeName}.eml";
                                string fullPath = Path.Combine(currentSavePath, filename);

                                int j = 1;
                                string finalPath = fullPath;
                                while (File.Exists(finalPath))
                                {
                                    finalPath = Path.Combine(currentSavePath, $"{calentyCount}_{safeName}_{j}.eml");
                                    j++;
                                }

                                // The calendar item is first written to memory in its own format,
                                // then read back as a MailMessage so it can be saved with the EML
                                // options.
                                using (var ms = new MemoryStream())
                                {
                                    mapiCal.Save(ms);
                                    // The stream must be rewound after writing, or
                                    // MailMessage.Load would start reading at the end of the data.
                                    ms.Position = 0;

                                    using (var mail = Aspose.Email.MailMessage.Load(ms))
                                    {
                                        mail.Save(finalPath, Aspose.Email.SaveOptions.DefaultEml);
                                    }
                                }

                                logger.WriteLog("Saved EML: " + finalPath, 388, "ProcessDriveItems");
                                calentyCount++;


                                fileProgressStatusService.Write(m_fileProgressStatus, true);


                            }
                            catch (Exception ex)
                            {
                                // One bad event is logged and skipped, and the loop goes on with
                                // the next event of the same calendar.
                                logger.WriteLog("Event error: " + ex.Message, 395, "ProcessDriveItems");
                            }
                        }

                        // Added after the event loop even if some events failed, so a calendar's
                        // history entry does not mean every event was saved.
                        m_HistorySave.Add(m_fileProgressStatus);
                        logger.WriteLog("Calendar '" + cal.DisplayName + "' exported successfully.", 399, "ProcessDriveItems");
                    }
                    catch (Exception ex)
                    {
                        // A failure outside the event loop, such as fetching events or creating
                        // the folder, abandons only this calendar.
                        logger.WriteLog("Calendar error (" + cal.DisplayName + "): " + ex.Message, 403, "ProcessDriveItems");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog("ProcessDriveItems fatal error: " + ex.Message, 409, "ProcessDriveItems");
            }
        }

        /// <summary>
        /// Exports only the calendar entries in selectivelist that belong to this user, have a
        /// non-empty Paths value and are marked selected. Events are read through typed GraphEvent
        /// properties, not dynamic ones. This path also carries over body content type, recurrence
        /// and a demo cap. The finally block writes progress on every exit, including an early
        /// return after a stop.
        /// </summary>
        public async Task selectiveMailBoxPst(User userInfo, string SaveFolder, LogGenerator logger)
        {
            string user = userInfo.UserId;

            try
            {
                // Stop checks also come before each selected entry, before fetching its events and
                // before each event, so a stop takes effect between any two network fetches or
                // saves.
                if (m_stop || CheckUserStopStatus(user, logger))
                    return;

                Console.WriteLine("In Calender Process mailbox");
                fileProgressStatusService.Write(m_fileProgressStatus, true);


                if (!Directory.Exists(SaveFolder))
                    Directory.CreateDirectory(SaveFolder);


                CalendarOperations calendarOperations = new CalendarOperations(m_objTokenHandler, logger, m_CExeHandler);


                // Entries are matched on Id equal to the user id, and their folderId is what gets
                // passed to the event fetch.
                var folders = selectivelist.Where(x => x.Id == user && !string.IsNullOrEmpty(x.Paths) && x.isSelected).ToList();
                foreach (var it in folders)
                {
                    if (m_stop || CheckUserStopStatus(user, logger))
                        return;

                    fileProgressStatusService.Write(m_fileProgressStatus, true);
                    try
                    {

                        m_fileProgressStatus.FileId = it.Name;
                        fileProgressStatusService.Write(m_fileProgressStatus, false);


                        if (m_stop || CheckUserStopStatus(user, logger))
                            return;
                        // Events are fetched by the entry's folderId. The entry's Name is used
                        // only for the progress FileId and the output folder.
                        List<GraphEvent> eventsList = calendarOperations.GetEventsByCalendarId(user, it.folderId);

                        if (eventsList == null || eventsList.Count == 0)
                            continue;


                        // Filters the same way as the full export: both dates in dd-MM-yyyy, the
                        // end extended to the last tick of its day, creation time compared, and
                        // the full list kept if parsing fails.
                        if (!string.IsNullOrEmpty(startdate) && !string.IsNullOrEmpty(enddate))
                        {
                            try
                            {
                                string startStr = startdate.Trim();
                                string endStr = enddate.Trim();

                                DateTime startDateInput = DateTime.ParseExact(startStr, "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
                                DateTime endDateInput = DateTime.ParseExact(endStr, "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);

                                endDateInput = endDateInput.AddDays(1).AddTicks(-1);

                                eventsList = eventsList.Where(x =>
                                    x.CreatedDateTime >= startDateInput &&
                                    x.CreatedDateTime <= endDateInput).ToList();
                            }
                            catch (Exception ex)
                            {
                                logger?.WriteLog("[Date Filter Exception]: " + ex.Message, 468, "selectiveMailBoxPst");
                            }
                        }


                        if (eventsList == null || eventsList.Count == 0)
                            continue;


                        // This counter starts at 0 and is incremented before each event is
                        // handled, so UploadedBytes counts 1, 2, … and is never a file-name prefix
                        // here.
                        int calentyCount = 0;

                        m_fileProgressStatus.FileSize = eventsList.Count.ToString();
                        m_fileProgressStatus.UploadedBytes = calentyCount.ToString();
                        fileProgressStatusService.Write(m_fileProgressStatus, false);
                        // History is recorded before any event is saved, so an entry exists for
                        // this folder even if every event later fails or a stop happens.
                        m_HistorySave.Add(m_fileProgressStatus);


                        foreach (var eventItem in eventsList)
                        {
                            if (m_stop || CheckUserStopStatus(user, logger))
                                return;

                            try
                            {
                                // Incremented before the work, so an event that fails is still
                                // counted in the progress.
                                calentyCount++;


                                // In demo mode the counter reaches 100 on the hundredth event,
                                // which ends this folder's loop. At most 99 events per selected
                                // entry are exported, and the next entry starts again from zero.
                                if (m_demo && calentyCount > 99)
                                {
                                    fileProgressStatusService.Write(m_fileProgressStatus, false);
                                    break;
                                }

                                m_fileProgressStatus.UploadedBytes = calentyCount.ToString();
                                fileProgressStatusService.Write(m_fileProgressStatus, false);


                                string subject = eventItem.Subject ?? "No Subject";
                                string locationStr = eventItem.Location?.DisplayName ?? "";
                                // Falls back to BodyPreview when the full body content is missing,
                                // and then to an empty string.
                                string bodyStr = eventItem.Body?.Content ?? eventItem.BodyPreview ?? "";


                                // Defaults used when Start or End is missing or cannot be parsed.
                                // Unlike the full export, the default end does not follow a parsed
                                // start.
                                DateTime startDt = DateTime.Now;
                                DateTime endDt = DateTime.Now.AddHours(1);

                                if (eventItem.Start != null && !string.IsNullOrEmpty(eventItem.Start.DateTime))
                                {
                                    if (DateTime.TryParse(eventItem.Start.DateTime, out DateTime sdtNoZone))
                                    {
                                        // Graph gives the start as clock text in UTC, as no time
                                        // zone is asked for, and it is kept as given, as the full
                                        // export does. The end time below is taken the same way.
                                        startDt = sdtNoZone;
                                        // The kind is cleared to Unspecified, so later steps treat
                                        // the value as wall-clock time and do not convert it.
                                        startDt = DateTime.SpecifyKind(startDt, DateTimeKind.Unspecified);
                                    }
                                }
                                if (eventItem.End != null && !string.IsNullOrEmpty(eventItem.End.DateTime))
                                {
                                    if (DateTime.TryParse(eventItem.End.DateTime, out DateTime edtNoZone))
                                    {
                                        endDt = edtNoZone;
                                        endDt = DateTime.SpecifyKind(endDt, DateTimeKind.Unspecified);
                                    }
                                }

                                // The body is passed empty here and set afterwards by
                                // SetBodyContent, which also records whether it is HTML or plain
                                // text.
                                Aspose.Email.Mapi.MapiCalendar mapiCal = new Aspose.Email.Mapi.MapiCalendar(
                                    locationStr,
                                    subject,
                                    "",
                                    startDt,
                                    endDt
                                );


                                // Only a content type whose text equals "html", in any letter
                                // case, is stored as HTML. Every other type is stored as plain
                                // text.
                                if (eventItem.Body != null && eventItem.Body.ContentType.ToString().Equals("html", StringComparison.OrdinalIgnoreCase))
                                {
                                    mapiCal.SetBodyContent(bodyStr, Aspose.Email.Mapi.BodyContentType.Html);
                                }
                                else
                                {
                                    mapiCal.SetBodyContent(bodyStr, Aspose.Email.Mapi.BodyContentType.PlainText);
                                }


                                // A recurrence is mapped only when both the Recurrence object and
                                // its Pattern exist. A range alone has no effect.
                                if (eventItem.Recurrence != null && eventItem.Recurrence.Pattern != null)
                                {
                                    try
                                    {
                                        var recPattern = eventItem.Recurrence.Pattern;
                                        var recRange = eventItem.Recurrence.Range;

                                        Aspose.Email.Mapi.MapiCalendarEventRecurrence mapiRecurrence = new Aspose.Email.Mapi.MapiCalendarEventRecurrence();
                                        Aspose.Email.Mapi.MapiCalendarRecurrencePattern mapiPattern = null;


                                        // Matching uses Contains, so types like absoluteMonthly or
                                        // relativeYearly fall into the monthly and yearly
                                        // branches. An unrecognised type leaves mapiPattern null,
                                        // and the event is saved as a single occurrence.
                                        string recType = recPattern.Type?.ToLower() ?? "";
                                        // An interval of 0 or less is treated as 1. For example, a
                                        // pattern with interval 0 repeats every day, week or
                                        // month.
                                        uint interval = (uint)(recPattern.Interval > 0 ? recPattern.Interval : 1);

                                        if (recType.Contains("daily"))
                                        {
                                            mapiPattern = new Aspose.Email.Mapi.MapiCalendarDailyRecurrencePattern();
                                            ((Aspose.Email.Mapi.MapiCalendarDailyRecurrencePattern)mapiPattern).Period = interval;
                                        }
                                        else if (recType.Contains("weekly"))
                                        {
                                            mapiPattern = new Aspose.Email.Mapi.MapiCalendarWeeklyRecurrencePattern();
                                            ((Aspose.Email.Mapi.MapiCalendarWeeklyRecurrencePattern)mapiPattern).Period = interval;
                                        }
                                        else if (recType.Contains("monthly"))
                                        {
                                            mapiPattern = new Aspose.Email.Mapi.MapiCalendarMonthlyRecurrencePattern();
                                            mapiPattern.Period = interval;
                                        }
                                        else if (recType.Contains("yearly"))
                                        {
                                            // A yearly rule is stored as a monthly one with twelve
                                            // times the interval. Interval 1 becomes every 12
                                            // months, and interval 2 becomes every 24 months.
                                            mapiPattern = new Aspose.Email.Mapi.MapiCalendarMonthlyRecurrencePattern();
                                            mapiPattern.Period = interval * 12;
                                        }

                                        if (mapiPattern != null)
                                        {
                                            // The series starts at the event's own start time, not
                                            // at any start date in the recurrence range.
                                            mapiPattern.StartDate = startDt;
                                            if (recRange != null)
                                            {
                                                // An occurrence count above zero takes priority over
                                                // an end date. A series limited to 10 occurrences
                                                // ends after 10, whatever its end date says.
                                                if (recRange.NumberOfOccurrences != null && recRange.NumberOfOccurrences > 0)
                                                {
                                                    mapiPattern.OccurrenceCount = (uint)recRange.NumberOfOccurrences;
                                                    mapiPattern.EndType = Aspose.Email.Mapi.MapiCalendarRecurrenceEndType.EndAfterNOccurrences;
                                                }
                                                else if (!string.IsNullOrEmpty(recRange.EndDate) && recRange.Type?.ToLower() != "noend")
                                                {
                                                    // If the end date text cannot be parsed, no EndType
                                                    // is set on this branch and the library default is
                                                    // kept.
                                                    if (DateTime.TryParse(recRange.EndDate, out DateTime endDateDt))
                                                    {
                                                        mapiPattern.EndDate = DateTime.SpecifyKind(endDateDt, DateTimeKind.Unspecified);
                                                        mapiPattern.EndType = Aspose.Email.Mapi.MapiCalendarRecurrenceEndType.EndAfterDate;
                                                    }
                                                }
                                                else
                                                {
                                                    // This is reached only when a range exists but has
                                                    // neither a count nor an end date, or is a noEnd range
                                                    // whose end date is only a placeholder. With no range
                                                    // at all, EndType is left at the library default.
                                                    mapiPattern.EndType = Aspose.Email.Mapi.MapiCalendarRecurrenceEndType.NeverEnd;
                                                }
                                            }

                                            // The pattern is attached only after its end settings
                                            // are done, and only when one of the four types
                                            // matched.
                                            mapiRecurrence.RecurrencePattern = mapiPattern;
                                            mapiCal.Recurrence = mapiRecurrence;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A mapping failure is logged with the event's subject,
                                        // and the event is still saved, just without recurrence.
                                        logger?.WriteLog("Recurrence Mapping Exception for " + eventItem.Subject + ": " + ex.Message, 597, "selectiveMailBoxPst");
                                    }
                                }


                                // Same mapping as the full export: lower-cased private, personal
                                // and confidential map to their values, and anything else,
                                // including null, maps to None.
                                string sens = eventItem.Sensitivity?.ToLower() ?? "normal";
                                switch (sens)
                                {
                                    case "private":
                                        mapiCal.Sensitivity = Aspose.Email.Storage.Pst.MapiSensitivity.Private;
                                        break;
                                    case "personal":
                                        mapiCal.Sensitivity = Aspose.Email.Storage.Pst.MapiSensitivity.Personal;
                                        break;
                                    case "confidential":
                                        mapiCal.Sensitivity = Aspose.Email.Storage.Pst.MapiSensitivity.CompanyConfidential;
                                        break;
                                    default:
                                        mapiCal.Sensitivity = Aspose.Email.Storage.Pst.MapiSensitivity.None;
                                        break;
                                }


                                // The reminder is set only when the nullable minutes value is
                                // present. Zero still turns the reminder on.
                                if (eventItem.ReminderMinutesBeforeStart.HasValue)
                                {
                                    mapiCal.ReminderSet = true;
                                    mapiCal.ReminderDelta = eventItem.ReminderMinutesBeforeStart.Value;
                                }

                                if (eventItem.Categories != null)
                                {
                                    mapiCal.Categories = eventItem.Categories;
                                }




                                // The folder is named after the selected entry's Name and checked
                                // for every event. Two entries whose names sanitize the same write
                                // into one folder.
                                string eventFolder = Path.Combine(SaveFolder, SanitizeFileName(it.Name));
                                if (!Directory.Exists(eventFolder))
                                    Directory.CreateDirectory(eventFolder);

                                string safeName = SanitizeFileName(subject);
                                if (string.IsNullOrEmpty(safeName)) safeName = "Event";

                                // There is no counter prefix here, so events with the same subject
                                // in one folder become "Sync.eml", "Sync_1.eml", "Sync_2.eml" in
                                // the order they are saved.
                                string filename = $"{safeName}.eml";
                                string fullPath = Path.Combine(eventFolder, filename);

                                int j = 1;
                                string finalPath = fullPath;
                                while (File.Exists(finalPath))
                                {
                                    finalPath = Path.Combine(eventFolder, $"{safeName}_{j}.eml");
                                    j++;
                                }

                                // Same conversion as the full export: write the calendar item to
                                // memory, rewind, load it as a MailMessage and save it as EML.
                                using (var ms = new MemoryStream())
                                {
                                    mapiCal.Save(ms);
                                    ms.Position = 0;

                                    using (var mail = Aspose.Email.MailMessage.Load(ms))
                                    {
                                        mail.Save(finalPath, Aspose.Email.SaveOptions.DefaultEml);
                                    }
                                }

                                logger?.WriteLog($"Saved Calendar Event EML: {finalPath}", 652, "selectiveMailBoxPst");



                            }
                            catch (Exception ex)
                            {
                                // A failed event is logged and skipped. Its increment of
                                // calentyCount still counts toward the demo cap.
                                logger?.WriteLog("[Event Item Error]: " + ex.Message, 657, "selectiveMailBoxPst");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure outside the event loop abandons only this selected entry, and
                        // the next one is tried.
                        logger?.WriteLog("[Calendar Folder Loop Error]: " + ex.Message, 663, "selectiveMailBoxPst");
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.WriteLog("[ProcessDriveItems Fatal Error]: " + ex.Message, 670, "selectiveMailBoxPst");
            }
            finally
            {
                // Runs on every exit, including returns after a stop and after a fatal error, so
                // the last progress state is always written.
                fileProgressStatusService.Write(m_fileProgressStatus, true);
            }
        }

        /// <summary>
        /// Returns true once a stop is known. It first checks the latched m_stop flag, then asks
        /// the execution handler for the job status. On Stopped or Cancelled it sets the flag, logs
        /// it, marks the user as cancelled in the mapping store and writes "User Stopped" to the
        /// progress record. These side effects happen only on the first detection, because later
        /// calls return from the flag at once.
        /// </summary>
        private bool CheckUserStopStatus(string user, LogGenerator logger)
        {
            if (m_stop) return true;

            try
            {
                // Without a handler (before SaveMessage has run), only the flag can report a stop.
                if (m_objExecutionHandler != null)
                {
                    CommonAPI.StatusEnum currentStatus = m_objExecutionHandler.GetCurrentJobStatus();
                    if (currentStatus == CommonAPI.StatusEnum.Stopped || currentStatus == CommonAPI.StatusEnum.Cancelled)
                    {
                        m_stop = true;
                        logger?.WriteLog("Backup stopped by user for: " + user, 689, "CheckUserStopStatus");


                        // Records this user as Cancelled under the current job with the reason
                        // "stopped by user", using the OneDrive type value.
                        objMappingService.UpdateStatus(m_jobid, user,
                                                       CommonAPI.TypeEnum.OneDrive,
                                                       CommonAPI.StatusEnum.Cancelled,
                                                       "stopped by user");


                        m_fileProgressStatus.Status = "User Stopped";
                        fileProgressStatusService.Write(m_fileProgressStatus, false);

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed status query is logged but not treated as a stop. The method then
                // returns the current flag, which is false unless set elsewhere.
                logger?.WriteLog("[Stop Check Error]: " + ex.Message, 700, "CheckUserStopStatus");
            }

            return m_stop;
        }

        /// <summary>
        /// Replaces every character the operating system forbids in file names with '_'. The
        /// forbidden set differs by platform, but '/' is always replaced. Null or empty input gives
        /// "Unknown", so the result is never empty.
        /// </summary>
        private string SanitizeFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "Unknown";
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }
    }
}
