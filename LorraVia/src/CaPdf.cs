/*
 * Exports a user's calendar events as one PDF per event, in a folder per calendar under the user's
 * destination path and a CalendarBackup subfolder. SaveMessage is the entry point: it builds the
 * execution handler that the stop checks poll, then either walks every calendar returned by
 * CalendarOperations (ProcessDriveItems) or only the calendars picked for this user in
 * selectivelist (selectiveMailBoxPst). Both paths read each calendar's events and can keep only
 * those created within the startdate to enddate range. Each kept event is mapped onto an Aspose
 * MapiCalendar and turned into a PDF through a temporary .msg file, an in-memory MHTML copy and
 * Aspose.Words. Progress lives in the shared m_fileProgressStatus object, which is written after
 * each step and added to the migration history per calendar. Errors are logged and work moves on
 * to the next event or calendar, while a stop seen by CheckUserStopStatus ends the run.
 */
using Aspose.Email;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using Aspose.Words;
using CommonAPI;
using LocalOprations;
using MOCommunicator;
using System;

using System.Collections.Generic;

using System.Diagnostics;
using System.Globalization;
using System.IO;

using System.Linq;
using System.IO.Compression;
using System.Threading.Tasks;


namespace LorraVia
{
    /// <summary>
    /// Holds the state for one export job: token handler, loggers, demo flag, selection list,
    /// optional date range and the progress record that every method updates in place. No member
    /// here resets m_stop once it is set, so an instance serves a single run.
    /// </summary>
    public class CaPdf : IFileExtention
    {
        /// <summary>
        /// Passed to each CalendarOperations instance; stop checks use m_objExecutionHandler
        /// instead.
        /// </summary>
        private CExecutionHandlerForBackend m_CExeHandler;
        /// <summary>
        /// Records this user's mapping status as UserStopped when CheckUserStopStatus sees a stop.
        /// </summary>
        private XmlUserMappingService objMappingService = new XmlUserMappingService();
        /// <summary>
        /// Created by SaveMessage for the job id. CheckUserStopStatus polls the job status only
        /// while this is set, so calling a processing method without SaveMessage first honours only
        /// m_stop.
        /// </summary>
        CExecutionHandlerForBackend m_objExecutionHandler;
        TokkenHandler m_objTokenHandler;
        /// <summary>
        /// Persists m_fileProgressStatus; every progress change in this class goes through its
        /// Write method.
        /// </summary>
        XmlFileProgressService fileProgressStatusService = new XmlFileProgressService();
        /// <summary>
        /// Handed to CalendarOperations by SaveMessage; the processing methods log through their
        /// logger parameter, which SaveMessage fills from m_objLogger.
        /// </summary>
        LogGenerator logger;
        /// <summary>
        /// Set by the constructors and passed by SaveMessage as the logger for both processing
        /// paths.
        /// </summary>
        LogGenerator m_objLogger;
        /// <summary>
        /// Demo mode; only the selective path reads it, to cap how many events each calendar
        /// exports.
        /// </summary>
        bool m_demo = false;
        /// <summary>
        /// Receives m_fileProgressStatus once per calendar that still has events after fetching and
        /// filtering.
        /// </summary>
        MigrationHistoryService m_HistorySave;
        /// <summary>
        /// Range bounds as dd-MM-yyyy text. The date filter runs only when both are non-empty, so
        /// with the first constructor they stay empty and every event is exported.
        /// </summary>
        string startdate = string.Empty;
        string enddate = string.Empty;

        /// <summary>
        /// Creates an exporter with no date range, so both processing paths export events whatever
        /// their creation date.
        /// </summary>
        public CaPdf(TokkenHandler tokenHandler, LogGenerator logger, bool is_demo, FileProgressStatus initialStatus, string Jobid, MigrationHistoryService historySave, bool selective, List<Items> selectivelist)
        {
            m_objTokenHandler = tokenHandler;
            m_demo = is_demo;
            m_jobid = Jobid;
            m_fileProgressStatus = initialStatus;
            m_objLogger = logger;
            this.m_HistorySave = historySave;
            m_selective = selective;
            this.selectivelist = selectivelist;
        }
        /// <summary>
        /// Same as the other constructor but also stores the date range. The text is parsed only
        /// when events are filtered, so a malformed date passes through here and later shows up as
        /// a logged filter error that leaves events unfiltered.
        /// </summary>
        public CaPdf(TokkenHandler tokenHandler, LogGenerator logger, bool is_demo, FileProgressStatus initialStatus, string Jobid, MigrationHistoryService historySave, bool selective, List<Items> selectivelist, string startdate, string enddate)
        {
            m_objTokenHandler = tokenHandler;
            m_demo = is_demo;
            m_jobid = Jobid;
            m_fileProgressStatus = initialStatus;
            m_objLogger = logger;
            this.m_HistorySave = historySave;
            this.startdate = startdate;
            this.enddate = enddate;
            m_selective = selective;
            this.selectivelist = selectivelist;
        }

