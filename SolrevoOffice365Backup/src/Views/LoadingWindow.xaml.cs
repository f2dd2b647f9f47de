using System.Windows;

namespace Solrevo.Office365Backup.Views
{
    /// <summary>
    /// Shown while the wizard reads the tenant's sites and users.
    /// </summary>
    public partial class LoadingWindow : Window
    {
        public LoadingWindow()
        {
            InitializeComponent();
        }
    }
}
