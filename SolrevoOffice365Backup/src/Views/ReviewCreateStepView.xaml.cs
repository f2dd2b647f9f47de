using System.Windows.Controls;

namespace Solrevo.Office365Backup.Views
{
    /// <summary>
    /// Step 5 of the wizard (ReviewCreateStepViewModel). Only loads the XAML.
    /// </summary>
    public partial class ReviewCreateStepView : UserControl
    {
        public ReviewCreateStepView()
        {
            InitializeComponent();
        }
    }
}
