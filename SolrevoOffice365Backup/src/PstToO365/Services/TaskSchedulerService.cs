/*
 * Registers, starts and removes Windows Task Scheduler tasks that launch a separate migration
 * executable for one job. CreateMigrationTask turns a JobState's schedule into at most one trigger
 * and registers the task under a name derived from the job id. RunMigrationTask and
 * DeleteMigrationTask find the task again by the same name, so callers must pass the id in the
 * same text form that the Guid produces. Each method opens its own TaskService connection and
 * disposes it before returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32.TaskScheduler;
using TaskScheduler = Microsoft.Win32.TaskScheduler.TaskService; // Alias

namespace PstToO365.Services
{
    /// <summary>
    /// Schedule settings for a job; only IsScheduled, Frequency, StartDate, LaunchTime and the
    /// interval and day lists are read when a task is created.
    /// </summary>
    public class JobState
    {
        public bool IsRunning { get; set; }
        public bool IsScheduled { get; set; }
        public string Frequency { get; set; }
        public DateTime? StartDate { get; set; }
        public TimeSpan? LaunchTime { get; set; }
        public int DailyIntervalDays { get; set; } = 1;
        /// <summary>
        /// Day numbers used as bit positions by ConvertToDaysOfWeek, so 0 is the lowest bit.
        /// </summary>
        public List<int> WeeklyDays { get; set; } = new();
        public List<int> MonthlyDays { get; set; } = new();
    }

    public class TaskSchedulerService
    {
        /// <summary>
        /// The task runs the backend with the job id and file path as quoted arguments. If
        /// IsScheduled is false, or StartDate or LaunchTime is missing, no trigger is added and the
        /// task is registered without one.
        /// </summary>
        public void CreateMigrationTask(Guid jobId, string filePath, JobState job)
        {
            // The path is resolved relative to this app's base directory and then normalized, so
            // C:\App\UI\ resolves to C:\App\Backend\O365MigrationEngine.exe.
            string backendExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\Backend\O365MigrationEngine.exe");
            backendExe = Path.GetFullPath(backendExe);

            // The same prefix plus id is rebuilt in RunMigrationTask and DeleteMigrationTask to
            // find this task again.
            string taskName = $"MigrationJob_{jobId}";

            using TaskService ts = new();
            TaskDefinition td = ts.NewTask();

            td.RegistrationInfo.Description = $"Migration Job";
            td.Actions.Add(new ExecAction(backendExe, $"--jobId \"{jobId}\" --file \"{filePath}\""));

            td.Principal.RunLevel = TaskRunLevel.Highest; // run with highest privileges

            // ---- Dynamic Trigger Creation for DateTime and Time ----
            if (job.IsScheduled)
            {
                if (job.StartDate.HasValue)
                {
                    if (job.LaunchTime.HasValue)
                    {
                        // Only the date part of StartDate is kept, so 2026-03-28 15:40 with a time
                        // of 10:00 starts at 2026-03-28 10:00.
                        DateTime startDateTime = job.StartDate.Value.Date + job.LaunchTime.Value;

                        // Frequency is matched as an exact, case-sensitive string, and any other
                        // value, including null, falls to a one-time trigger.
                        switch (job.Frequency)
                        {
                            case "Daily":
                                var dailyTrigger = new DailyTrigger(1)
                                {
                                    StartBoundary = startDateTime,
                                    DaysInterval = (short)job.DailyIntervalDays
                                };
                                td.Triggers.Add(dailyTrigger);
                                break;

                            case "Weekly":
                                var weeklyTrigger = new WeeklyTrigger(DaysOfTheWeek.Sunday, 1)
                                {
                                    StartBoundary = startDateTime,
                                    DaysOfWeek = ConvertToDaysOfWeek(job.WeeklyDays),
                                    WeeksInterval = (short)1
                                };
                                td.Triggers.Add(weeklyTrigger);
                                break;

                            case "Monthly":
                                var monthlyTrigger = new MonthlyTrigger(1)
                                {
                                    StartBoundary = startDateTime,
                                    DaysOfMonth = job.MonthlyDays.ToArray(),
                                    MonthsOfYear = MonthsOfTheYear.AllMonths
                                };
                                td.Triggers.Add(monthlyTrigger);
                                break;

                            default:
                                td.Triggers.Add(new TimeTrigger { StartBoundary = startDateTime });
                                break;
                        }
                    }
                }
            }

            // Register the task
            td.ToString();
            ts.RootFolder.RegisterTaskDefinition(taskName, td);
            ts.ToString();
        }

        /// <summary>
        /// Each day number sets bit 1 &lt;&lt; day, so the list [1, 3] gives 2 | 8 = 10. Duplicates
        /// set the same bit again, and an empty list returns 0.
        /// </summary>
        private DaysOfTheWeek ConvertToDaysOfWeek(IEnumerable<int> days)
        {
            DaysOfTheWeek result = 0;
            foreach (var day in days)
                result |= (DaysOfTheWeek)(short)(1 << day);
            return result;
        }

        /// <summary>
        /// Starts the registered task immediately, whatever its triggers are. An empty id returns
        /// at once, and any failure, including a missing task, is caught and ignored.
        /// </summary>
        public void RunMigrationTask(string jobId)
        {
            try
            {
                if (string.IsNullOrEmpty(jobId)) return;

                string taskName = "MigrationJob_" + jobId;

                using (var ts = new Microsoft.Win32.TaskScheduler.TaskService())
                {
                    var task = ts.GetTask(taskName);

                    if (task == null)
                        throw new Exception($"Task '{taskName}' not found");

                    // The task is searched for again by name in the root folder only, without
                    // recursing into subfolders.
                    ts.FindTask(taskName, false).Run();
                }
            }
            catch { }
        }
        /// <summary>
        /// Stops any running instances of the job's task and then deletes it. A missing task is
        /// skipped, and errors are only written to the console.
        /// </summary>
        public void DeleteMigrationTask(string jobId)
        {
            string taskName = "MigrationJob_" + jobId;

            try
            {
                using var ts = new Microsoft.Win32.TaskScheduler.TaskService();
                var task = ts.GetTask(taskName);

                if (task != null)
                {
                    // Stop if running
                    foreach (var instance in task.GetInstances())
                        instance.Stop();

                    // Delete from Task Scheduler
                    ts.RootFolder.DeleteTask(taskName, false);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[DELETE TASK ERROR] " + ex.Message);
            }
        }
    }

    
}
