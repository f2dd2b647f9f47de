/*
 * Holds a user's name, id and selection flag for binding. Each setter returns early when the value
 * is unchanged, so a change notification is raised only when a value actually changes, which
 * avoids redundant binding updates.
 */
using Solrevo.Office365Backup.Views;

namespace Solrevo.Office365Backup.ViewModels
{
    public class UserModel : ViewModelBase
    {
        private string _userName;
        public string UserName
        {
            get { return _userName; }
            set
            {
                if (_userName == value)
                    return;

                _userName = value;

                OnPropertyChanged(nameof(UserName));
            }
        }

        private string _userId;
        public string UserId
        {
            get { return _userId; }
            set
            {
                if (_userId == value) return;

                _userId = value;

                OnPropertyChanged(nameof(UserId));
            }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value)
                    return;

                _isSelected = value;

                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }
}
