/*
 * Builds a single Task Scheduler trigger from a ScheduleData for the caller to attach to a task
 * definition. The schedule type selects a daily, weekly, monthly or one-time trigger, all starting
 * at the schedule's start time, and an expiry time, when present, becomes the trigger's end
 * boundary.
 */
using System;
using Microsoft.Win32.TaskScheduler;
using Solrevo.Office365Backup.ViewModels;

public class SchedulerService
{
    public Trigger CreateTrigger(ScheduleData schedule)
    {
        DateTime start = schedule.StartDateTime; // e.g., 2026-03-28 10:00

        Trigger trigger;

        switch (schedule.ScheduleType)
        {
            case ScheduleType.Daily:
                trigger = new DailyTrigger((short)1)
                {
                    StartBoundary = start,
                    DaysInterval = (short)schedule.DaysInterval
                };
                break;

            // WeeklyInterval is narrowed to short with no range check.
            case ScheduleType.Weekly:
                var weeklyTrigger = new WeeklyTrigger(DaysOfTheWeek.Sunday, 1)
                {
                    StartBoundary = start,
                    WeeksInterval = (short)schedule.WeeklyInterval
                };

                // Apply selected days (Mon, Wed, Fri)
                DaysOfTheWeek daysMask = 0;
                foreach (var day in schedule.SelectedWeekDays)
                {
                    // Each selected day is converted through its name, so its ToString text must
                    // exactly match a DaysOfTheWeek member name such as "Monday", or Enum.Parse
                    // throws.
                    daysMask |= (DaysOfTheWeek)Enum.Parse(typeof(DaysOfTheWeek), day.ToString());
                }

                // With no days selected the mask stays 0, and Monday is used instead.
                weeklyTrigger.DaysOfWeek = daysMask == 0 ? DaysOfTheWeek.Monday : daysMask;
                trigger = weeklyTrigger;
                break;

            case ScheduleType.Monthly:
                // Only the single MonthlyDay is used, and it applies in every month.
                trigger = new MonthlyTrigger(1, MonthsOfTheYear.AllMonths)
                {
                    
                    StartBoundary = start,
                    DaysOfMonth = new int[] { schedule.MonthlyDay }
                };
                break;

            // Any unlisted ScheduleType gives a one-shot trigger at the start time.
            default:
                trigger = new TimeTrigger
                {
                    StartBoundary = start
                };
                break;
        }

        // Expiry (if user wants end date)
        if (schedule.ExpireDateTime != null)
        {
            // With no expiry the trigger has no end boundary and keeps repeating.
            trigger.EndBoundary = schedule.ExpireDateTime.Value;
            trigger.Enabled = true;
        }

        return trigger;
    }
}
