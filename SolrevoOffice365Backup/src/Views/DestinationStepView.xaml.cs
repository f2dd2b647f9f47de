/*
 * Code-behind for the destination step; it only initializes its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using Solrevo.Office365Backup.ViewModels;


namespace Solrevo.Office365Backup.Views
{
    public partial class DestinationStepView : System.Windows.Controls.UserControl
    {
        public DestinationStepView()
        {
            InitializeComponent();
        }
    }
}
