/*
 * Panel that shows the newest purchase request of one complaint: its status, spare parts details
 * and cost. The caller must set Complaint before awaiting LoadPurchaseRequestStatus, because the
 * load reads Complaint.Id. The load picks the quote with the latest Created value from all quotes
 * of that complaint.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dorbelia.Model;
using Xamarin.Forms;

namespace Dorbelia.DetailPanel
{
    public partial class ConfirmationStatusPanel : ContentView
    {
        public ConfirmationStatusPanel()
        {
            InitializeComponent();
        }

        public Complaint Complaint { get; set; }

        /// <summary>
        /// Shows the newest purchase request of the complaint; the panel hides when there is none.
        /// </summary>
        public async Task LoadPurchaseRequestStatus()
        {
            LoadingIndicator.IsVisible = true;
            var response = await QuoteAPI.GetAllQuotes(Complaint.Id.ToString());
            // A failed response, or Data that isn't a List<PurchaseDetails>, leaves latest null,
            // exactly like an empty list, so the panel hides.
            var latest = response.IsSuccess
                ? (response.Data as List<PurchaseDetails>)?.OrderByDescending(p => p.Created).FirstOrDefault()
                : null;
            IsVisible = latest != null;
            if (latest != null)
            {
                StatusLabel.Text = QuoteStatus.GetDisplayName(latest.PurchaseApprovalStatus);
                DetailsLabel.Text = latest.SparesDetails;
                // The cost is stored as text. Example: "1500" parses and shows as ₹1500.00, while
                // text that float.TryParse rejects is shown unchanged.
                AmountLabel.Text = float.TryParse(latest.SparesCost, out var amount)
                    ? string.Format("₹{0:0.00}", amount)
                    : latest.SparesCost;
            }
            LoadingIndicator.IsVisible = false;
        }
    }
}
