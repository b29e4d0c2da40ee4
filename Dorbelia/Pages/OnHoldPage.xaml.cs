/*
 * Modal page for putting a complaint on hold: the user picks a hold type, types a description when
 * that type needs one, and submits. Picking a type in the picker sets SelectedHoldType and the
 * spare-parts flag, which also shows or hides the description entry and enables or disables the
 * submit button. Typing into Description turns submit back on once real text is present. Submit
 * sends the complaint id, its old status, the built comment and the flag to WorkFlowAPI, then
 * closes the page on success.
 */
using System;
using System.Threading.Tasks;
using Dorbelia.Api;
using Dorbelia.Model;
using Dorbelia.Res;
using Dorbelia.Translations;
using Dorbelia.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static Dorbelia.Utils.UIUtils;

namespace Dorbelia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OnHoldPage : ContentPage
    {
        Complaint Complaint;

        string[] AllHoldTypes;

        bool OnHoldForSpares = false;

        private string _description;

        public string Description
        {
            get => _description;
            set
            {
                // A null value gives false here, because the lifted comparison of null with zero
                // is false; the placeholder text also counts as empty.
                this.SubmitButton.IsEnabled = value?.Length > 0 && !value.Equals(AppStrings.PlaceholderDescription);
                _description = value;
            }
        }

        HoldType _selectedHoldType;
        public HoldType SelectedHoldType
        {
            get => _selectedHoldType;
            set
            {
                CommentEntry.IsVisible = value.NeedDescription;
                // Types that need a description keep submit disabled until the Description setter
                // sees real text.
                SubmitButton.IsEnabled = !value.NeedDescription;
                _selectedHoldType = value;
            }
        }

        public OnHoldPage(Complaint complaint)
        {
            InitializeComponent();
            if (UIUtils.IsTablet)
            {
                ContentView.WidthRequest = Dimen.TabletContentWidth;
                ContentView.HorizontalOptions = LayoutOptions.Center;
                ContentView.VerticalOptions = LayoutOptions.Center;
                ContentView.HeightRequest = 350;
            }

            Complaint = complaint;

            TitleLabel.Text = Complaint.ComplaintID;

            // The placeholder stands in for a hint: the Focused handler clears it and the
            // Unfocused handler puts it back when the visible entry is left empty.
            this.CommentEntry.Text = AppStrings.PlaceholderDescription;

            var closeTap = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(() =>
                {
                    // Tapping the header closes the modal without placing a hold.
                    Navigation.PopModalAsync();
                })
            };

            this.HeaderLayout.GestureRecognizers.Add(closeTap);

            // Bindings on the page resolve against its own properties, such as Description and
            // SelectedHoldType.
            this.BindingContext = this;

            // Picker items are added in array order, so a picker index maps straight back into
            // AllHoldTypes.
            AllHoldTypes = HoldType.GetList();
            foreach (var type in AllHoldTypes)
            {
                CommentPicker.Items.Add(type);
            }

            CommentEntry.Focused += (s, e) =>
            {
                if (this.CommentEntry.Text == AppStrings.PlaceholderDescription)
                   this.CommentEntry.Text = "";
            };

            CommentEntry.Unfocused += (s, e) =>
            {
                if (this.CommentEntry.IsVisible)
                {
                    if (this.CommentEntry.Text?.Length == 0)
                        this.CommentEntry.Text = AppStrings.PlaceholderDescription;
                }
            };
        }

        private async Task HoldComplaint()
        {
            // Returns without calling the API when no hold type has been picked yet.
            if (SelectedHoldType == null)
                return;

            string comment = null;

            //Comment cases
            if (SelectedHoldType.NeedDescription)
                comment = SelectedHoldType.CommentPrefix + Description;
            else
                comment = SelectedHoldType.DisplayName;

            var dialog = ShowProgressDialog(AppStrings.UpdateChanges);
            var response = await WorkFlowAPI.HoldComplaint(Complaint.Id, Complaint.OldStatus, comment, OnHoldForSpares);
            // The progress dialog closes before the result alert appears.
            dialog.Dispose();

            if (response.IsSuccess)
            {
                await UIUtils.ShowInfo(AppStrings.AlertHoldRequestPlaced);
                await Navigation.PopModalAsync();
            }
            else
            {
                await UIUtils.ShowError(AppStrings.AlertHoldRequestFailed);
            }
        }

        private void OnChangeOnPicker(object sender, EventArgs e)
        {
            var picker = sender as Picker;

            // SelectedIndex is -1 when nothing is selected, which would index out of the array.
            if (picker.SelectedIndex != -1)
            {
                //here we choose selection by UI text. so we will never go wrong.
                SelectedHoldType = HoldType.AsHoldType(AllHoldTypes[picker.SelectedIndex]);
                // True only when the chosen type's display name matches HoldArrangingSpareParts;
                // HoldComplaint sends it to the API.
                OnHoldForSpares = SelectedHoldType.DisplayName.Equals(HoldType.HoldArrangingSpareParts.DisplayName);
            }
        }

        private async void OnClickSubmitForOnHold(object sender, EventArgs e)
        {
            var config = new Acr.UserDialogs.ProgressDialogConfig
            {
                Title = AppStrings.Loading,
                IsDeterministic = false,
                MaskType = Acr.UserDialogs.MaskType.None
            };

            await HoldComplaint();
        }
    }
}
