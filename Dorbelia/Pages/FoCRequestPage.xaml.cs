/*
 * A page for building an FOC request against a complaint from a reason picker, a free-text
 * description and a list of spare items. Spares are added through SpareSelectionPage, and the
 * Submit button is enabled only while all three inputs are valid. On submit, the page fetches a
 * draft from FOCMatrix using the reason's type and the spares' total. It then saves the FOC
 * through FOCApi and attaches each spare in turn. The complaint field must be set before the page
 * appears, because both OnAppearing and submit read it.
 */
namespace Dorbelia.Pages
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Dorbelia.Api;
    using Dorbelia.Model;
    using Dorbelia.Session;
    using Dorbelia.Translations;
    using Dorbelia.UI;
    using Dorbelia.Utils;
    using Dorbelia.Utils.Extensions;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FoCRequestPage : ContentPage
    {
        /// <summary>
        /// This limit drives both the counter text and the submit check.
        /// </summary>
        private static readonly int DESCRIPTION_MAX_LENGTH = 2000;
        public Complaint complaint;
        public static int FOC_CREATE_MODE = 0;
        public static int FOC_EDIT_MODE = 1;
        public int mode;
        public ObservableCollection<SpareItem> SpareList;

        public FoCRequestPage()
        {
            this.InitializeComponent();

            // XAML bindings resolve against this page's own properties, such as Description.
            this.BindingContext = this;

            TapGestureRecognizer tap = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1, 
                Command = new Command(() =>  this.Navigation.PushAsync(new SpareSelectionPage(this.OnSpareSelected, this.SpareList)))
            };

            this.AddSpareButton.GestureRecognizers.Add(tap);

            // initialize the FOC type picker
            this.ReasonPicker.ItemsSource = FOCType.ALL.Select(t => t.DisplayName).ToList();
        }

        public string Description
        {
            get => this._description;

            set
            {
                this._description = value;

                // A null value counts as zero, so "abc" shows "3/2000". The counter uses the
                // untrimmed length, while EnableSubmit checks the trimmed one.
                int currentLength = value?.Length ?? 0;
                this.DescriptionLengthIndicator.Text = string.Format("{0}/{1}", currentLength, DESCRIPTION_MAX_LENGTH);
                this.EnableSubmit();
            }
        }

        private string _description;

        public FOC Foc
        {
            get => this._foc;

            set
            {
                this._foc = value;
                // The setter reads the value's members, so it needs a non-null FOC. The picker
                // selection only takes effect when FOCReason equals one of the display names.
                this.CommentEntry.Text = this._foc.FOCDescription;
                this.ReasonPicker.SelectedItem = this._foc.FOCReason;
            }
        }

        private FOC _foc;
        public string Reason { get; set; }

        public ToolbarItem AttachIcon
        {
            get;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            this.Title = this.complaint.ComplaintID;

            // configure spare list view
            this.SpareListView.ItemTemplate = new DataTemplate(() => new SpareEditListItem(this.RemoveSpareItem));

            // A null list stays unbound here, and OnSpareSelected binds the list when it creates
            // it.
            if (this.SpareList != null)
            {
                this.SpareListView.ItemsSource = this.SpareList;
            }
        }

        private void CommentPicker_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // SelectedIndex is -1 when nothing is chosen, which clears Reason and disables submit.
            if (0 <= this.ReasonPicker.SelectedIndex && this.ReasonPicker.SelectedIndex < this.ReasonPicker.Items.Count)
            {
                this.Reason = this.ReasonPicker.Items[this.ReasonPicker.SelectedIndex];
            }
            else
            {
                this.Reason = null;
            }

            this.EnableSubmit();
        }

        private void EnableSubmit()
        {
            // Nullable comparisons with a null Description or SpareList evaluate to false. For
            // example, a description of only spaces trims to length 0, so the button stays
            // disabled.
            this.SubmitButton.IsEnabled = this.Reason != null && this.Description?.Trim().Length > 0 && 
                                          this.Description?.Trim().Length <= DESCRIPTION_MAX_LENGTH && this.SpareList?.Count > 0;
        }

        private async void OnSubmitClicked(object sender, System.EventArgs e)
        {
            var dialog = UIUtils.ShowProgressDialog(AppStrings.Loading);

            // get user current role and current user
            User user = SessionManager.CurrentUser;
            string role = UserRoles.MyRole();
            // The sum of the spare subtotals becomes the draft Amount that FOCMatrix uses.
            float spareTotal = this.SpareList.Sum(s => s.SubTotal);

            // now create the FOC
            FOCDraft draft = null;
            try
            {
                draft = await FOCMatrix.FetchFOCUsers(new FOCDraft
                {
                    FocType = FOCType.SelectFOCType(this.Reason),
                    Amount = spareTotal
                });
            }
            catch (System.Exception ex)
            {
                // The progress dialog is disposed on every exit path before any message is shown.
                dialog.Dispose();
                await UIUtils.ShowError(ex.Message);
                return;
            }

            FOC FocItem = draft.PrepareFOC();
            FocItem.FOCDescription = this.Description.Trim();
            FocItem.FOCReason = this.Reason;
            FocItem.FOCRequestedByUser = role;
            // int.Parse throws if the user ID is not numeric.
            FocItem.FOCRequestedById = int.Parse(user.ID);
            FocItem.ComplaintItemIDId = this.complaint.Id;
            FocItem.FOCApprovalStatus = FOCStatus.PENDING.SharePointName();

            // A warranty reason routes the request to the engineer approver, and every other
            // reason routes it to L1Approver.
            FocItem.CurrentApprover = this.Reason == FOCType.WARRANTY.DisplayName ? "Dorbelia Engineer" : "L1Approver";

            // start the request
            var webResponse = await FOCApi.RequestFoc(FocItem, this.complaint);
            if (webResponse.IsSuccess)
            {
                FOC SavedFoc = webResponse.Data as FOC;

                // now attach
                foreach (var spare in this.SpareList)
                {
                    var spareResponse = await FOCApi.AddSpareToFOC(spare, SavedFoc, this.complaint);
                    if (!spareResponse.IsSuccess)
                    {
                        dialog.Dispose();
                        UIUtils.ShortToast(AppStrings.FOC_Failed);
                        return;
                    }
                }

                // Subscribers are notified before the page closes.
                MessagingCenter.Send(this, "FOCRevised");
                dialog.Dispose();

                UIUtils.ShortToast(AppStrings.FOC_success);
                await this.Navigation.PopAsync();
                return;
            }

            dialog.Dispose();
            UIUtils.ShortToast(AppStrings.FOC_Failed);
        }

        private void OnSpareSelected(SpareItem Spare)
        {
            if (this.SpareList == null)
            {
                this.SpareList = new ObservableCollection<SpareItem>();
                this.SpareListView.ItemsSource = this.SpareList;
            }

            this.SpareList.Add(Spare);
            this.EnableSubmit();
        }

        public void SetSpareSelected(ObservableCollection<SpareItem> SpareItems)
        {
            if (this.SpareList == null)
            {
                this.SpareList = new ObservableCollection<SpareItem>();
                this.SpareListView.ItemsSource = this.SpareList;
            }

            // Without the ReferenceEquals check, passing the page's own list would enumerate it
            // while adding to it, and the enumeration would throw.
            if (SpareItems == null || ReferenceEquals(SpareItems, this.SpareList))
            {
                return;
            }

            foreach (var spare in SpareItems)
            {
                this.SpareList.Add(spare);
            }
        }

        private void RemoveSpareItem(SpareItem SpareItem)
        {
            // Removing the last spare disables submit through EnableSubmit.
            this.SpareList.Remove(SpareItem);
            this.EnableSubmit();
        }
    }
}
