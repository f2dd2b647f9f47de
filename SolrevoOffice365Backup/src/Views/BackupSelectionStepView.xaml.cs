/*
 * Code-behind for the backup selection step; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Solrevo.Office365Backup.Views
{
    public partial class BackupSelectionStepView : System.Windows.Controls.UserControl
    {
        public BackupSelectionStepView()
        {
            InitializeComponent();

        }

        
    }
}
