/*
 * A customer pump row for a multi-choice list, holding the pump's product and identification
 * details, where a bound view redraws only the selection tick when IsSelected changes.
 */
using System.ComponentModel;

namespace Dorbelia.Pages
{
    /// <summary>
    /// A customer's registered pump as shown in My Pumps; the row's tick follows IsSelected.
    /// </summary>
    public class SelectablePumpItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public int Id { get; set; }
        public int? ProductId { get; set; }
        public string ProductName { get; set; }
        public string ProductCode { get; set; }
        public string ImagePath { get; set; }
        public string IdentificationType { get; set; }
        public string IdentificationNumber { get; set; }
        public string InvoiceNo { get; set; }

        bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Notifies on every set, even when the value is unchanged; the other properties
                // never notify, so changing them after binding does not refresh the row.
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
    }
}
