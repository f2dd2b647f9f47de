using System.Windows.Controls;

namespace Solrevo.Office365Backup.Views
{
    /// <summary>
    /// SharePoint panel of step 2 (SharePointDataSelectionStepViewModel). Only loads the XAML.
    /// </summary>
    public partial class SharePointDataSelectionStepView : UserControl
    {
        public SharePointDataSelectionStepView()
        {
            InitializeComponent();
        }
    }
}
