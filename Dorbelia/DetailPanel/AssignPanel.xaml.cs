/*
 * Shows who a complaint is assigned to. Setting Complaint shows a loading text, then checks
 * whether the session user is the assignee. When person data arrives, OnPeopleLoaded shows either
 * "me" or the person's name with a short role.
 */
using Xamarin.Forms;

using Dorbelia.Translations;
using Dorbelia.Utils.Extensions;
using System;
using Dorbelia.Session;
using Dorbelia.Model;

namespace Dorbelia.DetailPanel
{
    public partial class AssignPanel : ContentView
    {
        private Complaint _complaint;


        public Complaint Complaint
        {
            get => _complaint; set
            {
                _complaint = value;
                // The loading text stays until OnPeopleLoaded runs, unless the check below finds
                // the current user.
                AssignedToLabel.Text = AppStrings.Loading;
                VerifyAssignedToMe();
            }
        }

        public AssignPanel()
        {
            InitializeComponent();

        }

        private bool VerifyAssignedToMe()
        {
            User u = SessionManager.CurrentUser;

            // For distributors, the user ID is matched against DistributorIDId, not AssignedToId.
            if ("Distributor".Equals(Complaint.AssignedToRole) && u.ID.Equals(Complaint.DistributorIDId))
            {
                AssignedToLabel.Text = AppStrings.Me;
                return true;
            }

            // A null ISSE counts as false, and SEID must be non-null before it is compared.
            if ((u.ISSE ?? false) && "Service Engineer".Equals(Complaint.AssignedToRole) && (u.SEID != null && u.SEID.Equals(Complaint.AssignedToId)))
            {
                AssignedToLabel.Text = AppStrings.Me;
                return true;
            }

            return false;
        }

        internal void OnPeopleLoaded(object sender, ViewModel.Person p)
        {
            if (VerifyAssignedToMe())
            {
                AssignedToLabel.Text = AppStrings.Me;
                return;
            }
            // Reached only when neither rule matches the current user.
            AssignedToLabel.Text = p.Name + " (" + p.Role.ToShortRole() + ")";
        }
    }
}
