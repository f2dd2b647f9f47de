/*
 * Holds one selectable user entry for a picker list: initials, display name, an id, a person flag,
 * and selection and active flags that notify bindings when they change. Setting IsSelected also
 * calls the SelectionChanged callback right away with UserId, the new value and the option itself.
 */
using Solrevo.Office365Backup.Views;

namespace Solrevo.Office365Backup.ViewModels
{
    public sealed class Microsoft365UserOption : ViewModelBase
    {
        bool isActive;
        bool isSelected;
        public Microsoft365UserOption(
            string initials,
            string name,
            bool isSelected,
            bool isPerson)
        {
            Initials = initials;
            Name = name;
            // Assigns the backing field instead of IsSelected, so the initial state raises no
            // notification and does not call SelectionChanged.
            this.isSelected = isSelected;
            IsPerson = isPerson;
        }

        public string Initials { get; set; }
        public string Name { get; set; }
        public string UserId { get; set; }
        public bool IsSelected
        {
            get => isSelected;
            set
            {
                isSelected = value;
                OnPropertyChanged(nameof(IsSelected));

                // Action sofort nach Änderung ausführen
                SelectionChanged?.Invoke(UserId, isSelected, this);
            }
        }

        public bool IsPerson { get; set; }
        public bool IsActive
        {
            get => isActive;
            set
            {
                isActive = value;
                OnPropertyChanged(nameof(IsActive));
            }
        }

        /// <summary>
        /// The owner assigns this public delegate field. Every IsSelected set calls it, even when
        /// the value is unchanged. UserId is null unless it is set after construction.
        /// </summary>
        public Action<string, bool, Microsoft365UserOption> SelectionChanged;
    }
}
