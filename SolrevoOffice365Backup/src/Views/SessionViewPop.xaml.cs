using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommonAPI;
using LocalOprations;

namespace Solrevo.Office365Backup.Views
{
    /// <summary>
    /// The items of one run of a job: the copy of the user mapping that the backend keeps for the
    /// session, or the job's current mapping when the session has none.
    /// </summary>
    public partial class SessionViewPop : Window
    {
        public SessionViewPop()
        {
            InitializeComponent();
        }

        /// <summary>
        /// An empty userId shows every item of the session; otherwise only that user's items.
        /// </summary>
        public void LoadAllSessionBackups(string jobId, string sessionId, List<Items> userMapping, string userId)
        {
            List<Items> items = new XmlReadItemStatusFromSession(jobId, sessionId).Load().Mappings;
            if (items.Count == 0)
                items = userMapping ?? new List<Items>();
            if (!string.IsNullOrEmpty(userId))
                items = items.Where(x => x.Id == userId).ToList();

            HeaderText.Text = string.IsNullOrEmpty(userId) ? $"Session {sessionId}" : $"Session {sessionId}, user {userId}";
            ItemsGrid.ItemsSource = items;
        }
    }
}
