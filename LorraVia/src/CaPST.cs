/*
 * Backs up one user's calendar events into a new Unicode PST file in the user's destination
 * folder. SaveMessage is the entry point: it sets up the job-status reader, then exports either
 * only the calendars the user picked (selectiveMailBoxPst) or every calendar the API lists
 * (ProcessDriveItems). Both export paths fetch events per calendar, can keep only events created
 * inside a dd-MM-yyyy date window, and map each event's times, body, recurrence, sensitivity,
 * reminder and categories onto a MapiCalendar added to that calendar's PST folder. Progress lives
 * in one shared FileProgressStatus object that is rewritten through the progress service as
 * calendars and events advance, and is handed to the history service. CheckUserStopStatus runs
 * before each calendar and each event; once it reports a pause or stop, the export returns and the
 * stop stays latched for the rest of the object's life.
 */
using Aspose.Email;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using CommonAPI;
using LocalOprations;
using MOCommunicator;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PST = Aspose.Email.Storage.Pst;

namespace LorraVia
{
    /// <summary>
    /// One instance holds the job id, the shared progress status, the optional date window and the
    /// stop latch. That state carries over between calls on the same object, so a stop seen in one
    /// export also ends any later one.
    /// </summary>
    public class CaPST : IFileExtention
    {

        private CExecutionHandlerForBackend m_CExeHandler;
        /// <summary>
        /// Created anew in SaveMessage and read by CheckUserStopStatus. Until SaveMessage runs it
        /// is null, and stop checks then rest on m_stop alone.
        /// </summary>
        private CExecutionHandlerForBackend m_objExecutionHandler;
        private TokkenHandler m_objTokenHandler;
        private readonly LogGenerator logger;

        /// <summary>
        /// Used only when a stop is detected, to mark this user's Calendar entry for the job as
        /// Stopped.
        /// </summary>
        private XmlUserMappingService objMappingService = new XmlUserMappingService();

        /// <summary>
        /// Persists m_fileProgressStatus. It is written with true at the start and end of each
        /// export and at the top of each calendar, and with false for per-calendar and per-event
        /// updates.
        /// </summary>
        private XmlFileProgressService fileProgressStatusService = new XmlFileProgressService();


        /// <summary>
        /// Start of the creation-date window as dd-MM-yyyy text. It stays empty under the first
        /// constructor, and empty text in either bound turns the filter off.
        /// </summary>
        private string startdate = string.Empty;

        /// <summary>
        /// End of the window, inclusive of the whole end day, in the same dd-MM-yyyy form as
        /// startdate.
        /// </summary>
        private string enddate = string.Empty;

        private LogGenerator m_objLogger;
        private bool m_demo;
        private MigrationHistoryService m_HistorySave;
        /// <summary>
        /// One status object is changed in place for the whole run. FileId, FileSize, UploadedBytes
        /// and Status are overwritten per calendar and per event, and this same object is what the
        /// history service receives.
        /// </summary>
        private FileProgressStatus m_fileProgressStatus;

        /// <summary>
        /// Job id used to build the execution-status handler and to update the user mapping on
        /// stop.
        /// </summary>
        public string m_jobid;

        /// <summary>
        /// Stop latch. Within this class it is set only by CheckUserStopStatus and is never
        /// cleared, so once true every later check returns at once.
        /// </summary>
        private volatile bool m_stop = false;

        /// <summary>
        /// Chooses the export path in SaveMessage: true exports only the entries of selectivelist,
        /// false exports every calendar the API returns.
        /// </summary>
        private readonly bool m_selective;

        /// <summary>
        /// Picked calendars across users. selectiveMailBoxPst keeps only the entries whose Id
        /// equals the current user's id.
        /// </summary>
        public List<Items> selectivelist;

        /// <summary>
        /// Builds an exporter with no date window. startdate and enddate stay empty, so every
        /// fetched event is exported.
        /// </summary>
        public CaPST(
            TokkenHandler tokenHandler,
            LogGenerator logger,
            bool is_demo,
            FileProgressStatus initialStatus,
            string Jobid,
            MigrationHistoryService historySave,
            bool selective,
            List<Items> selectivelist
        )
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
        /// Same as the first constructor but with a date window. The filter applies only when both
        /// strings are non-empty, and if either fails to parse, the events are kept unfiltered.
        /// </summary>
        public CaPST(TokkenHandler tokenHandler, LogGenerator logger, bool is_demo, FileProgressStatus initialStatus, string Jobid, MigrationHistoryService historySave, bool selective, List<Items> selectivelist, string startdate, string enddate)
        {
            m_objTokenHandler = tokenHandler;
            m_demo = is_demo;
            m_jobid = Jobid;
            m_fileProgressStatus = initialStatus;
            m_objLogger = logger;
            m_HistorySave = historySave;
            this.startdate = startdate;
            this.enddate =enddate;
            m_selective = selective;
            this.selectivelist = selectivelist;
        }

