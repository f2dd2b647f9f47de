/*
 * Carries the schedule chosen in BuildScheduleData to SchedulerService.CreateTrigger; fields not
 * used by the chosen ScheduleType keep their defaults.
 */
using System;
using System.Collections.Generic;

namespace Solrevo.Office365Backup.ViewModels
{
    public class ScheduleData
    {
        public DateTime StartDateTime { get; set; }

        public DateTime? ExpireDateTime { get; set; }

        public int DaysInterval { get; set; }

        public int WeeklyInterval { get; set; }

        public int MonthlyDay { get; set; }

        /// <summary>
        /// Starts as an empty list so weekly days can be added without a null check.
        /// </summary>
        public List<DayOfWeek> SelectedWeekDays { get; set; } =
            new List<DayOfWeek>();

        public ScheduleType ScheduleType { get; set; }
    }
}
