/*
 * Shows a status change's remarks on a timeline card. Setting the binding context hides the
 * comment label when there are no remarks. Otherwise the remarks are shown to non-customers, and
 * to customers only for request-type updates, with a fixed prefix for tele-closure entries.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Dorbelia.Model;
using Dorbelia.Translations;
using Dorbelia.Api;

namespace Dorbelia.DetailPanel
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TimelineCard : ContentView
	{
        public TimelineCard(StatusChange entry)
        {
            InitializeComponent();
            // Assigning BindingContext runs OnBindingContextChanged, which fills the label.
            BindingContext = entry;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            bool isCustomer = UserRoles.MyRole() == "Customer";

            var status = BindingContext as StatusChange;
            if (status == null)
                return;

            if (string.IsNullOrEmpty(status.UpdatedRemarks))
            {
                CommentLabel.IsVisible = false;
                return;
            }

            // The text before the first 'ᴥ' names the action. A null StatusAction gives null,
            // which matches neither check below.
            var actionSubject = status.StatusAction?.Split(new char[] { 'ᴥ' })[0];

            // For customers and other actions, the label's visibility and text are left unchanged.
            if (!isCustomer || actionSubject == "UpdatedRequestType")
            {
                CommentLabel.IsVisible = true;

                //Add static prefix for Tele Closure
                string teleClosure = "";

                if (actionSubject == "TeleClosure")
                {
                    teleClosure = AppStrings.TeleClosure;
                }
                CommentLabel.Text = teleClosure + status.UpdatedRemarks;
            }
        }
    }
}
