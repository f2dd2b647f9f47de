using System;
using System.Windows;

namespace Solrevo.Office365Backup.Views
{
    /// <summary>
    /// Shows the help page (document.html beside the program).
    /// </summary>
    public partial class GuidHelper : Window
    {
        public GuidHelper(string htmlFilePath)
        {
            InitializeComponent();
            Browser.Navigate(new Uri(htmlFilePath));
        }
    }
}
