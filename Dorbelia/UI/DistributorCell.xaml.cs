/*
 * A list cell that, when its location icon is tapped while bound to a SeletableDistributorItem,
 * broadcasts that item's Id as a LocationIconClicked message.
 */
using System;
using Dorbelia;
using Dorbelia.Pages;
using Xamarin.Forms;

namespace Dorbelia.UI
{
    public partial class DistributorCell : ViewCell
    {

        public DistributorCell()
        {
            InitializeComponent();
        }

        public void OnTapOnLocationIcon(object sender, EventArgs args)
        {
            if (BindingContext != null && BindingContext is SeletableDistributorItem)
            {
                var distributorId = (BindingContext as SeletableDistributorItem).Id;
                // Subscribers receive this only if they subscribe with DistributorCell as sender
                // type and Int32 as argument type.
                MessagingCenter.Send<DistributorCell, Int32>(this, "LocationIconClicked", distributorId);
            }
        }
    }
}
