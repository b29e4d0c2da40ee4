/*
 * Extends the Forms Map with its own CustomPin list, a selected ID and a balloon-click handler
 * field. AddPin records pins in that list, and Refresh raises a property change under the name
 * "Reload".
 */
using System;
using System.Collections.Generic;
using Dorbelia.Model;
using Xamarin.Forms.Maps;

namespace Dorbelia
{
    public class DistributorMap : Map
    {
        public List<CustomPin> XPins = new List<CustomPin>();

        public EventHandler<int> BaloonClickListener;

        public void AddPin(Pin pin,int distributorID, bool? isAvailable)
        {
            // Pins go into XPins, not into the base Map's Pins collection, so adding one here does
            // not place it on the base map's pin list.
            XPins.Add(new CustomPin()
            {
                DistributorID = distributorID,
                Pin = pin,
                IsAvailabe = isAvailable
            });
        }

        public int? SelectedId { get; set; }

        public void Refresh()
        {
            // No property here is named Reload, so this notification only reaches handlers that
            // check for that exact name.
            OnPropertyChanged("Reload");
        }
    }
}
