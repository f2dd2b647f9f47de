using System.Windows.Controls;

namespace Solrevo.Office365Backup.Views
{
    /// <summary>
    /// Microsoft 365 panel of step 2 (Microsoft365DataSelectionStepViewModel). Only loads the XAML.
    /// </summary>
    public partial class Microsoft365DataSelectionStepView : UserControl
    {
        public Microsoft365DataSelectionStepView()
        {
            InitializeComponent();
        }
    }
}
