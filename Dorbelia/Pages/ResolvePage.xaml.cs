/*
 * Modal page that collects service details and spare parts for a complaint and submits them to
 * resolve it. The page is its own BindingContext. Each text property's setter updates that field's
 * character counter and re-checks whether Submit can be enabled. Submitting first validates the
 * trimmed lengths, then calls WorkFlowAPI.ResolveComplaint behind a progress dialog and shows a
 * toast with the result. The page closes only when the call succeeds. Tapping the header also
 * closes it.
 */
using System;
using Dorbelia.Api;
using Dorbelia.Model;
using Dorbelia.Res;
using Dorbelia.Translations;
using Dorbelia.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ResolvePage : ContentPage
    {
        private Complaint complaint;
        /// <summary>
        /// The limit applies to each field separately. The counters show the raw length, but submit
        /// checks the trimmed length, so 256 characters ending in a space shows red yet still
        /// passes.
        /// </summary>
        private const int MAX_CHAR_LEGNTH = 255;
        public Func<bool> CanResolveComplaint;
        private string _spareParts;
        private string _serviceDetails;

        public ResolvePage(Complaint complaint)
        {
            InitializeComponent();

            if (UIUtils.IsTablet)
            {
                ContentView.WidthRequest = Dimen.TabletContentWidth;
                ContentView.HorizontalOptions = LayoutOptions.Center;
                ContentView.VerticalOptions = LayoutOptions.Center;
                ContentView.HeightRequest = 450;
            }

            // With the page as BindingContext, its SpareParts and ServiceDetails properties act as
            // binding sources for the view.
            this.BindingContext = this;
            this.complaint = complaint;

            TitleLabel.Text = AppStrings.Title_Resolve;

            var gesture = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(
                () =>
                {
                    Navigation.PopModalAsync();
                })
            };
            HeaderLayout.GestureRecognizers.Add(gesture);
        }

        public string SpareParts
        {
            get => _spareParts; 
            set
            {
                _spareParts = value;
                // On null the counter keeps its previous text and colour, but enableSubmitButton
                // still runs and disables Submit.
                if (value != null)
                {
                    SparePartsActualCount.Text = value.Length.ToString() + "/" + MAX_CHAR_LEGNTH.ToString();
                    SparePartsActualCount.TextColor = GetFontColor(value.Length);
                }
                enableSubmitButton();
            }
        }

        /// <summary>
        /// A null length compares false and gives white. For example, 256 gives red and 255 gives
        /// white.
        /// </summary>
        private Color GetFontColor(int? CharLength)
        {
            if (CharLength > MAX_CHAR_LEGNTH)
            {
                return Color.Red;
            }
            else
            {
                return Color.White;
            }
        }

        public string ServiceDetails
        {
            get => _serviceDetails;
            set
            {
                _serviceDetails = value;
                if (value != null)
                {
                    ServiceRenderActualCount.Text = value.Length.ToString() + "/" + MAX_CHAR_LEGNTH.ToString();
                    ServiceRenderActualCount.TextColor = GetFontColor(value.Length);
                }
                enableSubmitButton();
            }
        }

        private void enableSubmitButton()
        {
            // Text that is only whitespace counts as empty, so Submit stays disabled until both
            // fields hold real text.
            bool enable = (this.SpareParts != null && this.SpareParts.Trim().Length > 0 && this.ServiceDetails != null && this.ServiceDetails.Trim().Length > 0);
            SubmitButton.IsEnabled = enable;
        }

        /// <summary>
        /// The Trim calls below rely on Submit being enabled only when both fields are non-null.
        /// Service details are checked first, so only one toast appears even when both fields are
        /// too long.
        /// </summary>
        async void SubmitResolvedDetails(object sender, EventArgs e)
        {
            if (!IsValidServiceDetails())
            {
                UIUtils.ShortToast(AppStrings.AlertServiceDetailsLengthExceeded);
                return;
            }

            if (!IsValidSpareParts())
            {
                UIUtils.ShortToast(AppStrings.AlertSpareDetailsLengthExceeded);
                return;
            }

            var dialog = UIUtils.ShowProgressDialog(AppStrings.UpdateChanges);
            var response = await WorkFlowAPI.ResolveComplaint(complaint, ServiceDetails.Trim(), SpareParts.Trim());
            string message = response.IsSuccess ? AppStrings.Resolved_Success : AppStrings.Failed;
            dialog.Dispose();
            UIUtils.ShortToast(message);

            // On failure the page stays open with the entered text, so the user can retry.
            if (response.IsSuccess)
                await Navigation.PopModalAsync();
        }

        bool IsValidServiceDetails()
        {
            return ServiceDetails.Trim().Length <= MAX_CHAR_LEGNTH;
        }

        bool IsValidSpareParts()
        {
            return SpareParts.Trim().Length <= MAX_CHAR_LEGNTH;
        }
    }
}
