/*
 * Code-behind for the backup options wizard step; it only loads the XAML layout and adds no logic
 * of its own.
 */
using Solrevo.Office365Backup.License;
using Solrevo.Office365Backup.ViewModels;
using System.ComponentModel;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using static Solrevo.Office365Backup.License.LicenseCheck;

namespace Solrevo.Office365Backup.Views
{
    public partial class BackupOptionsStepView : System.Windows.Controls.UserControl
    {
        public BackupOptionsStepView()
        {
            InitializeComponent();

        }

        
    }
}