        /// <summary>
        /// Entry point for one user. It makes the job-status reader, returns at once if the job is
        /// already paused or stopped, and then picks the export path by m_selective. Every
        /// exception is caught and logged here, and the progress status is written in finally.
        /// Being async void, the method gives its caller no Task to await.
        /// </summary>
        public async void SaveMessage(User userInfo, LogGenerator objlogger)
        {
            try
            {
                string user = userInfo.UserId;
                // A fresh handler for this job id is made on each call. All later stop checks read
                // the job status through it.
                m_objExecutionHandler = new CExecutionHandlerForBackend(new XmlExecutionStatusService(), m_jobid);

                // A job that is already paused or stopped ends here, before any token request or
                // folder listing.
                if (m_stop || CheckUserStopStatus(user,objlogger)) return;

                string Error = "";
                string tkn = m_objTokenHandler.GetToken(ref Error);
                // Path.Combine with an empty second part yields DestinationPath itself, so a null
                // UserName puts the PST directly in the destination folder.
                string userPath = Path.Combine(userInfo.DestinationPath, userInfo.UserName ?? "");
                // The selective path takes its calendars from selectivelist rather than from the
                // API listing below.
                if (m_selective)
                {
                    await selectiveMailBoxPst(userInfo, userPath, objlogger);
                }
                else
                {
                    // Error has already been passed to GetToken and now goes to getCalendarFolder
                    // by ref. If it holds any text after this call, the user's run is logged and
                    // ends before a PST is created.
                    var calendars = new CalendarOperations(m_objTokenHandler, objlogger, m_CExeHandler)
                        .getCalendarFolder(user, objlogger, ref Error);

                    if (!string.IsNullOrEmpty(Error))
                    {
                        objlogger.WriteLog("[API Error]: " + Error, 101, "SaveMessage");
                        return;
                    }

                    // Checked again after the calendar listing, so a stop requested meanwhile ends
                    // the run before the PST file is made.
                    if (m_stop || CheckUserStopStatus(user,objlogger)) return;

                    await ProcessDriveItems(calendars, tkn, user, userPath, objlogger);
                }

            }
            catch (Exception ex)
            {
                objlogger?.WriteLog("[SaveMessage Fatal Error]: " + ex.Message, 117, "SaveMessage");
            }
            finally
            {
                // Runs on every exit path, including early returns and caught exceptions, so the
                // last progress state is always persisted.
                fileProgressStatusService.Write(m_fileProgressStatus, true);
            }
        }

