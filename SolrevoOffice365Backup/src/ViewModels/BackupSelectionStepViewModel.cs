/*
 * Offers the backup sources as selectable options and reports the chosen one upward. Selecting a
 * source marks it as the only selected entry, then passes its title to the callback given to the
 * constructor. BackupSourceOption and BackupTypeOption are small option models whose IsSelected
 * raises a change event so the view restyles them.
 */
using Solrevo.Office365Backup.Views;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Solrevo.Office365Backup.ViewModels
{
    public sealed class BackupSelectionStepViewModel : ViewModelBase
    {
        /// <summary>
        /// Supplied by the owner; it receives the chosen Title, e.g. "SharePoint".
        /// </summary>
        private readonly Action<string> selectSource;

        /// <summary>
        /// Microsoft 365 starts selected. That value is set through the option's constructor, so no
        /// change event is raised for it.
        /// </summary>
        public ObservableCollection<BackupSourceOption> Sources { get; } =
            new ObservableCollection<BackupSourceOption>
            {
                new BackupSourceOption(
                    "Microsoft 365",
                    "Back up mailboxes, OneDrive for Business, and Microsoft 365 groups.",
                    "/Images/Microsoft_365_(2022).png",
                    true),

                new BackupSourceOption(
                    "SharePoint",
                    "Back up SharePoint sites, libraries, and their content.",
                    "/Images/Microsoft_Office_SharePoint_ICON 1.png",
                    false)
            };

        public BackupSelectionStepViewModel(Action<string> selectSource)
        {
            this.selectSource = selectSource;

            SelectSourceCommand = new RelayCommand<BackupSourceOption>(SelectSource);
        }

        public ICommand SelectSourceCommand { get; }

        /// <summary>
        /// A null argument is ignored. Otherwise every other source is cleared, and the callback
        /// runs even if the clicked source was already selected.
        /// </summary>
        private void SelectSource(BackupSourceOption source)
        {
            if (source == null)
            {
                return;
            }

            foreach (var option in Sources)
            {
                option.IsSelected = option == source;

               
            }
         

            // The constructor stores the callback as given, so a null callback makes this call
            // throw.
            selectSource(source.Title);
        }



    }

    /// <summary>
    /// The constructor writes the field directly, so the initial selection raises no event. Later
    /// sets raise IsSelected even when the value does not change.
    /// </summary>
    public sealed class BackupSourceOption : ViewModelBase
    {
        private bool isSelected;

        public BackupSourceOption(string title, string description, string icon, bool isSelected)
        {
            Title = title;
            Description = description;
            Icon = icon;
            this.isSelected = isSelected;
        }

        public string Title { get; }
        public string Description { get; }
        public string Icon { get; }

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

    /// <summary>
    /// Same selection behaviour as BackupSourceOption, with an extra Note text.
    /// </summary>
    public sealed class BackupTypeOption : ViewModelBase
    {
        private bool isSelected;

        public BackupTypeOption(string title, string description, string note, string icon, bool isSelected)
        {
            Title = title;

            Description = description;

            Note = note;

            Icon = icon;

            this.isSelected = isSelected;
        }

        public string Title { get; }

        public string Description { get; }

        public string Note { get; }

        public string Icon { get; }

        public bool IsSelected
        {
            get => isSelected;
            set
            {
                isSelected = value;

                OnPropertyChanged(
                    nameof(IsSelected));
            }
        }
    }
}
