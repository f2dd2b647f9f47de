using System.Windows.Controls;

namespace Solrevo.Office365Backup.Views
{
    /// <summary>
    /// Reports and logs page (ReportsLogsViewModel). Only loads the XAML.
    /// </summary>
    public partial class ReportsLogsView : UserControl
    {
        public ReportsLogsView()
        {
            InitializeComponent();
        }
    }
}
