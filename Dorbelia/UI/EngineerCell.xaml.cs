/*
 * A list cell for a service engineer: tapping the call button dials the shown mobile number via a
 * tel: URI, and the deactivate handler passes the bound engineer's Id to a callback given by the
 * cell's creator.
 */
using System;
using Dorbelia.Translations;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EngineerCell : ViewCell
    {
        System.Action<string> deactivateCellButtonClicked;
        public EngineerCell(Action<String> deactivateCellButtonClicked)
        {
            InitializeComponent();
            this.deactivateCellButtonClicked = deactivateCellButtonClicked;
            CallButton.GestureRecognizers.Add(new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(() =>
                {
                    Device.OpenUri(new Uri("tel:" + mobileNo.Text));
                })
            });
        }

        public void OnTapOnDeactivate(object sender, EventArgs e)
        {
            // The BindingContext must be a ServiceEngineer, or the cast yields null and reading Id
            // throws.
            string id = (this.BindingContext as DorbeLia.Api.ServiceEngineer).Id;
            this.deactivateCellButtonClicked(id);
        }
    }
}
