/*
 * Exports one user's calendar events as separate MSG files under
 * DestinationPath/UserName/CalendarBackup, with one subfolder per calendar. SaveMessage gets a
 * token and the calendar folder list, then exports either every calendar through ProcessDriveItems
 * or, in selective mode, only the calendars picked in selectivelist through selectiveMailBoxPst.
 * Both paths fetch the events of each calendar and can keep only events created inside a
 * dd-MM-yyyy date window. Each kept event becomes an Aspose MapiCalendar, saved under a file name
 * that never overwrites an existing file. Progress lives in the shared m_fileProgressStatus
 * object, and CheckUserStopStatus is polled between steps so a stop request ends the export at the
 * next check.
 */
using CommonAPI;
using CommonAPI.Generic;
using LicenseApi;
using LocalOprations;
using MOCommunicator;
using static MOCommunicator.CalendarOperations;
using FolderInfo = MOCommunicator.CalendarOperations.FolderInfo;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Linq;

namespace LorraVia
{
    /// <summary>
    /// Holds the per-job state for one calendar export: the token handler, job id, selection list,
    /// optional date window and the progress object that every export method writes to.
    /// </summary>
    public class CaMsg : IFileExtention
    {
        /// <summary>
        /// Passed to each CalendarOperations instance created here; no assignment to it appears in
        /// this class.
        /// </summary>
        LocalOprations.CExecutionHandlerForBackend m_CExeHandler;
        /// <summary>
        /// Created in SaveMessage and read by CheckUserStopStatus to poll the job state, so stop
        /// requests are only seen from the execution handler after SaveMessage has run.
        /// </summary>
        LocalOprations.CExecutionHandlerForBackend m_objExecutionHandler;
        TokkenHandler m_objTokenHandler;
        LogGenerator logger;
        XmlUserMappingService objMappingService = new XmlUserMappingService();
        LogGenerator m_objLogger;
        bool m_demo = false;
        LocalOprations.MigrationHistoryService m_HistorySave;
        /// <summary>
        /// A single progress record that the export methods change in place (FileId, FileSize,
        /// UploadedBytes, Status) and write out again after each change.
        /// </summary>
        private readonly FileProgressStatus m_fileProgressStatus;
        /// <summary>
        /// Job id shared by the execution handler and the per-user status update made when a stop
        /// is detected.
        /// </summary>
        public string m_jobid;
        private readonly XmlFileProgressService fileProgressStatusService = new XmlFileProgressService();
        /// <summary>
        /// Set once by CheckUserStopStatus and never cleared. It is volatile so the export loops
        /// always read its latest value.
        /// </summary>
        volatile bool m_stop = false;
        /// <summary>
        /// Start and end of the optional filter window, each in dd-MM-yyyy form. If either one is
        /// empty, no date filtering is done.
        /// </summary>
        private string startdate = string.Empty;
        private string enddate = string.Empty;
        bool m_selective;
        /// <summary>
        /// Entries taken for this user in selective mode: Id must equal the user id, Paths must be
        /// non-empty and isSelected true. folderId is used as the calendar id and Name as the
        /// output folder and progress label.
        /// </summary>
        public List<Items> selectivelist;

        /// <summary>
        /// Leaves startdate and enddate empty, so neither export path filters events by date.
        /// </summary>
        public CaMsg(TokkenHandler tokenHandler, LogGenerator logger, bool is_demo, FileProgressStatus initialStatus, string Jobid, LocalOprations.MigrationHistoryService historySave, bool selective, List<Items> selectivelist)
        {
            this.m_objTokenHandler = tokenHandler;
            this.m_demo = is_demo;
            this.m_jobid = Jobid;
            this.m_fileProgressStatus = initialStatus;
            this.m_objLogger = logger;
            this.m_HistorySave = historySave;
            this.m_selective = selective;
            this.selectivelist = selectivelist;

        }

