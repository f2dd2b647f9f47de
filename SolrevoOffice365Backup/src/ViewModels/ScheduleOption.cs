/*
 * Two option models for the schedule step: ScheduleOption backs the pattern and run-mode groups,
 * and ScheduleDayOption backs the weekday checkboxes. Both set their starting selection silently
 * through the constructor, and both raise IsSelected whenever it is set later. The owning view
 * model keeps single selection, except for weekdays, where any number may be ticked.
 */
using Solrevo.Office365Backup.Views;

namespace Solrevo.Office365Backup.ViewModels
{
    public sealed class ScheduleOption : ViewModelBase
    {
        private bool isSelected;

        public ScheduleOption(string title, bool isSelected)
        {
            Title = title;
            this.isSelected = isSelected;
        }

        public string Title { get; }

        /// <summary>
        /// Raises a change event on every set, even when the value is unchanged.
        /// </summary>
        public bool IsSelected
        {
            get => isSelected;
            set
            {
                isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }

    public sealed class ScheduleDayOption : ViewModelBase
    {
        private bool isSelected;

        public ScheduleDayOption(string title, bool isSelected)
        {
            Title = title;
            this.isSelected = isSelected;
        }

        public string Title { get; }

        /// <summary>
        /// BuildScheduleData collects the entries with this set when the Weekly pattern is chosen.
        /// </summary>
        public bool IsSelected
        {
            get => isSelected;
            set
            {
                isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }
}
