/*
 * Loads the active quote for a complaint into the panel and lets the user accept, reject or
 * postpone it. The caller sets Complaint and awaits InitializeQuotePanel, which stores the quote
 * in PurchaseDetails and fills the labels. Choosing accept or reject in the picker runs
 * UpdateStatus, which reports through OnQuoteStatusChange whether both server updates succeeded.
 */
using System;
using System.Threading.Tasks;
using Dorbelia.Api;
using Dorbelia.Model;
using Xamarin.Forms;

namespace Dorbelia.DetailPanel
{
    public partial class QuotePanel : ContentView
    {
        /// <summary>
        /// Stays null until a load returns a PurchaseDetails, and UpdateStatus sends whatever it
        /// holds at that moment.
        /// </summary>
        private PurchaseDetails PurchaseDetails = null;
        public QuotePanel()
        {
            InitializeComponent();           
            // The selection handler compares the chosen text against these same strings, so it
            // does not depend on the order of the items.
            this.quotePicker.Items.Add(Translations.AppStrings.QuoteAccept);
            this.quotePicker.Items.Add(Translations.AppStrings.QuoteReject);
            this.quotePicker.Items.Add(Translations.AppStrings.QuoteLater);
        }

        public Complaint Complaint { get; set; }
        public Action<Boolean> OnQuoteStatusChange { get; set; }

        public async Task InitializeQuotePanel()
        {
            LoadingIndicator.IsVisible = true;
            // Complaint must be set before this call, or reading its Id throws.
            var response = await QuoteAPI.GetActiveQuote(Complaint.Id.ToString());
            if (response.IsSuccess)
            {
                this.PurchaseDetails = response.Data as PurchaseDetails;
                if (this.PurchaseDetails != null)
                {
                    // SparesCost arrives as text, and float.Parse throws if it is not numeric;
                    // "1234.5" is shown as ₹1234.50.
                    var amount = float.Parse(this.PurchaseDetails.SparesCost);
                    this.AmountLabel.Text = string.Format("₹{0:0.00}", amount);
                    this.QuoteInfoLabel.Text = this.PurchaseDetails.SparesDetails;
                }
            }
            QuoteContent.WidthRequest = QuoteContent.Width;
            LoadingIndicator.IsVisible = false;
        }


        private async Task UpdateStatus(string status)
        {
            this.LoadingIndicator.IsVisible = true;

            var isUpdated = false;
            // The complaint status is changed only after the purchase detail update succeeds, so
            // isUpdated is true only when both calls succeed.
            var purchaseDetailUpdateResponse = await QuoteAPI.UpdatePurchaseDetailStatus(this.PurchaseDetails, status, Complaint.OldStatus);
            if (purchaseDetailUpdateResponse.IsSuccess)
            {
                var complaintStatusUpdateResponse = await WorkFlowAPI.ChangeComplaintStatus(this.Complaint.Id,
                                                                                            ComplaintStatus.InProgess.Name,
                                                                                            this.Complaint.OldStatus,
                                                                                            false);
                if (complaintStatusUpdateResponse.IsSuccess)
                {
                    isUpdated = true;
                }
            }

            this.LoadingIndicator.IsVisible = false;
            if(OnQuoteStatusChange != null)
            {
                OnQuoteStatusChange(isUpdated);
            }
        }

        private async void quotePicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.quotePicker.Unfocus();
            var selection = this.quotePicker.SelectedItem;
            // SelectedItem is null when nothing is chosen, so there is nothing to act on.
            if (selection == null) return;

            if (selection.ToString().Equals(Translations.AppStrings.QuoteAccept))
            {
                await this.UpdateStatus(QuoteStatus.ApprovedStatus.Name);
            }
            else if (selection.ToString().Equals(Translations.AppStrings.QuoteReject))
            {
                await this.UpdateStatus(QuoteStatus.RejectedStatus.Name);
            }
            else if (selection.ToString().Equals(Translations.AppStrings.QuoteLater))
            {
                // Choosing "later" sends no update; it only hides the panel.
                this.IsVisible = false;
            }

        }
    }
}