        /// <summary>
        /// This is async void, so callers cannot await it or see its exceptions. Both catch blocks
        /// log the error.
        /// </summary>
        public async void SaveMessage(User userInfo, LogGenerator objlogger)
        {
            try
            {
                string? apiError = "";
                // Built before any processing so CheckUserStopStatus can poll this job's status
                // throughout either path.
                m_objExecutionHandler = new CExecutionHandlerForBackend(new XmlExecutionStatusService(), m_jobid);

                // The token is only forwarded to ProcessDriveItems; the selective path does not
                // use it.
                string token = m_objTokenHandler.GetToken(ref apiError);
                string user = userInfo.UserId;
                CalendarOperations objCalendarOperations = new CalendarOperations(m_objTokenHandler, logger, m_CExeHandler);
                // Output root is DestinationPath/UserName/CalendarBackup; a null user name
                // combines with an empty string, leaving DestinationPath/CalendarBackup.
                string saveFolder = Path.Combine(userInfo.DestinationPath, userInfo.UserName ?? "");
                saveFolder = Path.Combine(saveFolder, "CalendarBackup");
                try
                {

                    // The calendar list is fetched for both paths, but only the non-selective path
                    // uses it or checks apiError.
                    List<CalendarOperations.FolderInfo> calendars =
                    objCalendarOperations.getCalendarFolder(user, logger, ref apiError);

                    if (m_selective)
                    {

                        // The selective path takes its calendar ids and names from selectivelist
                        // rather than from the fetched list.
                        await selectiveMailBoxPst(userInfo, saveFolder, m_objLogger);
                    }
                    else
                    {
                        // An error reported by the token or calendar calls stops the full export
                        // before any folder is created.
                        if (!string.IsNullOrEmpty(apiError))
                        {
                            m_objLogger.WriteLog($"[API Error]: {apiError}", 107, nameof(SaveMessage));
                            return;
                        }
                        await ProcessDriveItems(calendars, token, user, saveFolder, m_objLogger);
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures of the calendar fetch and anything the processing methods
                    // let escape; the outer catch covers the handler, token and path setup above.
                    m_objLogger?.WriteLog($"[SaveMessage Error]: {ex.Message}", 103, nameof(SaveMessage));
                }
            }
            catch (Exception ex)
            {
                m_objLogger?.WriteLog($"[SaveMessage Fatal Error]: {ex.Message}", 107, nameof(SaveMessage));
            }
        }


        /// <summary>
        /// Exports every calendar in the given list into its own subfolder, one PDF per event, each
        /// name prefixed by the event's number. Events are read as dynamic, so each field sits in
        /// its own try block and falls back to a default when missing or of an unexpected shape. A
        /// stop seen before or during a calendar returns at once and skips that calendar's history
        /// entry; calendar and event failures are logged and skipped.
        /// </summary>
        public async Task ProcessDriveItems(List<CalendarOperations.FolderInfo> calendars, string token, string user, string SaveFolder, LogGenerator logger)
        {
            try
            {
                fileProgressStatusService.Write(m_fileProgressStatus, true);
                // Returns before creating any folder if a stop is already known or reported.
                if (m_stop || CheckUserStopStatus(user, logger)) return;
                Console.WriteLine("In Calender Process mailbox");
                fileProgressStatusService.Write(m_fileProgressStatus, true);
                if (!Directory.Exists(SaveFolder))
                {
                    Directory.CreateDirectory(SaveFolder);
                }
                CalendarOperations objCalendarOperations = new CalendarOperations(m_objTokenHandler, logger, m_CExeHandler);
                int processedEventCount = 0;
                foreach (var calendar in calendars)
                {
                    try
                    {
                        fileProgressStatusService.Write(m_fileProgressStatus, true);
                        // Calendars without an id cannot be queried, so they are skipped.
                        if (calendar == null || string.IsNullOrEmpty(calendar.Id))
                            continue;
                        // FileId carries the calendar's display name, so progress shows which
                        // calendar is being exported.
                        m_fileProgressStatus.FileId = calendar.DisplayName;
                        fileProgressStatusService.Write(m_fileProgressStatus, false);

                        // Create Folder for Calendar
                        string calendarFolderPath = Path.Combine(SaveFolder, SanitizeFileName(calendar.DisplayName));
                        if (!Directory.Exists(calendarFolderPath))
                        {
                            Directory.CreateDirectory(calendarFolderPath);
                        }
                        // FileSize is first set to the unfiltered event count and set again below
                        // once filtering is done.
                        var events = objCalendarOperations.GetEventsByCalendarId(user, calendar.Id);
                        m_fileProgressStatus.FileSize = events.Count.ToString();
                        m_fileProgressStatus.UploadedBytes = processedEventCount.ToString();
                        fileProgressStatusService.Write(m_fileProgressStatus, false);

                        // Keeps events by their CreatedDateTime, not their start time. Both bounds
                        // cover whole days: the start is midnight of its day and the end is the
                        // last tick of its day, so an end text equal to the start text still keeps
                        // that whole day.
                        if (!string.IsNullOrEmpty(startdate) && !string.IsNullOrEmpty(enddate))
                        {
                            try
                            {
                                string startInput = this.startdate.Trim();
                                string enddateInput = this.enddate.Trim();

                                // ParseExact with this pattern wants two-digit day and month and a
                                // four-digit year joined by hyphens; any other text throws and
                                // lands in the catch below.
                                DateTime startdate = DateTime.ParseExact(startInput, "dd-MM-yyyy", CultureInfo.InvariantCulture);
                                DateTime enddateRaw = DateTime.ParseExact(enddateInput, "dd-MM-yyyy", CultureInfo.InvariantCulture);

                                // Move to next day at midnight then subtract 1 tick to get 23:59:59.9999999
                                enddateRaw = enddateRaw.AddDays(1);
                                DateTime enddate = enddateRaw.AddTicks(-1);

                                // The locals shadow the startdate and enddate fields only inside
                                // this block.
                                events = events.Where(x =>
                                    x.CreatedDateTime >= startdate &&
                                    x.CreatedDateTime <= enddate).ToList();
                            }
                            catch (Exception ex)
                            {
                                // A bad date is only logged; events stay unfiltered and the
                                // calendar is still exported in full.
                                logger?.WriteLog($"[Date Filter Exception]: {ex.Message}", 193, nameof(ProcessDriveItems));
                            }
                        }
                        // Calendars left with no events are skipped with no history entry.
                        if (events == null || events.Count == 0) continue;

                        // eventIndex starts at 1 and advances only after a PDF is saved, so after
                        // a failed event the next event takes over its number.
                        int eventIndex = 1;
                        int totalEvents = events.Count;
                        m_fileProgressStatus.FileSize = totalEvents.ToString();


                        // Property reads on a dynamic item are bound at run time, so a missing
                        // member throws rather than failing to compile; that is why each read
                        // below is wrapped in its own try block.
                        foreach (dynamic evt in events)
                        {
                            // Checked before every event, so a stop takes effect between events
                            // and this calendar gets no history entry.
                            if (m_stop || CheckUserStopStatus(user, logger)) return;

                            try
                            {
                                // UploadedBytes holds the number of the event being worked on,
                                // measured against FileSize as the calendar's total.
                                m_fileProgressStatus.UploadedBytes = eventIndex.ToString();
                                fileProgressStatusService.Write(m_fileProgressStatus, false);

                                string subject = "No Subject";
                                try
                                {
                                    if (evt.Subject != null)
                                    {
                                        subject = evt.Subject.ToString();
                                    }
                                }
                                catch
                                {
                                }

                                // Location uses its DisplayName when present, else the location
                                // object's own text.
                                string location = "";
                                try
                                {
                                    if (evt.Location != null)
                                    {
                                        location = evt.Location.DisplayName?.ToString() ?? evt.Location.ToString() ?? "";
                                    }
                                }
                                catch
                                {
                                }

                                // Body uses Content when present, else the body's own text; here
                                // it goes in as the constructor's body, with no HTML content type
                                // set.
                                string body = "";
                                try
                                {
                                    if (evt.Body != null)
                                    {
                                        body = evt.Body.Content?.ToString() ?? evt.Body.ToString() ?? "";
                                    }
                                }
                                catch
                                {
                                }

                                // Convert Graph Event to Aspose MapiCalendar
                                DateTime startTime = DateTime.Now;
                                // Start may arrive as plain text or as an object with a DateTime
                                // member; each form is tried in turn, then the object's own text.
                                // If none parses, or a read throws, startTime stays at the current
                                // time, and no time zone conversion is applied to a parsed value.
                                try
                                {
                                    if (evt.Start != null)
                                    {
                                        string startText = evt.Start as string;
                                        if (startText != null && DateTime.TryParse(startText, out DateTime parsedStart))
                                        {
                                            startTime = parsedStart;
                                        }
                                        else
                                        {
                                            dynamic startObj = evt.Start;
                                            string startValue = null;
                                            try
                                            {
                                                startValue = startObj.DateTime?.ToString();
                                            }
                                            catch
                                            {
                                            }

                                            if (!string.IsNullOrEmpty(startValue) && DateTime.TryParse(startValue, out DateTime parsedStartValue))
                                            {
                                                startTime = parsedStartValue;
                                            }
                                            else if (DateTime.TryParse(startObj.ToString(), out DateTime parsedStartObj))
                                            {
                                                startTime = parsedStartObj;
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                    startTime = DateTime.Now;
                                }

                                // End defaults to one hour after the start, so an event with no
                                // readable end still gets a one-hour span; the same three forms
                                // are tried as for the start.
                                DateTime endTime = startTime.AddHours(1);
                                try
                                {
                                    if (evt.End != null)
                                    {
                                        string endText = evt.End as string;
                                        if (endText != null && DateTime.TryParse(endText, out DateTime parsedEnd))
                                        {
                                            endTime = parsedEnd;
                                        }
                                        else
                                        {
                                            dynamic endObj = evt.End;
                                            string endValue = null;
                                            try
                                            {
                                                endValue = endObj.DateTime?.ToString();
                                            }
                                            catch
                                            {
                                            }

                                            if (!string.IsNullOrEmpty(endValue) && DateTime.TryParse(endValue, out DateTime parsedEndValue))
                                            {
                                                endTime = parsedEndValue;
                                            }
                                            else if (DateTime.TryParse(endObj.ToString(), out DateTime parsedEndObj))
                                            {
                                                endTime = parsedEndObj;
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                    endTime = startTime.AddHours(1);
                                }

                                // The MapiCalendar exists only to be saved as a temporary .msg for
                                // conversion below.
                                var mapiCal = new MapiCalendar(location, subject, body, startTime, endTime);

                                try
                                {
                                    // A null IsAllDay counts as false, and so does a failed read.
                                    mapiCal.IsAllDay = evt.IsAllDay ?? false;
                                }
                                catch
                                {
                                    mapiCal.IsAllDay = false;
                                }

                                // Reminder Mapping
                                try
                                {
                                    // Any non-null reminder value turns the reminder on, with that
                                    // many minutes before the start.
                                    if (evt.ReminderMinutesBeforeStart != null)
                                    {
                                        mapiCal.ReminderSet = true;
                                        mapiCal.ReminderDelta = Convert.ToInt32(evt.ReminderMinutesBeforeStart);
                                    }
                                }
                                catch
                                {
                                }

                                // Categories Mapping
                                try
                                {
                                    // Categories are assigned as read; if the runtime value does
                                    // not fit, the failure is swallowed and the event keeps no
                                    // categories.
                                    if (evt.Categories != null)
                                    {
                                        mapiCal.Categories = evt.Categories;
                                    }
                                }
                                catch
                                {
                                }

                                try
                                {
                                    // The text is lowered before matching, so "Private" and
                                    // "private" both map to MapiSensitivity.Private.
                                    string sensitivity = "normal";
                                    if (evt.Sensitivity != null)
                                    {
                                        sensitivity = evt.Sensitivity.ToString().ToLower();
                                    }
                                    switch (sensitivity)
                                    {
                                        case "private":
                                            mapiCal.Sensitivity = MapiSensitivity.Private;
                                            break;
                                        case "personal":
                                            mapiCal.Sensitivity = MapiSensitivity.Personal;
                                            break;
                                        case "confidential":
                                            mapiCal.Sensitivity = MapiSensitivity.Confidential;
                                            break;
                                        // "normal", a null value and any unknown text map to
                                        // None, as in the selective path.
                                        default:
                                            mapiCal.Sensitivity = MapiSensitivity.None;
                                            break;
                                    }
                                }
                                catch
                                {
                                }

                                string safeSubject = SanitizeFileName(subject);

                                // Names take the form index_subject.pdf, e.g. the third saved
                                // event titled Standup becomes 3_Standup.pdf.
                                string pdfPath = Path.Combine(calendarFolderPath, $"{eventIndex}_{safeSubject}.pdf");

                                // Ensure unique filename if multiple events have the same subject
                                int suffix = 1;
                                string finalPdfPath = pdfPath;
                                // If the name is taken, suffixes are tried in turn:
                                // 3_Standup_1.pdf, then 3_Standup_2.pdf, until a free name is
                                // found. PDFs left by earlier runs in the same folder also count,
                                // so a rerun adds suffixed copies instead of overwriting.
                                while (File.Exists(finalPdfPath))
                                {
                                    finalPdfPath = Path.Combine(calendarFolderPath, $"{eventIndex}_{safeSubject}_{suffix}.pdf");
                                    suffix++;
                                }

                                // The temporary .msg gets a GUID name in the calendar folder so it
                                // cannot clash with an exported file; the finally block deletes it
                                // whether or not conversion succeeds.
                                string tempMsgPath = Path.Combine(calendarFolderPath, $"temp_{Guid.NewGuid()}.msg");

                                try
                                {
                                    // Conversion goes .msg on disk, reloaded as MailMessage,
                                    // written as MHTML into memory, then read by Aspose.Words and
                                    // saved as PDF.
                                    mapiCal.Save(tempMsgPath);

                                    using (MailMessage msg = MailMessage.Load(tempMsgPath))
                                    using (MemoryStream ms = new MemoryStream())
                                    {
                                        msg.Save(ms, SaveOptions.DefaultMhtml);
                                        // Saving leaves the stream positioned at its end;
                                        // rewinding lets Aspose.Words read the MHTML from the
                                        // start.
                                        ms.Position = 0;

                                        Aspose.Words.Document doc = new Aspose.Words.Document(ms);
                                        doc.Save(finalPdfPath, SaveFormat.Pdf);
                                    }
                                }
                                finally
                                {
                                    if (File.Exists(tempMsgPath)) File.Delete(tempMsgPath);
                                }

                                // Logged only after the PDF exists; the index then advances and
                                // progress is written.
                                logger.WriteLog($"Saved Calendar PDF: {finalPdfPath}", 412, nameof(ProcessDriveItems));
                                eventIndex++;

                                fileProgressStatusService.Write(m_fileProgressStatus, true);
                            }
                            catch (Exception ex)
                            {
                                // A failed event is logged and the loop moves on without advancing
                                // eventIndex.
                                logger.WriteLog($"Event error: {ex.Message}", 419, nameof(ProcessDriveItems));
                            }
                        }

                        // One history entry per calendar, holding the shared progress record as it
                        // stands after the last event.
                        m_HistorySave.Add(m_fileProgressStatus);
                        logger.WriteLog($"Calendar '{calendar.DisplayName}' exported successfully.", 423, nameof(ProcessDriveItems));
                    }
                    catch (Exception ex)
                    {
                        // A calendar-level failure, such as a failed event fetch or folder
                        // creation, skips the rest of that calendar only.
                        logger.WriteLog($"Calendar error ({calendar.DisplayName}): {ex.Message}", 427, nameof(ProcessDriveItems));
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the calendar loop, such as creating the save folder.
                logger.WriteLog($"ProcessDriveItems fatal error: {ex.Message}", 433, nameof(ProcessDriveItems));
            }
        }
        /// <summary>
        /// Exports only the calendars picked for this user: selectivelist entries whose Id equals
        /// the user id, with non-empty Paths and isSelected set, fetching events by folderId and
        /// naming the folder from Name. Unlike ProcessDriveItems, events are typed, file names have
        /// no index prefix, HTML bodies keep their type, recurrence is mapped, demo mode caps each
        /// calendar and the history entry is added before export. The finally block writes progress
        /// on every exit, a stop included.
        /// </summary>
        public async Task selectiveMailBoxPst(User userInfo, string SaveFolder, LogGenerator logger)
        {
            string user = userInfo.UserId;
            try
            {
                if (m_stop || CheckUserStopStatus(user, logger)) return;
                Console.WriteLine("In Calender Process mailbox");
                fileProgressStatusService.Write(m_fileProgressStatus, true);
                if (!Directory.Exists(SaveFolder))
                {
                    Directory.CreateDirectory(SaveFolder);
                }

                CalendarOperations objCalendarOperations = new CalendarOperations(m_objTokenHandler, logger, m_CExeHandler);

                // ToList takes the matching entries up front, so the loop works over that snapshot
                // rather than selectivelist itself.
                foreach (var calendar in selectivelist.Where(x => x.Id == user && !string.IsNullOrEmpty(x.Paths) && x.isSelected).ToList())
                {
                    if (m_stop || CheckUserStopStatus(user, logger)) return;

                    fileProgressStatusService.Write(m_fileProgressStatus, true);

                    try
                    {
                        // FileId carries the selected calendar's name for the progress display.
                        m_fileProgressStatus.FileId = calendar.Name;
                        fileProgressStatusService.Write(m_fileProgressStatus, false);
                        if (m_stop || CheckUserStopStatus(user, logger)) return;
                        var events = objCalendarOperations.GetEventsByCalendarId(user, calendar.folderId);
                        // Checked before the date filter too, so a calendar with no events skips
                        // date parsing.
                        if (events == null || events.Count == 0) continue;
                        if (!string.IsNullOrEmpty(startdate) && !string.IsNullOrEmpty(enddate))
                        {
                            try
                            {
                                string startInput = this.startdate.Trim();
                                string enddateInput = this.enddate.Trim();

                                DateTime startdate = DateTime.ParseExact(startInput, "dd-MM-yyyy", CultureInfo.InvariantCulture);
                                DateTime enddateRaw = DateTime.ParseExact(enddateInput, "dd-MM-yyyy", CultureInfo.InvariantCulture);

                                // Move to next day at midnight then subtract 1 tick to get 23:59:59.9999999
                                enddateRaw = enddateRaw.AddDays(1);
                                DateTime enddate = enddateRaw.AddTicks(-1);

                                events = events.Where(x =>
                                    x.CreatedDateTime >= startdate &&
                                    x.CreatedDateTime <= enddate).ToList();
                            }
                            catch (Exception ex)
                            {
                                logger?.WriteLog($"[Date Filter Exception]: {ex.Message}", 489, nameof(selectiveMailBoxPst));
                            }
                        }

                        if (events == null || events.Count == 0) continue;

                        // eventIndex starts at 0 and rises before each event is handled, so it
                        // counts events attempted, failed ones included.
                        int eventIndex = 0;
                        m_fileProgressStatus.FileSize = events.Count.ToString();
                        m_fileProgressStatus.UploadedBytes = eventIndex.ToString();
                        fileProgressStatusService.Write(m_fileProgressStatus, false);
                        // The history entry is added here, before any event is exported, so it
                        // exists even if the run then stops or events fail.
                        m_HistorySave.Add(m_fileProgressStatus);
                        foreach (var evt in events)
                        {
                            if (m_stop || CheckUserStopStatus(user, logger)) return;

                            try
                            {
                                eventIndex++;
                                // In demo mode the 100th event ends this calendar's loop, so at
                                // most 99 events per calendar are handled; the next calendar
                                // counts from zero again.
                                if (m_demo && eventIndex > 99)
                                {
                                    fileProgressStatusService.Write(m_fileProgressStatus, false);
                                    break;
                                }

                                m_fileProgressStatus.UploadedBytes = eventIndex.ToString();
                                fileProgressStatusService.Write(m_fileProgressStatus, false);

                                // A null subject gives "No Subject" and the body falls back to
                                // BodyPreview.
                                string subject = evt.Subject ?? "No Subject";
                                string location = evt.Location?.DisplayName ?? "";
                                string body = evt.Body?.Content ?? evt.BodyPreview ?? "";

                                DateTime startTime = DateTime.Now;
                                // Unlike ProcessDriveItems, the default end is one hour from now,
                                // not from a parsed start.
                                DateTime endTime = DateTime.Now.AddHours(1);

                                if (evt.Start != null && !string.IsNullOrEmpty(evt.Start.DateTime))
                                {
                                    if (DateTime.TryParse(evt.Start.DateTime, out DateTime rawStart))
                                    {
                                        // Graph returns the start time as wall-clock text in UTC,
                                        // as no time zone is asked for, and it goes into
                                        // MapiCalendar as given, as in ProcessDriveItems. The kind
                                        // is set to Unspecified, so no local or UTC conversion is
                                        // applied.
                                        startTime = rawStart;
                                        startTime = DateTime.SpecifyKind(startTime, DateTimeKind.Unspecified);
                                    }
                                }

                                if (evt.End != null && !string.IsNullOrEmpty(evt.End.DateTime))
                                {
                                    if (DateTime.TryParse(evt.End.DateTime, out DateTime rawEnd))
                                    {
                                        // The end time is taken the same way as the start.
                                        endTime = rawEnd;
                                        endTime = DateTime.SpecifyKind(endTime, DateTimeKind.Unspecified);
                                    }
                                }

                                // Create MapiCalendar (MSG)
                                var mapiCal = new MapiCalendar(location, subject, "", startTime, endTime);

                                // Set Body Content (HTML if available, else Plain Text)
                                if (evt.Body != null && evt.Body.ContentType.ToString().Equals("html", StringComparison.OrdinalIgnoreCase))
                                {
                                    // HTML bodies keep their markup so the PDF renders it; any
                                    // other or missing content type is written as plain text.
                                    mapiCal.SetBodyContent(body, BodyContentType.Html);
                                }
                                else
                                {
                                    mapiCal.SetBodyContent(body, BodyContentType.PlainText);
                                }

                                // --- RECURRENCE MAPPING ---
                                if (evt.Recurrence != null && evt.Recurrence.Pattern != null)
                                {
                                    try
                                    {
                                        var pattern = evt.Recurrence.Pattern;
                                        var range = evt.Recurrence.Range;

                                        var recurrence = new MapiCalendarEventRecurrence();
                                        MapiCalendarRecurrencePattern mappedPattern = null;

                                        // Type text is lowered and matched by substring, so
                                        // absoluteMonthly and relativeMonthly both give a monthly
                                        // pattern, and the yearly kinds give a monthly pattern
                                        // every 12 times the interval, e.g. yearly with interval 2
                                        // gives Period 24. Only Period and StartDate are copied
                                        // from the source pattern, and an unrecognised type leaves
                                        // the event without recurrence.
                                        string type = pattern.Type?.ToLower() ?? "";
                                        // An interval of 0 or less is treated as 1.
                                        uint interval = (uint)(pattern.Interval > 0 ? pattern.Interval : 1);

                                        if (type.Contains("daily"))
                                        {
                                            mappedPattern = new MapiCalendarDailyRecurrencePattern { Period = interval };
                                        }
                                        else if (type.Contains("weekly"))
                                        {
                                            mappedPattern = new MapiCalendarWeeklyRecurrencePattern { Period = interval };
                                        }
                                        else if (type.Contains("monthly"))
                                        {
                                            mappedPattern = new MapiCalendarMonthlyRecurrencePattern { Period = interval };
                                        }
                                        else if (type.Contains("yearly"))
                                        {
                                            mappedPattern = new MapiCalendarMonthlyRecurrencePattern { Period = interval * 12 }; // Approximation
                                        }

                                        if (mappedPattern != null)
                                        {
                                            mappedPattern.StartDate = startTime;
                                            // With no range, the pattern keeps whatever end type
                                            // it starts with.
                                            if (range != null)
                                            {
                                                // A positive occurrence count takes precedence over
                                                // an end date. The date branch runs only when there
                                                // is no count, the end date is not empty and the
                                                // range is not a noEnd one, whose end date is only a
                                                // placeholder; otherwise the series never ends. If
                                                // the end date is present but cannot be parsed, no
                                                // end type is set at all.
                                                if (range.NumberOfOccurrences.HasValue && range.NumberOfOccurrences > 0)
                                                {
                                                    // For example, a count of 10 ends the series after
                                                    // 10 occurrences.
                                                    mappedPattern.OccurrenceCount = (uint)range.NumberOfOccurrences.Value;
                                                    mappedPattern.EndType = MapiCalendarRecurrenceEndType.EndAfterNOccurrences;
                                                }
                                                else if (!string.IsNullOrEmpty(range.EndDate) && range.Type?.ToLower() != "noend")
                                                {
                                                    if (DateTime.TryParse(range.EndDate, out DateTime rEnd))
                                                    {
                                                        mappedPattern.EndDate = DateTime.SpecifyKind(rEnd, DateTimeKind.Unspecified);
                                                        mappedPattern.EndType = MapiCalendarRecurrenceEndType.EndAfterDate;
                                                    }
                                                }
                                                else
                                                {
                                                    mappedPattern.EndType = MapiCalendarRecurrenceEndType.NeverEnd;
                                                }
                                            }

                                            // The recurrence is attached only once the pattern is
                                            // complete, so an exception above leaves a single
                                            // event that is still exported.
                                            recurrence.RecurrencePattern = mappedPattern;
                                            mapiCal.Recurrence = recurrence;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // The failure is logged and export goes on without
                                        // recurrence.
                                        logger?.WriteLog($"Recurrence Mapping Exception for {evt.Subject}: {ex.Message}", 618, nameof(selectiveMailBoxPst));
                                    }
                                }

                                // Sensitivity Mapping
                                string sensitivityStr = evt.Sensitivity?.ToLower() ?? "normal";
                                // Matching is on lowered text, so any casing of the three known
                                // values is accepted.
                                switch (sensitivityStr)
                                {
                                    case "private":
                                        mapiCal.Sensitivity = MapiSensitivity.Private;
                                        break;
                                    case "personal":
                                        mapiCal.Sensitivity = MapiSensitivity.Personal;
                                        break;
                                    case "confidential":
                                        mapiCal.Sensitivity = MapiSensitivity.Confidential;
                                        break;
                                    // "normal", a null value and any unknown text all map to None
                                    // here, as in ProcessDriveItems.
                                    default:
                                        mapiCal.Sensitivity = MapiSensitivity.None;
                                        break;
                                }

                                // Reminder Mapping
                                if (evt.ReminderMinutesBeforeStart.HasValue)
                                {
                                    mapiCal.ReminderSet = true;
                                    // The reminder is on with exactly the given minutes before the
                                    // start.
                                    mapiCal.ReminderDelta = evt.ReminderMinutesBeforeStart.Value;
                                }

                                // Categories Mapping
                                if (evt.Categories != null)
                                {
                                    mapiCal.Categories = evt.Categories;
                                }

                                // The calendar folder is built and checked for each event, so only
                                // calendars that reach an event get a folder.
                                string calFolder = Path.Combine(SaveFolder, SanitizeFileName(calendar.Name));
                                if (!Directory.Exists(calFolder))
                                {
                                    Directory.CreateDirectory(calFolder);
                                }

                                // Sanitize Subject
                                string safeSubject = SanitizeFileName(subject);
                                if (string.IsNullOrEmpty(safeSubject))
                                {
                                    safeSubject = "Calendar_Event";
                                }

                                // Names here are just subject.pdf; repeats get _1, _2 and so on,
                                // e.g. Review.pdf, Review_1.pdf, Review_2.pdf, and files from
                                // earlier runs count as taken too.
                                string pdfPath = Path.Combine(calFolder, $"{safeSubject}.pdf");
                                int suffix = 1;
                                string finalPdfPath = pdfPath;
                                while (File.Exists(finalPdfPath))
                                {
                                    finalPdfPath = Path.Combine(calFolder, $"{safeSubject}_{suffix}.pdf");
                                    suffix++;
                                }

                                // Same temporary .msg round trip as in ProcessDriveItems; the
                                // finally block removes the file on success and failure alike.
                                string tempMsgPath = Path.Combine(calFolder, $"temp_{Guid.NewGuid()}.msg");
                                try
                                {
                                    mapiCal.Save(tempMsgPath);

                                    using (MailMessage msg = MailMessage.Load(tempMsgPath))
                                    using (MemoryStream ms = new MemoryStream())
                                    {
                                        msg.Save(ms, SaveOptions.DefaultMhtml);
                                        // Rewinds the stream so Aspose.Words reads the MHTML from
                                        // the beginning.
                                        ms.Position = 0;

                                        Aspose.Words.Document doc = new Aspose.Words.Document(ms);
                                        doc.Save(finalPdfPath, SaveFormat.Pdf);
                                    }
                                }
                                finally
                                {
                                    if (File.Exists(tempMsgPath)) File.Delete(tempMsgPath);
                                }

                                logger?.WriteLog($"Saved Calendar PDF: {finalPdfPath}", 688, nameof(selectiveMailBoxPst));
                            }
                            catch (Exception ex)
                            {
                                // A failed event is logged and the loop moves on; it still counts
                                // toward eventIndex and the demo cap.
                                logger?.WriteLog($"[Event Item Error]: {ex.Message}", 692, nameof(selectiveMailBoxPst));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A calendar-level failure skips only that calendar.
                        logger?.WriteLog($"[Calendar Folder Loop Error]: {ex.Message}", 698, nameof(selectiveMailBoxPst));
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.WriteLog($"[ProcessDriveItems Fatal Error]: {ex.Message}", 705, nameof(selectiveMailBoxPst));
            }
            finally
            {
                // Runs on every exit, a stop or early return included, so the last progress state
                // is always written.
                fileProgressStatusService.Write(m_fileProgressStatus, true);
            }
        }

        /// <summary>
        /// Set by CheckUserStopStatus once a stop is seen and not cleared by any member here;
        /// volatile so each read sees the latest written value.
        /// </summary>
        volatile bool m_stop = false;
        /// <summary>
        /// Job id used to build the execution handler and to update the user's mapping status on
        /// stop.
        /// </summary>
        public string m_jobid;
        /// <summary>
        /// Chooses the path in SaveMessage: true exports the selected calendars, false exports
        /// every calendar.
        /// </summary>
        bool m_selective = false;
        public List<Items> selectivelist = new List<Items>();
        /// <summary>
        /// One progress record shared by every step; each write overwrites this object, so FileId,
        /// FileSize and UploadedBytes describe only the calendar and event currently in work.
        /// </summary>
        private FileProgressStatus m_fileProgressStatus;


        /// <summary>
        /// Returns true once a stop is known. It polls the job status through
        /// m_objExecutionHandler; on Stopped or UserStopped it sets m_stop, marks this user's
        /// mapping UserStopped under TypeEnum.Mailbox, sets the progress text to "User Stopped" and
        /// writes it. That side effect happens once, since later calls return at the first line. A
        /// failing status read is logged and counts as not stopped.
        /// </summary>
        private bool CheckUserStopStatus(string user, LogGenerator logger)
        {
            if (m_stop) return true;

            try
            {
                if (m_objExecutionHandler != null)
                {
                    var status = m_objExecutionHandler.GetCurrentJobStatus();
                    if (status == StatusEnum.Stopped || status == StatusEnum.UserStopped)
                    {

                        m_stop = true;
                        logger?.WriteLog("Backup stopped by user for: " + user, 724, nameof(CheckUserStopStatus));
                        objMappingService.UpdateStatus(m_jobid, user, TypeEnum.Mailbox, StatusEnum.UserStopped, "stopped by user");
                        m_fileProgressStatus.Status = "User Stopped";
                        fileProgressStatusService.Write(m_fileProgressStatus, false);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.WriteLog($"[Stop Check Error]: {ex.Message}", 735, nameof(CheckUserStopStatus));
            }

            return m_stop;
        }


        /// <summary>
        /// Makes a name usable as a file or folder name: null or empty gives "Unknown", and each
        /// character the running platform reports as invalid in file names becomes '_', e.g.
        /// "Q1/Q2" becomes "Q1_Q2". The invalid set depends on the OS, and names that differ only
        /// in replaced characters come out the same, so two such calendars share one folder.
        /// </summary>
        private string SanitizeFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "Unknown";
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name;
        }
    }
}
