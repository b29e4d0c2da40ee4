/*
 * A generic selectable row with a string Id; only IsSelected notifies, so the view's tick follows
 * it while Name, PhoneNumber and Title are read once at binding.
 */
using System.ComponentModel;

namespace Dorbelia.Pages
{
    /// <summary>
    /// Row of a single-choice list; the row's tick follows IsSelected.
    /// </summary>
    public class SeletableListViewItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string Id { get; set; }
        public string Name { get; set; }
        public string PhoneNumber { get; set; }
        public string Title { get; set; }

        bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Notifies on every set, even when the value is unchanged.
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
    }
}
