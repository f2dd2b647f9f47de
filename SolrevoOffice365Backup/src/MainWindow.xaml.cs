/*
 * Main application window whose only code-behind logic asks the user to confirm before it closes
 * and cancels the close on No.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Solrevo.Office365Backup
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        { 
            // Exit confirmation 
            MessageBoxResult result = MessageBox.Show("Do you want to close your application?",
                "Solrevo Office 365 Backup",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.No)
            {
                // Cancelling the event keeps the window open; answering Yes leaves Cancel false
                // and the close goes ahead.
                e.Cancel = true;
            }
        }

        
        
    }

  
}
