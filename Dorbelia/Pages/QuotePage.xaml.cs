/*
 * Collects spare-parts details, a price and a billing reference for a complaint, then submits them
 * as a quote. Each bound property setter re-checks whether the send button should be enabled. The
 * price must parse as a positive amount in the current culture. Sending first posts the purchase
 * details and then updates the spare request workflow status. The page is left only when both
 * calls succeed.
 */
using Acr.UserDialogs;
using Dorbelia.Api;
using Dorbelia.Model;
using Dorbelia.Res;
using Dorbelia.Translations;
using Dorbelia.Utils;
using SharePointREST.Store.Lists;
using System;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class QuotePage : ContentPage
    {
        private Complaint complaint;
        private string _quoteDetails;
        private string _quotePrice;
        private string _quoteRefNo;
        /// <summary>
        /// Stays false until the price entry first loses focus, so the price warning is not shown
        /// while the price is first being typed.
        /// </summary>
        private bool CheckPrice;

        public QuotePage(Complaint complaint)
        {
            // The page is its own binding context, so XAML bindings target the three quote
            // properties below.
            BindingContext = this;
            InitializeComponent();
            if (UIUtils.IsTablet)
            {
                ContentView.WidthRequest = Dimen.TabletContentWidth;
                ContentView.HorizontalOptions = LayoutOptions.Center;
            }
            this.complaint = complaint;

            // Pressing return moves focus from details to price, then to the reference number,
            // then to the send button.
            QuoteDetailsEntry.Completed += (s, e) =>
            {
                QuotePriceEntry.Focus();
            };
            QuotePriceEntry.Completed += (s, e) =>
            {
                QuoteRefNoEntry.Focus();
            };
            QuoteRefNoEntry.Completed += (sender, e) =>
            {
                SendBtn.Focus();
            };
            QuotePriceEntry.Unfocused += (s, e) =>
            {
                CheckPrice = true;
                PriceTicker.IsVisible = !IsValidAmount();
            };
        }

        #region Data Fields

        public string QuoteDetails
        {
            get { return _quoteDetails; }
            set
            {
                _quoteDetails = value;
                EnableRequestQuote();
            }
        }

        public string QuotePrice
        {
            get { return _quotePrice; }
            set
            {
                _quotePrice = value;
                // Once checking has started, each edit updates the warning; for example, "0"
                // parses but fails the positive check, so the warning shows.
                if (CheckPrice)
                    PriceTicker.IsVisible = !IsValidAmount();
                EnableRequestQuote();
            }
        }

        public string QuoteRefNo
        {
            get { return _quoteRefNo; }
            set
            {
                _quoteRefNo = value;
                EnableRequestQuote();
            }
        }

        #endregion Data Fields

        #region Event Handlers

        private async void OnClickSend(object sender, EventArgs args)
        {
            // The price is parsed again at send time, so an invalid amount stops the request
            // before any network call.
            if (!float.TryParse(QuotePrice, NumberStyles.Currency, CultureInfo.CurrentCulture, out float price))
            {
                await UIUtils.ShowError(AppStrings.EnterValidAmount);
                return;
            }
            var dialog = UIUtils.ShowProgressDialog(AppStrings.SendQuote);
            var response = await QuoteAPI.AddPurchaseDetails(new PurchaseDetails
            {
                BillingReferenceNumber = QuoteRefNo,
                ComplaintItemIDId = complaint.Id,
                CustomerIdId = complaint.CustomerIdId,
                PurchaseApprovalStatus = QuoteStatus.PendingStatus.Name,
                SparesCost = QuotePrice,
                SparesDetails = QuoteDetails,
            }, complaint.OldStatus);
            bool sendQuoteSuccess = false;
            if (response.IsSuccess)
            {
                // The workflow update runs only after the purchase details were added; a failure
                // in either call shows the same server error.
                var updateResponse = await WorkFlowAPI.UpdateSpareRequestStatus(complaint.Id);
                if (updateResponse.IsSuccess)
                    sendQuoteSuccess = true;
            }

            // The progress dialog is closed before any result message is shown.
            dialog.Dispose();
            if (sendQuoteSuccess)
            {
                await UIUtils.ShowInfo(AppStrings.QuoteSent);
                await Navigation.PopAsync();
            }
            else
                await UIUtils.ShowError(AppStrings.Server_Error);
        }


        #endregion EventHandlers
        #region Private Methods

        private void EnableRequestQuote()
        {
            // A null field gives a null length, and comparing null with 0 is false, so any empty
            // or unset field disables sending.
            SendBtn.IsEnabled = QuoteRefNo?.Length > 0 && (QuotePrice?.Length > 0 && IsValidAmount()) && QuoteDetails?.Length > 0;
        }

        private bool IsValidAmount()
        {
            // The currency style allows the culture's currency symbol and group separators; for
            // example, in en-US "$1,200.50" gives 1200.5.
            return float.TryParse(QuotePrice, NumberStyles.Currency, CultureInfo.CurrentCulture, out float price) && price > 0;
        }

        #endregion Private Methods
    }
}
