/*
 * Code-behind for the create-backup-job view. It copies the password box text into the view
 * model's ClientSecret and opens links in the default browser.
 */
using Solrevo.Office365Backup.License;
using Solrevo.Office365Backup.ViewModels;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using static Solrevo.Office365Backup.License.LicenseCheck;

namespace Solrevo.Office365Backup.Views
{
    public partial class CreateBackupJobView : System.Windows.Controls.UserControl
    {
        public CreateBackupJobView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// PasswordBox.Password cannot be data-bound, so each change is pushed by hand. The dynamic
        /// call is resolved at run time and throws if the DataContext has no settable ClientSecret.
        /// </summary>
        private void PwdBox_PasswordChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.PasswordBox pb && DataContext != null)
            {
                ((dynamic)DataContext).ClientSecret = pb.Password;
            }
        }



        /// <summary>
        /// UseShellExecute lets the system open the web address with the default handler. A failure
        /// is shown to the user instead of propagating.
        /// </summary>
        private void TextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(
                    "https://docs.vendor.example/user-guide/modern-authentication-login-amp-api-permission-set-up-guide")
                { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Opens the hyperlink's absolute address externally, and marking the event handled stops
        /// WPF from navigating itself. An error from Process.Start is not caught here.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
            e.Handled = true;
        }
    }
}