        /// <summary>
        /// Exports only the calendars picked in selectivelist for this user into
        /// Calenderbackup.pst. Every picked calendar becomes a subfolder, named by its Name, under
        /// a top Calendar folder. Events are fetched by folderId and pass through the same date
        /// filter and per-event mapping as in ProcessDriveItems. A history entry is added once per
        /// calendar, before its events are written.
        /// </summary>
        public async Task selectiveMailBoxPst(User userInfo, string SaveFolder, LogGenerator logger)
        {
            string user = userInfo.UserId;
            try
            {
                if (m_stop || CheckUserStopStatus(user, logger)) return;
                Console.WriteLine("In Calender Process mailbox");
                // Progress is written before any file work, so a status exists even if folder or
                // PST creation fails.
                fileProgressStatusService.Write(m_fileProgressStatus, true);


                // Creates the folder, including any missing parents, so PersonalStorage.Create
                // gets an existing directory.
                if (!Directory.Exists(SaveFolder))
                    Directory.CreateDirectory(SaveFolder);

                // The using block disposes the PST whenever the method leaves it, whether by
                // finishing, by a stop return or by an exception.
                using (PersonalStorage _pst = PersonalStorage.Create(Path.Combine(SaveFolder, "Calenderbackup.pst"), FileFormatVersion.Unicode))
                {
                    // Sets the name the PST's root store shows when opened in a mail client.
                    _pst.Store.ChangeDisplayName("CalenderBackup");

                    // One API helper serves every calendar in the loop below.
                    var _calendarApi = new CalendarOperations(m_objTokenHandler, logger, m_CExeHandler);

                    // Keeps entries that are selected, belong to this user's id and carry a
                    // non-empty Paths value. The order of selectivelist is kept, so subfolders are
                    // created in that order.
                    var selectiveCalendars = selectivelist
                        .Where(x => x.Id == user && !string.IsNullOrEmpty(x.Paths) && x.isSelected)
                        .ToList();

                    // Create/Get Default Calendar Folder in PST
                    PST.FolderInfo calendarPstFolder = _pst.RootFolder.GetSubFolder("Calendar", true);
                    // When the lookup finds nothing, an appointment-class Calendar folder is added
                    // at the PST root. It is the parent of every selected calendar's subfolder.
                    if (calendarPstFolder == null)
                        calendarPstFolder = _pst.RootFolder.AddSubFolder("Calendar", "IPF.Appointment");

                    // Loop through selected calendars
                    foreach (var item in selectiveCalendars)
                    {
                        // A stop between calendars ends the whole export. The using block still
                        // closes the PST with the calendars finished so far.
                        if (m_stop || CheckUserStopStatus(user, logger)) return;
                        fileProgressStatusService.Write(m_fileProgressStatus, true);

                        try
                        {
                            // FileId is set first, so the progress file names this calendar even
                            // when it is then skipped.
                            m_fileProgressStatus.FileId = item.Name;
                            fileProgressStatusService.Write(m_fileProgressStatus, false);

                            // Entries without an Id are skipped, after their name has already gone
                            // into the progress status.
                            if (string.IsNullOrEmpty(item.Id)) continue;

                            // Create or Get Subfolder for this calendar
                            PST.FolderInfo pstFolderForCalendar = null;
                            try
                            {
                                // Check if subfolder exists
                                foreach (var subFolder in calendarPstFolder.GetSubFolders())
                                {
                                    // Names are compared ignoring case, so picks named "Work" and
                                    // "work" share one subfolder and their events end up together.
                                    if (subFolder.DisplayName.Equals(item.Name, StringComparison.OrdinalIgnoreCase))
                                    {
                                        pstFolderForCalendar = subFolder;
                                        break;
                                    }
                                }
                                if (pstFolderForCalendar == null)
                                    pstFolderForCalendar = calendarPstFolder.AddSubFolder(item.Name, "IPF.Appointment");
                            }
                            catch (Exception ex)
                            {
                                // If the subfolder cannot be found or made, this calendar is
                                // skipped without fetching its events.
                                logger?.WriteLog("[Folder SubFolder Error]: " + ex.Message, 194, "selectiveMailBoxPst");
                                continue;
                            }

                            if (m_stop || CheckUserStopStatus(user, logger)) return;

                            // Get Events by CalendarId
                            var items = _calendarApi.GetEventsByCalendarId(user, item.folderId);
                            // Events are fetched by the entry's folderId, not by its Id. A null or
                            // empty result skips the calendar before the date filter and progress
                            // counts are touched.
                            if (items == null || items.Count == 0)
                                continue;

                            // Date Filter
                            if (!string.IsNullOrEmpty(startdate) && !string.IsNullOrEmpty(enddate))
                            {
                                // A bound that is not in dd-MM-yyyy form makes ParseExact throw.
                                // The catch below logs it, and the calendar's events go on
                                // unfiltered.
                                try
                                {
                                    string startStr = startdate.Trim();
                                    string endStr = enddate.Trim();
                                    DateTime startdatea = DateTime.ParseExact(startStr, "dd-MM-yyyy", CultureInfo.InvariantCulture);
                                    DateTime endbefore = DateTime.ParseExact(endStr, "dd-MM-yyyy", CultureInfo.InvariantCulture);
                                    // Moving to the next midnight and stepping back one tick makes
                                    // the end day inclusive. An end text for day D gives D at
                                    // 23:59:59.9999999, while the start stays at 00:00 of its day.
                                    endbefore = endbefore.AddDays(1);
                                    DateTime enddatea = endbefore.AddTicks(-1);


                                    // Events are kept by when they were created, not by when they
                                    // take place, and both bounds are inclusive.
                                    items = items.Where(x => x.CreatedDateTime >= startdatea && x.CreatedDateTime <= enddatea).ToList();


                                }
                                catch (Exception ex)
                                {
                                    // After a parse failure, items still holds the full fetched
                                    // list.
                                    logger?.WriteLog("[Date Filter Exception]: " + ex.Message, 219, "selectiveMailBoxPst");
                                }
                            }

                            // Checked again after filtering. A window that matches nothing, or one
                            // whose start is later than its end, leaves no events and skips the
                            // calendar.
                            if (items == null || items.Count == 0) continue;

                            // Progress tracking
                            int uploadedCount = 0;
                            // FileSize holds the event count and UploadedBytes the events written
                            // so far, both as text. For a calendar of 40 events the status moves
                            // from 0 of 40 to 40 of 40.
                            m_fileProgressStatus.UploadedBytes = uploadedCount.ToString();
                            m_fileProgressStatus.FileSize = items.Count.ToString();
                            fileProgressStatusService.Write(m_fileProgressStatus, false);
                            // In this path the history entry is added once per calendar, before
                            // its events are written, so it records UploadedBytes as 0.
                            m_HistorySave.Add(m_fileProgressStatus);

                            foreach (var calendarEvent in items)
                            {
                                // A stop between events returns at once. Events already added stay
                                // in the PST.
                                if (m_stop || CheckUserStopStatus(user, logger))
                                    return;

                                try
                                {
                                    // The count rises before any work is done, so an event that
                                    // then fails inside this try still counts toward UploadedBytes
                                    // and toward the demo cap.
                                    uploadedCount += 1;
                                    // In demo mode the 100th event makes the count 100 and breaks
                                    // the loop. At most 99 events per calendar reach the PST, and
                                    // UploadedBytes stays "99" because the break comes before it
                                    // is updated.
                                    if (m_demo && uploadedCount > 99)
                                    {
                                        fileProgressStatusService.Write(m_fileProgressStatus, false);
                                        break;
                                    }
                                    m_fileProgressStatus.UploadedBytes = uploadedCount.ToString();
                                    fileProgressStatusService.Write(m_fileProgressStatus, false);

                                    // These fallbacks keep nulls out of the MAPI item. A missing
                                    // subject becomes "No Subject", and the body takes Content,
                                    // then BodyPreview, then empty text.
                                    string subject = calendarEvent.Subject ?? "No Subject";
                                    string location = calendarEvent.Location?.DisplayName ?? "";
                                    string body = calendarEvent.Body?.Content ?? calendarEvent.BodyPreview ?? "";

                                    // Temporal Parsing
                                    DateTime startTime = DateTime.Now;
                                    DateTime endTime = DateTime.Now.AddHours(1);

                                    // Until a value parses, startTime holds the local time of
                                    // export and endTime one hour later. An event with an
                                    // unparsable or missing Start still gets stored, at export
                                    // time.
                                    if (calendarEvent.Start != null && !string.IsNullOrEmpty(calendarEvent.Start.DateTime))
                                    {
                                        if (DateTime.TryParse(calendarEvent.Start.DateTime, out DateTime dtv))
                                        {
                                            // Start.DateTime is clock text in UTC, Graph's default
                                            // as no time zone is asked for. It is marked
                                            // Unspecified, so the PST stores that clock time as
                                            // it stands.
                                            startTime = dtv;
                                            startTime = DateTime.SpecifyKind(startTime, DateTimeKind.Unspecified);
                                        }
                                    }

                                    if (calendarEvent.End != null && !string.IsNullOrEmpty(calendarEvent.End.DateTime))
                                    {
                                        if (DateTime.TryParse(calendarEvent.End.DateTime, out DateTime dte))
                                        {
                                            // End is taken the same way as Start.
                                            endTime = dte;
                                            endTime = DateTime.SpecifyKind(endTime, DateTimeKind.Unspecified);
                                        }
                                    }

                                    // The third argument, the description, is left empty; the body
                                    // text is set just below through SetBodyContent.
                                    MapiCalendar mappedEvent = new MapiCalendar(location, subject, "", startTime, endTime);

                                    // Only a content type whose text is "html" in any letter case
                                    // gives an HTML body. Any other type, or a missing Body, gives
                                    // plain text.
                                    if (calendarEvent.Body != null && calendarEvent.Body.ContentType.ToString().Equals("html", StringComparison.OrdinalIgnoreCase))
                                        mappedEvent.SetBodyContent(body, BodyContentType.Html);
                                    else
                                        mappedEvent.SetBodyContent(body, BodyContentType.PlainText);

                                    // Map Recurrence
                                    if (calendarEvent.Recurrence != null && calendarEvent.Recurrence.Pattern != null)
                                    {
                                        try
                                        {
                                            var pattern = calendarEvent.Recurrence.Pattern;

                                            var range = calendarEvent.Recurrence.Range;

                                            var recurrenceInfo = new MapiCalendarEventRecurrence();
                                            MapiCalendarRecurrencePattern rPattern = null;

                                            // A missing type becomes empty text, which matches no
                                            // branch below and leaves the event without
                                            // recurrence.
                                            string type = pattern.Type?.ToLower() ?? "";
                                            // An interval of zero or less becomes 1. A weekly
                                            // pattern with Interval 3, for example, gets Period 3.
                                            uint interval = (uint)(pattern.Interval > 0 ? pattern.Interval : 1);

                                            // Types are matched by substring in this order.
                                            // absoluteMonthly and relativeMonthly both become
                                            // monthly, and absoluteYearly and relativeYearly both
                                            // take the yearly branch. Only the interval is carried
                                            // over; no day-of-week or day-of-month fields are set
                                            // here.
                                            if (type.Contains("daily"))
                                            {
                                                rPattern = new MapiCalendarDailyRecurrencePattern { Period = interval };
                                            }
                                            else if (type.Contains("weekly"))
                                            {
                                                rPattern = new MapiCalendarWeeklyRecurrencePattern { Period = interval };
                                            }
                                            else if (type.Contains("monthly"))
                                            {
                                                rPattern = new MapiCalendarMonthlyRecurrencePattern { Period = interval };
                                            }
                                            else if (type.Contains("yearly"))
                                            {
                                                // Yearly is written as a monthly pattern repeating
                                                // every twelve times the interval. Interval 1 gives
                                                // Period 12, and Interval 2 gives Period 24.
                                                rPattern = new MapiCalendarMonthlyRecurrencePattern { Period = interval * 12 };
                                            }

                                            if (rPattern != null)
                                            {

                                                // The recurrence start is startTime, so the series
                                                // lines up with the stored first occurrence.
                                                rPattern.StartDate = startTime;

                                                if (range != null)
                                                {
                                                    // A positive occurrence count takes priority over an
                                                    // end date, and a noEnd range, whose end date is only
                                                    // a placeholder, never ends. If the end date does not
                                                    // parse, EndType is left unset. If Range is null, no
                                                    // end type is set at all.
                                                    if (range.NumberOfOccurrences.HasValue && range.NumberOfOccurrences > 0)
                                                    {
                                                        // The count is positive here, so the cast keeps its
                                                        // value. Ten occurrences give EndAfterNOccurrences
                                                        // with OccurrenceCount 10.
                                                        rPattern.OccurrenceCount = (uint)(range.NumberOfOccurrences.Value);
                                                        rPattern.EndType = MapiCalendarRecurrenceEndType.EndAfterNOccurrences;
                                                    }
                                                    else if (!string.IsNullOrEmpty(range.EndDate) && range.Type?.ToLower() != "noend")
                                                    {
                                                        // The end date text is parsed with the current
                                                        // culture's rules, unlike the fixed-format filter
                                                        // dates.
                                                        if (DateTime.TryParse(range.EndDate, out DateTime dtEnd))
                                                        {
                                                            rPattern.EndDate = DateTime.SpecifyKind(dtEnd, DateTimeKind.Unspecified);
                                                            rPattern.EndType = MapiCalendarRecurrenceEndType.EndAfterDate;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        rPattern.EndType = MapiCalendarRecurrenceEndType.NeverEnd;
                                                    }
                                                }

                                                // The pattern is attached only when a type matched.
                                                // A failure anywhere in this block is logged, and
                                                // the event is still saved without recurrence.
                                                recurrenceInfo.RecurrencePattern = rPattern;
                                                mappedEvent.Recurrence = recurrenceInfo;
                                            }
                                        }
                                        catch (Exception rex)
                                        {
                                            logger?.WriteLog($"Recurrence Mapping Exception for {calendarEvent.Subject}: {rex.Message}", 352, "selectiveMailBoxPst");
                                        }
                                    }

                                    // Map Sensitivity
                                    string sensitivity = calendarEvent.Sensitivity?.ToLower() ?? "normal";
                                    // The text is lowered before matching, so "Private" and
                                    // "private" agree. Null, "normal" and any unknown word give
                                    // None.
                                    switch (sensitivity)
                                    {
                                        case "private": mappedEvent.Sensitivity = MapiSensitivity.Private; break;
                                        case "personal": mappedEvent.Sensitivity = MapiSensitivity.Personal; break;
                                        case "confidential": mappedEvent.Sensitivity = MapiSensitivity.Confidential; break;
                                        default: mappedEvent.Sensitivity = MapiSensitivity.None; break;
                                    }

                                    // Map Reminders
                                    if (calendarEvent.ReminderMinutesBeforeStart.HasValue)
                                    {
                                        // The minute count becomes ReminderDelta as it stands, so
                                        // 15 gives a reminder 15 minutes before the start. Without
                                        // a value, ReminderSet keeps its default.
                                        mappedEvent.ReminderSet = true;
                                        mappedEvent.ReminderDelta = calendarEvent.ReminderMinutesBeforeStart.Value;
                                    }

                                    if (calendarEvent.Categories != null)
                                    {
                                        // The category list is assigned as given. A null list
                                        // leaves the item's categories at their default.
                                        mappedEvent.Categories = calendarEvent.Categories;
                                    }

                                    // By this point the folder step has succeeded, because a
                                    // failure there skips the whole calendar. The message class
                                    // marks the item as an appointment before it is added.
                                    if (pstFolderForCalendar != null)
                                    {
                                        mappedEvent.MessageClass = "IPM.Appointment";
                                        pstFolderForCalendar.AddMapiMessageItem(mappedEvent);
                                    }
                                }
                                catch (Exception itemEx)
                                {
                                    // A failing event is logged and skipped, and the loop moves on
                                    // to the next event.
                                    logger?.WriteLog("[Event Item Error]: " + itemEx.Message, 382, "selectiveMailBoxPst");
                                }
                            }
                        }
                        catch (Exception innerEx)
                        {
                            // Errors outside a single event, such as an exception while fetching
                            // events, drop only this calendar; the loop moves on to the next one.
                            logger?.WriteLog("[Calendar Folder Loop Error]: " + innerEx.Message, 388, "selectiveMailBoxPst");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures in folder or PST creation, or in the selection query, end the export
                // for this user.
                logger?.WriteLog("[ProcessDriveItems Fatal Error]: " + ex.Message, 395, "selectiveMailBoxPst");
            }
            finally
            {
                // Writes progress however the method ends, including stop returns from inside the
                // loops.
                fileProgressStatusService.Write(m_fileProgressStatus, true);
            }
        }

        /// <summary>
        /// Exports every calendar in calendars into one new PST, Calendarbackup.pst. The default
        /// calendar, or the first one if none is flagged, names the top appointment folder, and a
        /// flagged default calendar's events go straight into it. Every other calendar becomes a
        /// subfolder named by its DisplayName. Per calendar the steps are: fetch by Id, optional
        /// creation-date filter, progress update, one MAPI appointment per event, then a history
        /// entry.
        /// </summary>
        public async Task ProcessDriveItems(List<CalendarOperations.FolderInfo> calendars, string token, string user, string SaveFolder, LogGenerator logger)
        {
            try
            {
                if (m_stop || CheckUserStopStatus(user, logger)) return;
                Console.WriteLine("In Calender Process mailbox");
                fileProgressStatusService.Write(m_fileProgressStatus, true);


                if (!Directory.Exists(SaveFolder))
                    Directory.CreateDirectory(SaveFolder);

                // The using block closes and disposes the PST on every exit, including stop
                // returns inside the loops.
                using (PersonalStorage _pst = PersonalStorage.Create(Path.Combine(SaveFolder, "Calendarbackup.pst"), FileFormatVersion.Unicode))
                {
                    _pst.Store.ChangeDisplayName("CalendarBackup");

                    var _calendarApi = new CalendarOperations(m_objTokenHandler, logger, m_CExeHandler);

                    // Find default calendar
                    var defaultCalendar = calendars.FirstOrDefault(c => c.isDefaultCalendar);
                    // Without a flagged default, the first calendar names the top folder. Since
                    // that calendar is not flagged, its own events still go to a subfolder of the
                    // same name inside it.
                    if (defaultCalendar == null && calendars.Count > 0) defaultCalendar = calendars[0];

                    // An empty list, or a default calendar with no DisplayName, gives the name
                    // "Calendar". With an empty list the PST ends up holding only that folder.
                    string rootFolderName = defaultCalendar?.DisplayName ?? "Calendar";

                    // Create Root Calendar Folder in PST
                    PST.FolderInfo calendarPstFolder = _pst.RootFolder.GetSubFolder(rootFolderName, true);
                    // If a folder with that name exists but is not for appointments, a sibling
                    // named with "_Items" appended is found or made. A non-appointment "Calendar"
                    // folder, for example, leads to "Calendar_Items".
                    if (calendarPstFolder != null && calendarPstFolder.ContainerClass != "IPF.Appointment")
                    {
                        calendarPstFolder = _pst.RootFolder.GetSubFolder(rootFolderName + "_Items", true);
                        if (calendarPstFolder == null) calendarPstFolder = _pst.RootFolder.AddSubFolder(rootFolderName + "_Items", "IPF.Appointment");
                    }
                    else if (calendarPstFolder == null)
                    {
                        calendarPstFolder = _pst.RootFolder.AddSubFolder(rootFolderName, "IPF.Appointment");
                    }

                    // Loop through calendars
                    foreach (var calendarInfo in calendars)
                    {
                        // A stop between calendars ends the export, and the history entry for this
                        // calendar is not added.
                        if (m_stop || CheckUserStopStatus(user, logger)) return;
                        fileProgressStatusService.Write(m_fileProgressStatus, true);

                        try
                        {
                            // FileId is set first, so the progress file names this calendar even
                            // when it is then skipped.
                            m_fileProgressStatus.FileId = calendarInfo.DisplayName;
                            fileProgressStatusService.Write(m_fileProgressStatus, false);

                            // Calendars without an Id are skipped. This and each later continue
                            // also skip the history entry at the end of the loop body.
                            if (string.IsNullOrEmpty(calendarInfo.Id)) continue;

                            // Create or Get Subfolder for this calendar
                            PST.FolderInfo pstFolderForCalendar = null;
                            try
                            {
                                // The default calendar's events go straight into the top folder,
                                // so no subfolder of its own name is created for it.
                                if (calendarInfo.isDefaultCalendar)
                                {
                                    pstFolderForCalendar = calendarPstFolder;
                                }
                                else
                                {
                                    // Check if subfolder exists
                                    foreach (var subFolder in calendarPstFolder.GetSubFolders())
                                    {
                                        // Names are compared ignoring case, so calendars that
                                        // differ only in letter case share one subfolder.
                                        if (subFolder.DisplayName.Equals(calendarInfo.DisplayName, StringComparison.OrdinalIgnoreCase))
                                        {
                                            pstFolderForCalendar = subFolder;
                                            break;
                                        }
                                    }
                                    if (pstFolderForCalendar == null)
                                        pstFolderForCalendar = calendarPstFolder.AddSubFolder(calendarInfo.DisplayName, "IPF.Appointment");
                                }
                            }
                            catch (Exception ex)
                            {
                                // If the subfolder cannot be found or made, the calendar is
                                // skipped with no history entry.
                                logger?.WriteLog("[Folder SubFolder Error]: " + ex.Message, 487, "ProcessDriveItems");
                                continue;
                            }

                            // Get Events by CalendarId
                            if (m_stop || CheckUserStopStatus(user, logger)) return;
                            // Here events are fetched by the calendar's Id, which the listing
                            // provides directly.
                            var items = _calendarApi.GetEventsByCalendarId(user, calendarInfo.Id);
                            // A null or empty result skips the calendar before any progress count
                            // is set.
                            if (items == null || items.Count == 0)
                                continue;

                            // Date Filter
                            if (!string.IsNullOrEmpty(startdate) && !string.IsNullOrEmpty(enddate))
                            {
                                try
                                {
                                    string startStr = startdate.Trim();
                                    string endStr = enddate.Trim();
                                    // Same inclusive window as in selectiveMailBoxPst. The end day
                                    // counts up to its last tick, and a parse failure is logged
                                    // with the events left unfiltered.
                                    DateTime startdatea = DateTime.ParseExact(startStr, "dd-MM-yyyy", CultureInfo.InvariantCulture);
                                    DateTime endbefore = DateTime.ParseExact(endStr, "dd-MM-yyyy", CultureInfo.InvariantCulture);
                                    endbefore = endbefore.AddDays(1);
                                    DateTime enddatea = endbefore.AddTicks(-1);
                                  


                                    items = items.Where(x => x.CreatedDateTime >= startdatea && x.CreatedDateTime <= enddatea).ToList();

                                   
                                }
                                catch (Exception ex)
                                {
                                    logger?.WriteLog("[Date Filter Exception]: " + ex.Message, 513, "ProcessDriveItems");
                                }
                            }

                            // An empty result after filtering skips the calendar, and no history
                            // entry is made for it.
                            if (items == null || items.Count == 0)
                                continue;

                            // Progress tracking
                            int uploadedCount = 0;
                            // Unlike selectiveMailBoxPst, history is not added here; it is added
                            // after this calendar's events are written.
                            m_fileProgressStatus.UploadedBytes = uploadedCount.ToString();
                            m_fileProgressStatus.FileSize = items.Count.ToString();
                            fileProgressStatusService.Write(m_fileProgressStatus, false);

                            // A stop between events returns at once. Written events stay, and this
                            // calendar gets no history entry.
                            foreach (var calendarEvent in items)
                            {
                                if (m_stop || CheckUserStopStatus(user, logger))
                                    return;

                                try
                                {
                                    uploadedCount += 1;
                                    // Same demo cap: the 100th event breaks the loop, so at most
                                    // 99 are written and UploadedBytes stays "99".
                                    if (m_demo && uploadedCount > 99)
                                    {
                                        fileProgressStatusService.Write(m_fileProgressStatus, false);
                                        break;
                                    }
                                    m_fileProgressStatus.UploadedBytes = uploadedCount.ToString();
                                    fileProgressStatusService.Write(m_fileProgressStatus, false);

                                    string subject = calendarEvent.Subject ?? "No Subject";
                                    string location = calendarEvent.Location?.DisplayName ?? "";
                                    string body = calendarEvent.Body?.Content ?? calendarEvent.BodyPreview ?? "";

                                    // Temporal Parsing
                                    DateTime startTime = DateTime.Now;
                                    DateTime endTime = DateTime.Now.AddHours(1);

                                    if (calendarEvent.Start != null && !string.IsNullOrEmpty(calendarEvent.Start.DateTime))
                                    {
                                        // If TryParse fails, startTime keeps the local-now
                                        // fallback, so the event is stored starting at export
                                        // time.
                                        if (DateTime.TryParse(calendarEvent.Start.DateTime, out DateTime dtv))
                                        {
                                            startTime = dtv;
                                            startTime = DateTime.SpecifyKind(startTime, DateTimeKind.Unspecified);
                                        }
                                    }

                                    if (calendarEvent.End != null && !string.IsNullOrEmpty(calendarEvent.End.DateTime))
                                    {
                                        if (DateTime.TryParse(calendarEvent.End.DateTime, out DateTime dte))
                                        {
                                            endTime = dte;
                                            endTime = DateTime.SpecifyKind(endTime, DateTimeKind.Unspecified);
                                        }
                                    }

                                    MapiCalendar mappedEvent = new MapiCalendar(location, subject, "", startTime, endTime);

                                    // A content type whose text is "html" in any letter case gives
                                    // an HTML body; anything else, or no Body, gives plain text.
                                    if (calendarEvent.Body != null && calendarEvent.Body.ContentType.ToString().Equals("html", StringComparison.OrdinalIgnoreCase))
                                        mappedEvent.SetBodyContent(body, BodyContentType.Html);
                                    else
                                        mappedEvent.SetBodyContent(body, BodyContentType.PlainText);

                                    // Map Recurrence
                                    if (calendarEvent.Recurrence != null && calendarEvent.Recurrence.Pattern != null)
                                    {
                                        try
                                        {
                                            var pattern = calendarEvent.Recurrence.Pattern;

                                            var range = calendarEvent.Recurrence.Range;

                                            var recurrenceInfo = new MapiCalendarEventRecurrence();
                                            MapiCalendarRecurrencePattern rPattern = null;

                                            // Recurrence mapping follows the same rules as
                                            // selectiveMailBoxPst: substring type matching, an
                                            // interval of zero or less taken as 1, and yearly
                                            // written as monthly with Period multiplied by 12.
                                            string type = pattern.Type?.ToLower() ?? "";
                                            uint interval = (uint)(pattern.Interval > 0 ? pattern.Interval : 1);

                                            if (type.Contains("daily"))
                                            {
                                                rPattern = new MapiCalendarDailyRecurrencePattern { Period = interval };
                                            }
                                            else if (type.Contains("weekly"))
                                            {
                                                rPattern = new MapiCalendarWeeklyRecurrencePattern { Period = interval };
                                            }
                                            else if (type.Contains("monthly"))
                                            {
                                                rPattern = new MapiCalendarMonthlyRecurrencePattern { Period = interval };
                                            }
                                            else if (type.Contains("yearly"))
                                            {
                                                rPattern = new MapiCalendarMonthlyRecurrencePattern { Period = interval * 12 };
                                            }

                                            if (rPattern != null)
                                            {

                                                // The series starts at the parsed start time, or at
                                                // the export-time fallback if Start did not parse.
                                                rPattern.StartDate = startTime;

                                                if (range != null)
                                                {
                                                    // A range with 5 occurrences and an end date gives
                                                    // EndAfterNOccurrences with 5. A noEnd range that
                                                    // carries an end date gives NeverEnd, and a range
                                                    // with neither a count nor an end date also gives
                                                    // NeverEnd.
                                                    if (range.NumberOfOccurrences.HasValue && range.NumberOfOccurrences > 0)
                                                    {
                                                        rPattern.OccurrenceCount = (uint)(range.NumberOfOccurrences.Value);
                                                        rPattern.EndType = MapiCalendarRecurrenceEndType.EndAfterNOccurrences;
                                                    }
                                                    else if (!string.IsNullOrEmpty(range.EndDate) && range.Type?.ToLower() != "noend")
                                                    {
                                                        if (DateTime.TryParse(range.EndDate, out DateTime dtEnd))
                                                        {
                                                            rPattern.EndDate = DateTime.SpecifyKind(dtEnd, DateTimeKind.Unspecified);
                                                            rPattern.EndType = MapiCalendarRecurrenceEndType.EndAfterDate;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        rPattern.EndType = MapiCalendarRecurrenceEndType.NeverEnd;
                                                    }
                                                }

                                                recurrenceInfo.RecurrencePattern = rPattern;
                                                mappedEvent.Recurrence = recurrenceInfo;
                                            }
                                        }
                                        catch (Exception rex)
                                        {
                                            // A recurrence failure is logged, and the event is
                                            // still saved without recurrence.
                                            logger?.WriteLog($"Recurrence Mapping Exception for {calendarEvent.Subject}: {rex.Message}", 646, "ProcessDriveItems");
                                        }
                                    }

                                    // Map Sensitivity
                                    string sensitivity = calendarEvent.Sensitivity?.ToLower() ?? "normal";
                                    // Null, "normal" and any unrecognised value give None; the
                                    // comparison ignores case.
                                    switch (sensitivity)
                                    {
                                        case "private": mappedEvent.Sensitivity = MapiSensitivity.Private; break;
                                        case "personal": mappedEvent.Sensitivity = MapiSensitivity.Personal; break;
                                        case "confidential": mappedEvent.Sensitivity = MapiSensitivity.Confidential; break;
                                        default: mappedEvent.Sensitivity = MapiSensitivity.None; break;
                                    }

                                    // Map Reminders
                                    if (calendarEvent.ReminderMinutesBeforeStart.HasValue)
                                    {
                                        mappedEvent.ReminderSet = true;
                                        mappedEvent.ReminderDelta = calendarEvent.ReminderMinutesBeforeStart.Value;
                                    }

                                    if (calendarEvent.Categories != null)
                                    {
                                        mappedEvent.Categories = calendarEvent.Categories;
                                    }

                                    // The folder is set by this point, because a folder failure
                                    // skips the calendar. The item is marked as an appointment and
                                    // added.
                                    if (pstFolderForCalendar != null)
                                    {
                                        mappedEvent.MessageClass = "IPM.Appointment";
                                        pstFolderForCalendar.AddMapiMessageItem(mappedEvent);
                                    }
                                }
                                catch (Exception itemEx)
                                {
                                    // A failing event is logged and skipped, but it has already
                                    // counted toward UploadedBytes.
                                    logger?.WriteLog("[Event Item Error]: " + itemEx.Message, 676, "ProcessDriveItems");
                                }
                            }
                        }
                        catch (Exception innerEx)
                        {
                            // A calendar-level error is logged, and control falls through to the
                            // history entry below.
                            logger?.WriteLog("[Calendar Folder Loop Error]: " + innerEx.Message, 682, "ProcessDriveItems");
                        }
                        // History receives the shared status once for each calendar that reaches
                        // this point: after its events, after a demo break, or after a caught
                        // calendar error. The continue and return paths above skip it.
                        m_HistorySave.Add(m_fileProgressStatus);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures in PST or top-folder creation, or a null calendar list, end the export
                // for this user.
                logger?.WriteLog("[ProcessDriveItems Fatal Error]: " + ex.Message, 691, "ProcessDriveItems");
            }
            finally
            {
                // Writes progress however the method ends.
                fileProgressStatusService.Write(m_fileProgressStatus, true);
            }
        }

        /// <summary>
        /// Reports whether the export must stop. A Paused or Stopped job status sets the latch,
        /// marks the user's Calendar mapping as stopped and writes "User Stopped" into the progress
        /// status. Once m_stop is true, later calls return true without reading the status again.
        /// </summary>
        private bool CheckUserStopStatus(string user, LogGenerator logger)
        {
            if (m_stop) return true;
            try
            {
                // The handler exists only after SaveMessage has run. Without it, no job status is
                // read and the result rests on m_stop.
                if (m_objExecutionHandler != null)
                {
                    var status = m_objExecutionHandler.GetCurrentJobStatus();
                    // Paused is handled the same as Stopped. Both set the latch, so a paused job
                    // cannot go on within this object.
                    if (status == StatusEnum.Paused || status == StatusEnum.Stopped)
                    {
                        m_stop = true;
                        logger?.WriteLog("Backup stopped by user for: " + user, 711, "CheckUserStopStatus");
                        // The mapping update and progress write happen only on the call that first
                        // sees the stop; later calls return at the latch check above.
                        objMappingService.UpdateStatus(m_jobid, user, TypeEnum.Calendar, StatusEnum.Stopped, "stopped by user");
                        m_fileProgressStatus.Status = "User Stopped";
                        fileProgressStatusService.Write(m_fileProgressStatus, false);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.WriteLog("[Stop Check Error]: " + ex.Message, 722, "CheckUserStopStatus");
            }
            return m_stop;
        }
    }
}
