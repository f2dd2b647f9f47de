/*
 * Code-behind for the backup jobs view; it only loads the XAML-defined layout, so behavior is
 * declared in markup and its bindings.
 */
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Solrevo.Office365Backup.LicenseApi;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using static Solrevo.Office365Backup.License.LicenseCheck;

namespace Solrevo.Office365Backup.Views
{
    /// <summary>
    /// Interaction logic for BackupJobsView.xaml
    /// </summary>
    public partial class BackupJobsView : System.Windows.Controls.UserControl
    {
        public BackupJobsView()
        {
            InitializeComponent();
        }
    }
}
