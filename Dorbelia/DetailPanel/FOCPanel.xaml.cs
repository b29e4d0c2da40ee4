/*
 * Shows a complaint's active FOC and opens a modal approval page for it. Refresh loads the FOC by
 * Complaint.Id and fills the labels, so Complaint must be set first; the accept and reject
 * handlers pass the complaint and the last loaded FOC to the same page with a true or false flag.
 */
using System;
using System.Threading.Tasks;
using Dorbelia.Api;
using Dorbelia.Model;
using Dorbelia.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.DetailPanel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FOCPanel
    {
        /// <summary>
        /// Set only by a successful Refresh; a failed one leaves the earlier value in place.
        /// </summary>
        FOC FOC;
        public Complaint Complaint { get; set; }

        public FOCPanel()
        {
            InitializeComponent();
        }


        public async Task Refresh()
        {
            ContentLayout.IsVisible = false;
            ProgressBar.IsVisible = true;
                          
            var response = await FOCApi.GetActiveFOC(Complaint.Id);

            if (response.IsSuccess)
            {
                IsVisible = true;
                FOC = response.Data as FOC;
                ReasonLabel.Text = FOC.FOCReason;
                DescriptionLabel.Text = FOC.FOCDescription;
            }
            else
            {
                // On failure the whole panel is hidden, not just its content layout.
                IsVisible = false;
            }

            ProgressBar.IsVisible = false;
            ContentLayout.IsVisible = true;
        }


        async void OnClickAccept(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new FOCApprovalPage(Complaint, FOC, true));
        }


        async void OnClickReject(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new FOCApprovalPage(Complaint, FOC, false));
        }
    }
}
