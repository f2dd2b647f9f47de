using System.Windows.Controls;

namespace Solrevo.Office365Backup.Views
{
    /// <summary>
    /// Monitor of one job (MonitotingDetail). Only loads the XAML.
    /// </summary>
    public partial class MonitoringDetailView : UserControl
    {
        public MonitoringDetailView()
        {
            InitializeComponent();
        }
    }
}
