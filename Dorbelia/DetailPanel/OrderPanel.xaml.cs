/*
 * Fills a Xamarin.Forms view with a complaint's OC number and comments; when the comments are
 * blank, the third grid row collapses instead of showing an empty label.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Dorbelia.Model;

namespace Dorbelia.DetailPanel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OrderPanel : ContentView
    {
        public OrderPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The complaint must not be null, since its fields are read without a check.
        /// </summary>
        public void SetComplaint(Complaint complaint)
        {
            OCNumberLabel.Text = complaint.OCNumber;

            if (string.IsNullOrWhiteSpace(complaint.OCComments))
            {
                // Setting the height to zero hides the comment row.
                OrderGrid.RowDefinitions[2].Height = 0;
            }
            else
            {
                OCCommentLabel.Text = complaint.OCComments;
            }
        }
    }
}