        /// <summary>
        /// Same as the other constructor, plus the date window. Both strings must parse as
        /// dd-MM-yyyy; if either fails, the filter is skipped and all events are kept.
        /// </summary>
        public CaMsg(TokkenHandler tokenHandler, LogGenerator logger,
                bool is_demo, FileProgressStatus initialStatus, string Jobid,
                 LocalOprations.MigrationHistoryService historySave, bool selective, List<Items> selectivelist, string startdate, string enddate)
        {
            this.m_objTokenHandler = tokenHandler;
            this.m_demo = is_demo;
            this.m_jobid = Jobid;
            this.m_fileProgressStatus = initialStatus;
            this.m_objLogger = logger;
            this.m_HistorySave = historySave;
            this.startdate = startdate;
            this.enddate = enddate;
            this.m_selective = selective;
            this.selectivelist = selectivelist;

        }

        /// <summary>
        /// Entry point for one user. Exceptions are logged here, and because the method is async
        /// void the caller cannot await it.
        /// </summary>
        public async void SaveMessage(User userInfo, LogGenerator objlogger)
        {
            try
            {
                string apiError = "";
              
                {

                    // INITIALIZE THE CALL HANDLER
                    m_objExecutionHandler = new CExecutionHandlerForBackend(new XmlExecutionStatusService(), m_jobid);

                    // apiError is passed by ref to both this call and getCalendarFolder, so either
                    // call can leave an error text in it.
                    string accessToken = m_objTokenHandler.GetToken(ref apiError);
                    string user = userInfo.UserId;
                    var calendarOperations = new CalendarOperations(m_objTokenHandler, logger, m_CExeHandler);


                    // A null UserName becomes an empty segment, and Path.Combine then returns
                    // DestinationPath itself, so the backup goes straight into
                    // DestinationPath/CalendarBackup.
                    string folderPath = Path.Combine(userInfo.DestinationPath, userInfo.UserName ?? "");
                    string SaveFolder = Path.Combine(folderPath, "CalendarBackup");
                    var calendarFolders = calendarOperations.getCalendarFolder(user, logger, ref apiError);

                    // Selective mode ignores the fetched folder list and works only from the
                    // calendar ids stored in selectivelist.
                    if (m_selective)
                    {
                        await selectiveMailBoxPst(userInfo, SaveFolder, m_objLogger);
                    }
                    else
                    {
                        // The apiError string is filled with an error text when the API call fails. A
                        // non-empty value ends the full backup before any calendar is touched. The
                        // selective path does not check it.
                        if (!string.IsNullOrEmpty(apiError))
                        {
                            m_objLogger.WriteLog($"[API Error]: {apiError}", 106, "SaveMessage");
                            return;
                        }

                        // Awaited inside the try, so exceptions thrown by the export itself also
                        // reach the catch below.
                        await ProcessDriveItems( calendarFolders,  accessToken,  user,  SaveFolder,  m_objLogger);
                    }
                }
            }
            catch (Exception ex)
            {
                m_objLogger?.WriteLog($"[SaveMessage Fatal Error]: {ex.Message}", 121, "SaveMessage");
            }
        }
        /// <summary>
        /// Exports every calendar in the list. For each calendar it creates a folder named after
        /// it, fetches and optionally filters its events, and saves one MSG per event. Errors in
        /// one event or one calendar are logged and the loop moves on. A stop request returns from
        /// the whole method at once.
        /// </summary>
        public async Task ProcessDriveItems(List<FolderInfo> calendars, string token, string user, string SaveFolder, LogGenerator logger)
        {
            try
            {
                fileProgressStatusService.Write(m_fileProgressStatus, true);

                // Checked before any folder is created, so a job stopped earlier writes nothing.
                if (m_stop || CheckUserStopStatus(user, logger)) return;

                Console.WriteLine("In Calender Process mailbox");
                fileProgressStatusService.Write(m_fileProgressStatus, true);

                // Creating the root first means an empty calendar list still leaves an empty
                // CalendarBackup folder.
                if (!Directory.Exists(SaveFolder)) Directory.CreateDirectory(SaveFolder);

                var api = new CalendarOperations(m_objTokenHandler, logger, m_CExeHandler);

                foreach (var cal in calendars)
                {
                    try
                    {
                        fileProgressStatusService.Write(m_fileProgressStatus, true);
                        // Null calendars and calendars without an id cannot be queried, so they
                        // are skipped with no folder and no progress change.
                        if (cal == null || string.IsNullOrEmpty(cal.Id)) continue;

                        // Shows zero saved items while the events are being fetched. It is set to
                        // 1 below, before the first save.
                        int saveCounter = 0;
                        m_fileProgressStatus.FileId = cal.DisplayName;
                        fileProgressStatusService.Write(m_fileProgressStatus, false);

                        string folderPath = Path.Combine(SaveFolder, SanitizeFileName(cal.DisplayName));
                        // The calendar folder is created before the events are fetched, so
                        // calendars with no events, or none left after filtering, still get an
                        // empty folder.
                        if (!Directory.Exists(folderPath)) Directory.CreateDirectory(folderPath);


                        var events = api.GetEventsByCalendarId(user, cal.Id);
                        // This first FileSize is the unfiltered event count. It is replaced at the
                        // next assignment once the date filter has run.
                        m_fileProgressStatus.FileSize = events.Count.ToString();
                        m_fileProgressStatus.UploadedBytes = saveCounter.ToString();
                        fileProgressStatusService.Write(m_fileProgressStatus, false);


                        if (!string.IsNullOrEmpty(startdate) && !string.IsNullOrEmpty(enddate))
                        {
                            try
                            {
                                string start = startdate.Trim();
                                string end = enddate.Trim();

                                // ParseExact with dd-MM-yyyy accepts only that exact layout. Any
                                // other text throws, the catch logs it, and the unfiltered list is
                                // kept.
                                DateTime startdatea = DateTime.ParseExact(start, "dd-MM-yyyy", CultureInfo.InvariantCulture);
                                DateTime tempDate = DateTime.ParseExact(end, "dd-MM-yyyy", CultureInfo.InvariantCulture);

                                // Turns the end date into its last instant: one day is added and
                                // then one tick taken off, so a given end day D becomes D at
                                // 23:59:59.9999999 and events created on D are still included.
                                tempDate = tempDate.AddDays(1);
                                DateTime enddatea = tempDate.AddTicks(-1);

                                // The filter compares the creation time, not the event start. The
                                // parsed dates have Unspecified kind, so the cast to
                                // DateTimeOffset applies the local machine's offset to them.
                                events = events.Where(x =>
                                    x.CreatedDateTime >= (DateTimeOffset)startdatea &&
                                    x.CreatedDateTime <= (DateTimeOffset)enddatea
                                ).ToList();
                            }
                            catch (Exception ex)
                            {
                                logger?.WriteLog("[Date Filter Exception]: " + ex.Message, 192, "ProcessDriveItems");
                            }
                        }
                        // A filter that removes every event leaves the folder empty and skips the
                        // history entry for this calendar.
                        if (events == null || events.Count == 0)
                            continue; // skip folder safely

                        // The 1-based counter gives the number prefix of each file name and the
                        // progress value. It only goes up after a successful save, so a failed
                        // event does not use up a number.
                        saveCounter = 1;
                        int totalItems = events.Count;

                        m_fileProgressStatus.FileSize = totalItems.ToString();


                        // Events are handled as dynamic, so reading a missing or differently
                        // shaped property throws at run time. That is why each property read below
                        // has its own try/catch and keeps a default.
                        foreach (dynamic ev in events)
                        {
                            // Returning here stops the export of all remaining calendars and skips
                            // the history entry for the current calendar.
                            if (m_stop || CheckUserStopStatus(user, logger)) return;
                            try
                            {
                                // UploadedBytes holds the 1-based position of the event being
                                // saved, not a byte count.
                                m_fileProgressStatus.UploadedBytes = saveCounter.ToString();
                                fileProgressStatusService.Write(m_fileProgressStatus, false);

                                string subject = "No Subject";
                                try
                                {
                                    if (ev.Subject != null) subject = ev.Subject.ToString();
                                }
                                catch { }

                                string location = "";
                                try
                                {
                                    // Location may be an object with DisplayName or a plain value.
                                    // DisplayName is preferred, otherwise its ToString text is
                                    // used.
                                    if (ev.Location != null) location = ev.Location.DisplayName?.ToString() ?? ev.Location.ToString() ?? "";
                                }
                                catch { }

                                string body = "";
                                try
                                {
                                    // The same fallback as Location: Body.Content if present,
                                    // otherwise the body's own text.
                                    if (ev.Body != null) body = ev.Body.Content?.ToString() ?? ev.Body.ToString() ?? "";
                                }
                                catch { }

                                // Start is found in this order: the value itself as a string, then
                                // its DateTime member, then its ToString text. If none parses, the
                                // current time stays.
                                DateTime startDate = DateTime.Now;
                                try
                                {
                                    if (ev.Start != null)
                                    {
                                        string startText = ev.Start as string;
                                        if (startText != null && DateTime.TryParse(startText, out DateTime parsedStart))
                                        {
                                            startDate = parsedStart;
                                        }
                                        else
                                        {
                                            dynamic startObj = ev.Start;
                                            string startValue = null;
                                            try { startValue = startObj.DateTime?.ToString(); } catch { }

                                            DateTime fallbackStart = default;
                                            if (!string.IsNullOrEmpty(startValue) && DateTime.TryParse(startValue, out DateTime parsedValue))
                                            {
                                                startDate = parsedValue;
                                            }
                                            else if (DateTime.TryParse(startObj.ToString(), out fallbackStart))
                                            {
                                                startDate = fallbackStart;
                                            }
                                        }
                                    }
                                }
                                catch { startDate = DateTime.Now; }

                                // The default end is one hour after the chosen start, and it is
                                // kept when End is missing or cannot be parsed by any of the steps
                                // below.
                                DateTime endDate = startDate.AddHours(1);
                                try
                                {
                                    if (ev.End != null)
                                    {
                                        string endText = ev.End as string;
                                        if (endText != null && DateTime.TryParse(endText, out DateTime parsedEnd))
                                        {
                                            endDate = parsedEnd;
                                        }
                                        else
                                        {
                                            dynamic endObj = ev.End;
                                            string endValue = null;
                                            try { endValue = endObj.DateTime?.ToString(); } catch { }

                                            DateTime fallbackEnd = default;
                                            if (!string.IsNullOrEmpty(endValue) && DateTime.TryParse(endValue, out DateTime parsedValue))
                                            {
                                                endDate = parsedValue;
                                            }
                                            else if (DateTime.TryParse(endObj.ToString(), out fallbackEnd))
                                            {
                                                endDate = fallbackEnd;
                                            }
                                        }
                                    }
                                }
                                catch { endDate = startDate.AddHours(1); }

                                var calendarEvent = new Aspose.Email.Mapi.MapiCalendar(location, subject, body, startDate, endDate);

                                // A null or missing IsAllDay gives false.
                                try { calendarEvent.IsAllDay = ev.IsAllDay ?? false; } catch { calendarEvent.IsAllDay = false; }

                                try
                                {
                                    if (ev.ReminderMinutesBeforeStart != null)
                                    {
                                        calendarEvent.ReminderSet = true;
                                        // Convert.ToInt32 accepts any numeric or numeric-text
                                        // value here. A value it cannot convert throws, and the
                                        // reminder is left as it was.
                                        calendarEvent.ReminderDelta = Convert.ToInt32(ev.ReminderMinutesBeforeStart);
                                    }
                                }
                                catch { }

                                try
                                {
                                    if (ev.Categories != null)
                                    {
                                        calendarEvent.Categories = ev.Categories;
                                    }
                                }
                                catch { }

                                try
                                {
                                    string rawSensitivity = "normal";
                                    // Lowercasing makes the match case-insensitive. Normal,
                                    // missing and unknown values all map to None.
                                    if (ev.Sensitivity != null) rawSensitivity = ev.Sensitivity.ToString().ToLower();
                                    switch (rawSensitivity)
                                    {
                                        case "private":
                                            calendarEvent.Sensitivity = Aspose.Email.Storage.Pst.MapiSensitivity.Private;
                                            break;
                                        case "personal":
                                            calendarEvent.Sensitivity = Aspose.Email.Storage.Pst.MapiSensitivity.Personal;
                                            break;
                                        case "confidential":
                                            calendarEvent.Sensitivity = Aspose.Email.Storage.Pst.MapiSensitivity.Confidential;
                                            break;
                                        case "normal":
                                        default:
                                            calendarEvent.Sensitivity = Aspose.Email.Storage.Pst.MapiSensitivity.None;
                                            break;
                                    }
                                }
                                catch { }

                                string sanitizedSubject = SanitizeFileName(subject);
                                // Files are named counter_subject.msg. With saveCounter 3 and
                                // subject "Budget: Q1", on Windows this gives "3_Budget_ Q1.msg".
                                string outputFileName = $"{saveCounter}_{sanitizedSubject}.msg";
                                string outputPath = Path.Combine(folderPath, outputFileName);

                                int tempCount = 1;
                                string tempOutputPath = outputPath;
                                // If the name is taken, _1, _2 and so on are added until a free
                                // name is found. For example, if "3_Budget.msg" exists,
                                // "3_Budget_1.msg" is tried next.
                                while (File.Exists(tempOutputPath))
                                {
                                    tempOutputPath = Path.Combine(folderPath, $"{saveCounter}_{sanitizedSubject}_{tempCount}.msg");
                                    tempCount++;
                                }

                                calendarEvent.Save(tempOutputPath);
                                logger.WriteLog($"Saved MSG: {tempOutputPath}", 381, "ProcessDriveItems");
                                saveCounter++;

                                fileProgressStatusService.Write(m_fileProgressStatus, true);

                
                            }
                            catch (Exception eventEx)
                            {
                                logger.WriteLog($"Event error: {eventEx.Message}", 388, "ProcessDriveItems");
                            }
                        }
                        // Called once per calendar, after all its events, with the same shared
                        // progress object that the loop has just updated.
                        m_HistorySave.Add(m_fileProgressStatus);

               
                        logger.WriteLog($"Calendar '{cal.DisplayName}' exported successfully.", 392, "ProcessDriveItems");
                    }
                    catch (Exception calEx)
                    {
                        logger.WriteLog($"Calendar error ({cal.DisplayName}): {calEx.Message}", 396, "ProcessDriveItems");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog($"ProcessDriveItems fatal error: {ex.Message}", 402, "ProcessDriveItems");
            }
        }
        /// <summary>
        /// Exports only the calendars picked for this user in selectivelist. It uses the typed
        /// event properties directly and also maps recurrence patterns, writes HTML bodies and
        /// applies the demo limit. The progress object is always written in the finally block,
        /// whatever way the method ends.
        /// </summary>
        public async Task selectiveMailBoxPst(User userInfo, string SaveFolder, LogGenerator logger)
        {
            string user = userInfo.UserId;
            try
            {
                if (m_stop || CheckUserStopStatus(user, logger)) return;
                Console.WriteLine("In Calender Process mailbox");
                fileProgressStatusService.Write(m_fileProgressStatus, true);
                if (!Directory.Exists(SaveFolder)) Directory.CreateDirectory(SaveFolder);
                var api = new CalendarOperations(m_objTokenHandler, logger, m_CExeHandler);

                // Only entries for this user id that are marked selected and have a non-empty
                // Paths are exported. Each entry's folderId is passed as the calendar id.
                var matchedItems = selectivelist.Where(x => x.Id == user && !string.IsNullOrEmpty(x.Paths) && x.isSelected).ToList();
                foreach (var itemObj in matchedItems)
                {
                    if (m_stop || CheckUserStopStatus(user, logger)) return;
                    fileProgressStatusService.Write(m_fileProgressStatus, true);
                    try
                    {
                        m_fileProgressStatus.FileId = itemObj.Name;
                        fileProgressStatusService.Write(m_fileProgressStatus, false);
                        {
                            // A further stop check just before each calendar's events are fetched,
                            // on top of the one at the top of the loop.
                            if (m_stop || CheckUserStopStatus(user, logger)) return;
                            var events = api.GetEventsByCalendarId(user, itemObj.folderId);
                            // A calendar with no events is skipped before its folder is created,
                            // so no empty folder is left behind in this mode.
                            if (events == null || events.Count == 0) continue;

                            if (!string.IsNullOrEmpty(startdate) && !string.IsNullOrEmpty(enddate))
                            {
                                try
                                {
                                    string start = startdate.Trim();
                                    string end = enddate.Trim();

                                    DateTime startdatea = DateTime.ParseExact(start, "dd-MM-yyyy", CultureInfo.InvariantCulture);
                                    DateTime tempDate = DateTime.ParseExact(end, "dd-MM-yyyy", CultureInfo.InvariantCulture);

                                    tempDate = tempDate.AddDays(1);
                                    // Same end-of-day widening as the full export: the end day's
                                    // last tick is the inclusive limit.
                                    DateTime enddatea = tempDate.AddTicks(-1);

                                    events = events.Where(x =>
                                        x.CreatedDateTime >= (DateTimeOffset)startdatea &&
                                        x.CreatedDateTime <= (DateTimeOffset)enddatea
                                    ).ToList();
                                }
                                catch (Exception ex)
                                {
                                    logger?.WriteLog("[Date Filter Exception]: " + ex.Message, 461, "selectiveMailBoxPst");
                                }
                            }

                            // Checked a second time because the date filter may have removed every
                            // event.
                            if (events == null || events.Count == 0) continue;

                            int count = 0;
                            m_fileProgressStatus.FileSize = events.Count.ToString();
                            m_fileProgressStatus.UploadedBytes = count.ToString();
                            fileProgressStatusService.Write(m_fileProgressStatus, false);

                            // Here the history entry is added before the events are saved, so it
                            // holds FileSize but UploadedBytes is still 0 when it is added.
                            m_HistorySave.Add(m_fileProgressStatus);

                            foreach (var ev in events)
                            {
                                if (m_stop || CheckUserStopStatus(user, logger)) return;
                                try
                                {
                                    // count goes up before the save is tried, so events that fail
                                    // still count in UploadedBytes and toward the demo limit.
                                    count++;

                                    // In demo mode the 100th event stops the loop, so at most 99
                                    // events are saved per selected calendar.
                                    if (m_demo && count > 99)
                                    {
                                        fileProgressStatusService.Write(m_fileProgressStatus, false);
                                        break;
                                    }

                                    m_fileProgressStatus.UploadedBytes = count.ToString();
                                    fileProgressStatusService.Write(m_fileProgressStatus, false);

                                    string subject = ev.Subject ?? "No Subject";
                                    string location = ev.Location?.DisplayName ?? "";
                                    // If the body content is null, the shorter BodyPreview is used
                                    // instead.
                                    string body = ev.Body?.Content ?? ev.BodyPreview ?? "";

                                    DateTime startDate = DateTime.Now;
                                    // If Start or End cannot be parsed, the current time and one
                                    // hour later are used instead.
                                    DateTime endDate = DateTime.Now.AddHours(1);

                                    if (ev.Start != null && !string.IsNullOrEmpty(ev.Start.DateTime))
                                    {
                                        if (DateTime.TryParse(ev.Start.DateTime, out DateTime parsedStart))
                                        {
                                            // Graph gives the start as clock text in UTC, as no
                                            // time zone is asked for. It is kept as given, as the
                                            // full export does, and marked Unspecified, so the MSG
                                            // keeps that wall-clock time with no time zone attached.
                                            startDate = parsedStart;
                                            startDate = DateTime.SpecifyKind(startDate, DateTimeKind.Unspecified);
                                        }
                                    }
                                    if (ev.End != null && !string.IsNullOrEmpty(ev.End.DateTime))
                                    {
                                        if (DateTime.TryParse(ev.End.DateTime, out DateTime parsedEnd))
                                        {
                                            // The end time is taken the same way as the start.
                                            endDate = parsedEnd;
                                            endDate = DateTime.SpecifyKind(endDate, DateTimeKind.Unspecified);
                                        }
                                    }

                                    // The body is left empty here and set just below, so its
                                    // content type can follow the event's own type.
                                    var calendarEvent = new Aspose.Email.Mapi.MapiCalendar(location, subject, "", startDate, endDate);

                                    // Only a content type that reads "html" in any letter case
                                    // gives an HTML body. Every other type is written as plain
                                    // text.
                                    if (ev.Body != null && ev.Body.ContentType.ToString().Equals("html", StringComparison.OrdinalIgnoreCase))
                                    {
                                        calendarEvent.SetBodyContent(body, Aspose.Email.Mapi.BodyContentType.Html);
                                    }
                                    else
                                    {
                                        calendarEvent.SetBodyContent(body, Aspose.Email.Mapi.BodyContentType.PlainText);
                                    }

                                    if (ev.Recurrence != null && ev.Recurrence.Pattern != null)
                                    {
                                        try
                                        {
                                            var ruleP = ev.Recurrence.Pattern;
                                            var ruleR = ev.Recurrence.Range;
                                            var maprecurrence = new Aspose.Email.Mapi.MapiCalendarEventRecurrence();
                                            Aspose.Email.Mapi.MapiCalendarRecurrencePattern recurrencePattern = null;
                                            // The type is matched by substring, so
                                            // "absoluteMonthly" and "relativeMonthly" both become
                                            // a monthly pattern, and types such as
                                            // "absoluteYearly" become yearly.
                                            string type = ruleP.Type?.ToLower() ?? "";
                                            // An interval of zero or less is treated as 1, so the
                                            // cast to uint never gets a negative value.
                                            uint interval = (uint)(ruleP.Interval > 0 ? ruleP.Interval : 1);

                                            if (type.Contains("daily"))
                                            {
                                                recurrencePattern = new Aspose.Email.Mapi.MapiCalendarDailyRecurrencePattern { Period = interval };
                                            }
                                            else if (type.Contains("weekly"))
                                            {
                                                recurrencePattern = new Aspose.Email.Mapi.MapiCalendarWeeklyRecurrencePattern { Period = interval };
                                               
                                            }
                                            else if (type.Contains("monthly"))
                                            {
                                                recurrencePattern = new Aspose.Email.Mapi.MapiCalendarMonthlyRecurrencePattern { Period = interval };
                                            }
                                            else if (type.Contains("yearly"))
                                            {
                                                // Yearly recurrence is written as a monthly pattern
                                                // with twelve times the period. An interval of 2
                                                // gives a Period of 24 months.
                                                recurrencePattern = new Aspose.Email.Mapi.MapiCalendarMonthlyRecurrencePattern { Period = interval * 12 };
                                            }

                                            // Types that match none of the four words leave the
                                            // pattern null, and the event is saved as a single
                                            // occurrence.
                                            if (recurrencePattern != null)
                                            {
                                                recurrencePattern.StartDate = startDate;

                                                if (ruleR != null)
                                                {
                                                    // A positive occurrence count takes priority over
                                                    // any end date given in the same range.
                                                    if (ruleR.NumberOfOccurrences != null && ruleR.NumberOfOccurrences > 0)
                                                    {
                                                        recurrencePattern.OccurrenceCount = (uint)ruleR.NumberOfOccurrences.Value;
                                                        recurrencePattern.EndType = Aspose.Email.Mapi.MapiCalendarRecurrenceEndType.EndAfterNOccurrences;
                                                    }
                                                    else if (!string.IsNullOrEmpty(ruleR.EndDate) && ruleR.Type?.ToLower() != "noend")
                                                    {
                                                        // If the end date text does not parse, no end type
                                                        // is set on the pattern.
                                                        if (DateTime.TryParse(ruleR.EndDate, out DateTime parsedEnd))
                                                        {
                                                            // The recurrence end date is stored as Unspecified,
                                                            // as given.
                                                            recurrencePattern.EndDate = DateTime.SpecifyKind(parsedEnd, DateTimeKind.Unspecified);
                                                            recurrencePattern.EndType = Aspose.Email.Mapi.MapiCalendarRecurrenceEndType.EndAfterDate;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // A range with neither a positive count nor an end
                                                        // date, or a noEnd range whose end date is only a
                                                        // placeholder, repeats with no end. If there is no
                                                        // range object at all, no end type is set.
                                                        recurrencePattern.EndType = Aspose.Email.Mapi.MapiCalendarRecurrenceEndType.NeverEnd;
                                                    }
                                                }
                                                maprecurrence.RecurrencePattern = recurrencePattern;
                                                calendarEvent.Recurrence = maprecurrence;
                                            }
                                        }
                                        catch (Exception recEx)
                                        {
                                            logger?.WriteLog($"Recurrence Mapping Exception for {ev.Subject}: {recEx.Message}", 594, "selectiveMailBoxPst");
                                        }

                                    }

                                    // Same mapping as the full export. A null sensitivity counts
                                    // as normal, and normal maps to None.
                                    string rawSensitivity = ev.Sensitivity?.ToLower() ?? "normal";
                                    switch (rawSensitivity)
                                    {
                                        case "private":
                                            calendarEvent.Sensitivity = Aspose.Email.Storage.Pst.MapiSensitivity.Private;
                                            break;
                                        case "personal":
                                            calendarEvent.Sensitivity = Aspose.Email.Storage.Pst.MapiSensitivity.Personal;
                                            break;
                                        case "confidential":
                                            calendarEvent.Sensitivity = Aspose.Email.Storage.Pst.MapiSensitivity.Confidential;
                                            break;
                                        default:
                                            calendarEvent.Sensitivity = Aspose.Email.Storage.Pst.MapiSensitivity.None;
                                            break;
                                    }
                                    if (ev.ReminderMinutesBeforeStart != null)
                                    {
                                        calendarEvent.ReminderSet = true;
                                        // The value is given in minutes before the start.
                                        calendarEvent.ReminderDelta = ev.ReminderMinutesBeforeStart.Value;
                                    }
                                    if (ev.Categories != null)
                                    {
                                        calendarEvent.Categories = ev.Categories;
                                    }

                                    // The output folder is named after the selection entry's Name,
                                    // not the calendar's own display name, and is only created
                                    // when an event is about to be saved.
                                    string localDirPath = Path.Combine(SaveFolder, SanitizeFileName(itemObj.Name));
                                    if (!Directory.Exists(localDirPath)) Directory.CreateDirectory(localDirPath);

                                    string saveFileName = SanitizeFileName(subject);
                                    // Unlike the full export, names have no counter prefix, so
                                    // events with the same subject become "Subject.msg",
                                    // "Subject_1.msg", "Subject_2.msg" and so on.
                                    string saveFilePath = Path.Combine(localDirPath, saveFileName + ".msg");
                                    int tempCounter = 1;
                                    string tempSaveFilePath = saveFilePath;
                                    while (File.Exists(tempSaveFilePath))
                                    {
                                        tempSaveFilePath = Path.Combine(localDirPath, $"{saveFileName}_{tempCounter}.msg");
                                        tempCounter++;
                                    }

                                    calendarEvent.Save(tempSaveFilePath);
                                    logger?.WriteLog($"Saved Calendar Event: {tempSaveFilePath}", 637, "selectiveMailBoxPst");
                                }
                                catch (Exception eventEx)
                                {
                                    logger?.WriteLog($"[Event Item Error]: {eventEx.Message}", 641, "selectiveMailBoxPst");
                                }
                            }
                        }
                    }
                    catch (Exception itemEx)
                    {
                        logger?.WriteLog($"[Calendar Folder Loop Error]: {itemEx.Message}", 647, "selectiveMailBoxPst");
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.WriteLog($"[ProcessDriveItems Fatal Error]: {ex.Message}", 654, "selectiveMailBoxPst");
            }
            finally { fileProgressStatusService.Write(m_fileProgressStatus, true); }
        }
        /// <summary>
        /// Returns true once a stop has been seen. The first time the job state reads Stopped or
        /// UserStopped, it sets m_stop, marks the user as stopped, writes "User Stopped" to the
        /// progress file and logs it. After that, calls return at once without querying again.
        /// </summary>
        private bool CheckUserStopStatus(string user, LogGenerator logger)
        {
            if (m_stop) return true;
            try
            {
                // Before SaveMessage has created the handler, only the m_stop flag decides the
                // result.
                if (m_objExecutionHandler != null)
                {
                    var currentState = m_objExecutionHandler.GetCurrentJobStatus();
                    if (currentState == StatusEnum.Stopped || currentState == StatusEnum.UserStopped)
                    {
                        m_stop = true;
                        logger?.WriteLog($"Backup stopped by user for: {user}", 673, "CheckUserStopStatus");
                        objMappingService.UpdateStatus(m_jobid, user, TypeEnum.Archive, StatusEnum.UserStopped, "stopped by user");
                        m_fileProgressStatus.Status = "User Stopped";
                        fileProgressStatusService.Write(m_fileProgressStatus, false);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed status query is logged and does not stop the export. The method then
                // returns the current m_stop value.
                logger?.WriteLog($"[Stop Check Error]: {ex.Message}", 684, "CheckUserStopStatus");
            }
            return m_stop;
        }
        /// <summary>
        /// Returns "Unknown" for null or empty names. Otherwise it replaces each character the
        /// platform forbids in file names with an underscore, so "a/b" becomes "a_b". On Windows,
        /// characters such as ':' and '?' are also replaced.
        /// </summary>
        private string SanitizeFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "Unknown";
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }
    }
}
