/*
 * A service partner row for a selectable list; only IsSelected raises PropertyChanged, so a bound
 * tick follows it while the other fields show whatever they held when the row was bound.
 */
using System.ComponentModel;

namespace Dorbelia.Pages
{
    /// <summary>
    /// Service partner row of a single-choice list; the row's tick follows IsSelected.
    /// </summary>
    public class SeletableDistributorItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public int Id { get; set; }
        public string Name { get; set; }
        public string PhoneNumber { get; set; }
        public string LocationName { get; set; }
        public bool IsAvailable { get; set; }

        bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Raises the event on every assignment, including one that leaves the value
                // unchanged.
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
    }
}
