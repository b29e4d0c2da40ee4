/*
 * Holds one spare-part record; members marked JsonIgnore are left out of JSON and keep local
 * selection and order state. Only IsSelected raises PropertyChanged, so bindings to other members
 * don't refresh.
 */
using Newtonsoft.Json;
using SharePointREST;
using SharePointREST.List;
using System.ComponentModel;

namespace Dorbelia.Api
{
    [SPMeta("Spares")]
    public class SpareItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        void NotifyPropertyChanged(string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public int? Id { get; set; }

        public string Title { get; set; }
        public string SpareCode { get; set; }
        public string SpareDescription { get; set; }

        public int Quantitiy { get; set; }

        public float? Price { get; set; }

        [JsonIgnore]
        public int SerialNumber { get; set; }

        [JsonIgnore]
        public float SubTotal
        {
            // A null Price counts as zero. For example, Price 2.5 and RequiredQuantitiy 3 give
            // 7.5.
            get => Price.GetValueOrDefault() * RequiredQuantitiy;
        }

        [JsonIgnore]
        bool _IsSelected;
        [JsonIgnore]
        public bool IsSelected
        {
            get => _IsSelected;
            set
            {
                _IsSelected = value;
                NotifyPropertyChanged(nameof(IsSelected));
            }
        }

        [JsonIgnore]
        public int RequiredQuantitiy { get; set; } = 1;
    }
}
