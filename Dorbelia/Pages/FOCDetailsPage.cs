/*
 * Shows the latest FOC of a complaint, with its reason, description, status, cost and a list of
 * spares, and lets the user approve or reject it or edit a rejected one. LoadFOCData runs from the
 * constructor and again from OnAppearing whenever reloadFOC is set. The flag is raised by messages
 * from the approval and request pages, so returning from them refreshes the data. Accept and
 * reject both open the same approval page modally, told apart by a boolean.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Dorbelia.Translations;
using SharePointREST.List;
using Dorbelia.Model;
using Dorbelia.Utils;
using Dorbelia.Api;
using Acr.UserDialogs;
using System.Linq;
using System.Collections.Generic;
using static Dorbelia.Utils.UIUtils;
using System.ComponentModel;
using Dorbelia.Pages.Fragment;
using Dorbelia.Utils.Extensions;
using Dorbelia.Config;

namespace Dorbelia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FOCDetailsPage : ContentPage, INotifyPropertyChanged
    {
        FOC Foc;
        Complaint Complaint;
        SpareDetailListView ListView;
        /// <summary>
        /// Priority doubles as a tag, so the edit toolbar item can be found again by this value.
        /// </summary>
        private static readonly int MENU_ITEM_EDIT = 101;
        private bool _canApprove;
        private bool _showDescription;
        public bool CanApprove
        {
            get
            {
                return _canApprove;
            }
            set
            {
                _canApprove = value;
                // The approval controls are shown or hidden along with the flag.
                ApprovalLayout.IsVisible = value;
            }
        }

        public bool ShowDescription
        {
            get
            {
                return _showDescription;
            }
            set
            {
                _showDescription = value;

                // Showing animates from 0 to 1, giving opacity 0 to 1 and rotation 0 to 180
                // degrees; hiding runs the reverse.
                var start = _showDescription ? 0 : 1;
                var end = _showDescription ? 1 : 0;

                var a = new Animation();
                a.Add(0, 1, new Animation(f => CommentLabel.Opacity = f, start, end)); //Fade

                a.Add(0, 1, new Animation(f => ExpandButton.Rotation = f * 180, start, end, Easing.SinInOut)); //Rotation

                // Each frame lasts 16 ms over 200 ms in total; the finished callback then fixes
                // visibility and rotation to their final values.
                a.Commit(CommentLabel, "ShowHide", 16, 200, null, (x, y) =>
                {
                    DescriptionScrollView.IsVisible = _showDescription;
                    CommentLabel.IsVisible = _showDescription;
                    ExpandButton.Rotation = _showDescription ? 180 : 0;
                });

            }
        }

        /// <summary>
        /// Starts true, but the constructor's LoadFOCData clears it synchronously before its first
        /// await, so the first OnAppearing does not load twice.
        /// </summary>
        bool reloadFOC = true;
        public FOCDetailsPage(Complaint Complaint)
        {
            this.InitializeComponent();
            AcceptButton.IsVisible = true;
            RejectButton.IsVisible = true;
            // A resolved complaint can no longer be accepted or rejected.
            if (Api.ComplaintStatus.Resolved.Name.Equals(Complaint.CurrentStatus))
            {
                AcceptButton.IsVisible = false;
                RejectButton.IsVisible = false;
            }

            this.Complaint = Complaint;
            Title = Complaint.ComplaintID;

            ListView = new SpareDetailListView();
            SpareListLayout.Children.Add(ListView);
            LoadFOCData();

            AcceptButton.Clicked += AcceptButton_Clicked;
            RejectButton.Clicked += RejectButton_Clicked;
            ExpandButton.Clicked += ToggleDescription;

            // The handlers only raise the flag; the reload happens in OnAppearing when this page
            // is shown again.
            MessagingCenter.Subscribe<FOCApprovalPage, bool>(this, "FOCStatusChanged", (s, a) =>
            {
                reloadFOC = true;
            });

            MessagingCenter.Subscribe<FoCRequestPage>(this, "FOCRevised", (s) =>
            {
                reloadFOC = true;
            });

        }

        private void ToggleDescription(object sender, EventArgs e)
        {
            ShowDescription = !ShowDescription;

        }

        private async void RejectButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new FOCApprovalPage(this.Complaint, this.Foc, false));
        }

        private async void AcceptButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new FOCApprovalPage(this.Complaint, this.Foc, true));
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();


            if (reloadFOC)
            {
                LoadFOCData();
            }
        }

        private async void LoadFOCData()
        {
            // Cleared first so that an appearance during loading does not start a second load.
            reloadFOC = false;
            if (!AccessControl.CanSeeFOC)
            {
                await UIUtils.ShowError(AppStrings.Error_Access);
                await Navigation.PopAsync();
                return;
            }

            var LoadingDialog = UIUtils.ShowProgressDialog(AppStrings.Loading);

            // A complaint with an ID but no status is refetched; quotes are doubled for the filter
            // string literal, so A'B becomes A''B.
            if (Complaint.CurrentStatus == null && Complaint.ComplaintID != null)
            {
                Complaint = await SharePointBroker.FetchOne<Complaint>($"ComplaintID eq '{Complaint.ComplaintID.Replace("'", "''")}'");
            }

            var response = await FOCApi.GetLastFOC(Complaint.Id);
            this.Foc = response.Data as FOC;
            // The progress dialog is closed before the error is shown, then the page is popped.
            if (Foc == null)
            {
                LoadingDialog.Dispose();
                await UIUtils.ShowError("Failed to Load FOC");
                await Navigation.PopAsync();
                return;
            }

            ReasonLabel.Text = Foc.FOCReason;
            CommentLabel.Text = Foc.FOCDescription;
            FOCStatusLabel.Text = Foc.FOCApprovalStatus;
            // Two decimals with a rupee sign, e.g. 1234.5 gives ₹1234.50; users without cost
            // access see NA.
            CostLabel.Text = Config.AccessControl.CanSeeFOCCost ? $"₹{Foc.FOCCost:0.00}" : "NA";
            CanApprove = FOCMatrix.CanApprove(Foc);

            LoadingDialog.Dispose();
            // The list gets a query scoped to this FOC, and NeedRefresh makes the next load fetch
            // it anew.
            ListView.PreparedQuery = SpareQueries.BatchedSpareQuery(Foc.Id);
            ListView.State = RSEPage.PageState.NeedRefresh;
            await ListView.LoadProductsOnDemand();

            RefreshToolbar();

            // Runs last, so the description expands with its animation once the data is in place.
            ShowDescription = true;
        }

        void RefreshToolbar()
        {
            // Users who can approve FOCs get no edit item, and any edit item already present is
            // left as it is.
            if (Config.AccessControl.CanApproveFOC)
            {
                return;
            }

            // Editing is offered only for rejected FOCs; any other status removes the item.
            if (FOCStatus.REJECTED.EqualsTo(Foc.FOCApprovalStatus))
            {
                AddEditButton();
            }
            else
            {
                var editFocNode = ToolbarItems.FirstOrDefault(t => t.Priority == MENU_ITEM_EDIT);
                if (editFocNode != null) ToolbarItems.Remove(editFocNode);
            }
        }

        void AddEditButton()
        {
            // Repeated reloads would otherwise add duplicate edit items.
            if (ToolbarItems.Any(t => t.Priority == MENU_ITEM_EDIT)) return;

            ToolbarItem editFocItem = new ToolbarItem
            {
                Icon = "ic_edit.png",
                Text = AppStrings.Edit_FOC,
                Priority = MENU_ITEM_EDIT,
                Command = new Command(() =>
                {
                    if (Foc != null && Complaint != null)
                    {
                        var focPage = new FoCRequestPage
                        {
                            complaint = Complaint,
                            SpareList = ListView.GetSpareList(),
                            Foc = Foc,
                            mode = FoCRequestPage.FOC_EDIT_MODE
                        };
                        // The push is not awaited; returning from the request page triggers a
                        // reload via the FOCRevised message.
                        Navigation.PushAsync(focPage);
                    }
                })
            };
            ToolbarItems.Add(editFocItem);
        }
    }
}
