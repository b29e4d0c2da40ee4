/*
 * Shows a modal page where the user approves or rejects an FOC attached to a complaint and must
 * enter a description. The constructor sets the initial decision, and the response picker can
 * change it afterwards. The Description setter turns the submit button on or off. Submitting calls
 * either ApproveFOC or RejectFOC. On success it broadcasts "FOCStatusChanged" with the decision
 * and closes the page; on failure the page stays open.
 */
using System;
using System.Linq;
using Dorbelia.Api;
using Dorbelia.Model;
using Dorbelia.Translations;
using Dorbelia.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FOCApprovalPage : ContentPage
    {
        Complaint Complaint;
        FOC FOC;
        bool Accepted;

        string _description;

        public string Description
        {
            set
            {
                _description = value;
                EnableSubmitButton();
            }
            get
            {
                return _description;
            }
        }

        void EnableSubmitButton()
        {
            // Null or whitespace-only text disables the button: null?.Trim().Length gives a null
            // int?, and null > 0 is false.
            SubmitButton.IsEnabled = Description?.Trim().Length > 0;
        }

        public FOCApprovalPage(Complaint complaint, FOC foc, bool accept)
        {
            InitializeComponent();

            // Bindings on the page resolve against this page's own properties, such as
            // Description.
            BindingContext = this;

            if (UIUtils.IsTablet)
            {
                RootLayout.WidthRequest = 400;
                RootLayout.HeightRequest = 500;
                RootLayout.HorizontalOptions = LayoutOptions.Center;
                RootLayout.VerticalOptions = LayoutOptions.Center;
            }

            Complaint = complaint;
            FOC = foc;
            Accepted = accept;

            ResolutionLabel.Text = (accept ? AppStrings.Resolution_accept : AppStrings.Resolution_reject);
            // Index 0 means accept and 1 means reject; the picker handler maps the index back the
            // same way.
            ResponsePicker.SelectedIndex = accept ? 0 : 1;
        }

        async void OnClickClose(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        void CommentPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A SelectedIndex of -1 (no selection) leaves Accepted unchanged.
            if (ResponsePicker.SelectedIndex >= 0 && ResponsePicker.SelectedIndex < ResponsePicker.Items.Count())
            {
                Accepted = ResponsePicker.SelectedIndex == 0;
            }
        }

        async void OnSubmitClicked(object sender, EventArgs e)
        {
            var dialog = UIUtils.ShowProgressDialog(AppStrings.UpdateChanges);

            WebResponse response = null;

            if(Accepted)
            {
                response = await FOCApi.ApproveFOC(FOC, Complaint, Description);
            }
            else
            {
                response = await FOCApi.RejectFOC(FOC, Complaint, Description);
            }          

            dialog.Dispose();

            if (response.IsSuccess)
            {
                UIUtils.ShortToast(AppStrings.UpdateSuccess);

                // Sends the decision actually submitted, which can differ from the constructor's
                // accept flag if the picker changed it.
                MessagingCenter.Send<FOCApprovalPage, bool>(this, "FOCStatusChanged", Accepted);

                await Navigation.PopModalAsync();
            }
            else
            {
                UIUtils.ShortToast(AppStrings.Failed);
            }
        }
    }
}
