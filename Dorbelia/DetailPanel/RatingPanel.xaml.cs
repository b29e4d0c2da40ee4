/*
 * Shows a complaint's ratings in a read-only panel: the service engineer rating with its comments
 * and, for users whose role isn't Customer, the customer rating with its comments. Assigning
 * Complaint redraws the panel, hiding all of it when nothing applies to the current user.
 */
using Dorbelia.Model;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.DetailPanel
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class RatingPanel : ContentView
	{
		Complaint _complaint;

		public RatingPanel()
		{
			InitializeComponent();
			// Both bars only display values; RefreshLayout sets their ratings from the complaint.
			ServiceQualityBar.RatingStarSize = 13;
			ServiceQualityBar.ReadOnly = true;

            CustomerBehaviorBar.RatingStarSize = 13;
            CustomerBehaviorBar.ReadOnly = true;
        }

        public Complaint Complaint
        {
            get { return _complaint; }
            set { 
                _complaint = value;
                // RefreshLayout reads members of Complaint, so the assigned value must be
                // non-null.
                RefreshLayout();
            }
        }
        
        void RefreshLayout()
        {
            // Hidden when there is no engineer rating and the customer rating is absent or the
            // viewer is a Customer.
            if (Complaint.ServiceEngineerRating == null && (Complaint.CustomerRating == null || Session.SessionManager.CurrentUser.Role == Session.Role.Customer))
            {
                IsVisible = false;
                return;
            }
            else
                IsVisible = true;
            // A rating of zero counts as absent: the panel can stay visible while this section
            // hides.
            if (Complaint.ServiceEngineerRating != null && Complaint.ServiceEngineerRating>0)
            {
                ServiceQualityLayout.IsVisible = true;
                ServiceQualityBar.Rating = (int)Complaint.ServiceEngineerRating;
                ServiceCommentLabel.Text = Complaint.ServiceEngineerRatingComments;
            }
            else
                ServiceQualityLayout.IsVisible = false;
            // Customers never see the customer rating section.
            if(Session.SessionManager.CurrentUser.Role!=Session.Role.Customer)
            {
                if (Complaint.CustomerRating!=null && Complaint.CustomerRating>0)
                {
                    BehaviorLayout.IsVisible = true;
                    CustomerBehaviorBar.Rating = (int)Complaint.CustomerRating;
                    CustomerBehaviorCommentLabel.Text = Complaint.CustomerRatingComments;
                }
                else
                    BehaviorLayout.IsVisible = false;
            }
            else
                BehaviorLayout.IsVisible = false;
        }
    }
}
