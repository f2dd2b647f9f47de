using System.Windows.Media;

namespace Solrevo.Office365Backup.ViewModels
{
    /// <summary>
    /// The schedule patterns that SchedulerService turns into a trigger.
    /// </summary>
    public enum ScheduleType { OneTime, Daily, Weekly, Monthly }

    /// <summary>
    /// One row of a selection summary (SharePoint step).
    /// </summary>
    public sealed record SelectionSummaryRow(string Label, string Value, string Icon);

    /// <summary>
    /// One marker of the wizard's step bar.
    /// </summary>
    public sealed class CreateJobStep : ViewModelBase
    {
        private bool isCurrent;
        private bool isCompleted;

        public CreateJobStep(int number, string title, bool isCurrent)
        {
            Number = number;
            Title = title;
            this.isCurrent = isCurrent;
        }

        public int Number { get; }
        public string Title { get; }

        public bool IsCurrent
        {
            get => isCurrent;
            set
            {
                isCurrent = value;
                OnPropertyChanged(nameof(IsCurrent));
            }
        }

        public bool IsCompleted
        {
            get => isCompleted;
            set
            {
                isCompleted = value;
                OnPropertyChanged(nameof(IsCompleted));
            }
        }
    }

    /// <summary>
    /// One saved Microsoft 365 account in the account list of step 1. Tenant holds the account's
    /// domain; the four fields after it are not shown.
    /// </summary>
    public sealed class TenantAccountOption : ViewModelBase
    {
        private bool isSelected;

        public TenantAccountOption(string tenant, string field2, string field3, string field4, string field5, string lastUpdated, bool isSelected)
        {
            Tenant = tenant;
            LastUpdated = lastUpdated;
            this.isSelected = isSelected;
        }

        public string Tenant { get; }
        public string LastUpdated { get; }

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
    /// One output format ("PST", "EML", "MSG", "PDF", "Original Files", "ZIP").
    /// </summary>
    public sealed class OutputFormatOption : ViewModelBase
    {
        private bool isSelected;

        public OutputFormatOption(string title, bool isSelected)
        {
            Title = title;
            this.isSelected = isSelected;
        }

        public string Title { get; }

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
    /// One SharePoint site in the site list of the SharePoint step.
    /// </summary>
    public sealed class SharePointSiteOption : ViewModelBase
    {
        private bool isSelected;
        private bool isActive;
        private bool isVisible = true;

        public SharePointSiteOption(string initials, string name, string id, string siteurl, bool isSelected, string color)
        {
            Initials = initials;
            Name = name;
            Id = id;
            Siteurl = siteurl;
            this.isSelected = isSelected;
            Color = color;
        }

        public string Initials { get; }
        public string Name { get; }
        public string Id { get; }
        public string Siteurl { get; }
        public string Color { get; }

        public bool IsSelected
        {
            get => isSelected;
            set
            {
                isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public bool IsActive
        {
            get => isActive;
            set
            {
                isActive = value;
                OnPropertyChanged(nameof(IsActive));
            }
        }

        public bool IsVisible
        {
            get => isVisible;
            set
            {
                isVisible = value;
                OnPropertyChanged(nameof(IsVisible));
            }
        }
    }

    /// <summary>
    /// A checked drive, folder or file of a SharePoint site.
    /// </summary>
    public class SelectedItemMetadata
    {
        public string SiteId { get; set; }
        public string DriveId { get; set; }
        public string FolderOrFileId { get; set; }
        public string Name { get; set; }
        public bool IsFolder { get; set; }
        public string Path { get; set; }
        public string folderPaths { get; set; }
        public string ParentFolder { get; set; }
    }

    /// <summary>
    /// One figure of the About panel of the reports page.
    /// </summary>
    public sealed class ReportMetric
    {
        public ReportMetric(string title, string value, string detail, string icon, SolidColorBrush accent, SolidColorBrush background)
        {
            Title = title;
            Value = value;
            Detail = detail;
            Icon = icon;
            Accent = accent;
            Background = background;
        }

        public string Title { get; }
        public string Value { get; }
        public string Detail { get; }
        public string Icon { get; }
        public SolidColorBrush Accent { get; }
        public SolidColorBrush Background { get; }
    }
}
