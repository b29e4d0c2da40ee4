/*
 * A modal page lets the user choose a comment for a complaint and submit it, either as a forward
 * or as an auto reassignment. The constructor fills the picker with template comments, adds two
 * more for users whose role is not SE, and puts Others last. Picking Others shows a free-text
 * entry seeded with a placeholder, while any other item becomes Comment directly. Setting Comment
 * turns the submit button on or off. Submit shows a progress dialog, calls one of two WorkFlowAPI
 * methods depending on Comment and the auto-reassigned flag, reports the outcome and closes the
 * page on success.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;
using Dorbelia.Api;
using Dorbelia.Model;
using Dorbelia.Translations;
using Dorbelia.Session;
using Dorbelia.Utils;

namespace Dorbelia.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ForwardRequestPage : ContentPage
    {
        /// <summary>
        /// The complaint's ComplaintID titles the page, and its Id and OldStatus go to the forward
        /// call.
        /// </summary>
        Complaint Complaint;
        /// <summary>
        /// Called only after a successful forward when the current user's role is SE.
        /// </summary>
        public Action OnComplaintForwarded;
        bool IsAutoReAssigned;

        public ForwardRequestPage (Complaint complaint, bool isAutoReassigned = false)
		{
			InitializeComponent ();
            Complaint = complaint;
            IsAutoReAssigned = isAutoReassigned;
            // On tablets the root layout shrinks to a centred 400 by 450 box instead of filling
            // the screen.
            if(UIUtils.IsTablet) 
            {
                RootLayout.WidthRequest = 400;
                RootLayout.HeightRequest = 450;
                RootLayout.HorizontalOptions = LayoutOptions.Center;
                RootLayout.VerticalOptions = LayoutOptions.Center;
            }
			TitleLabel.Text = Complaint.ComplaintID;
			// Adding gesture to close the page
			var CloseTap = new TapGestureRecognizer {
				NumberOfTapsRequired = 1,
				Command = new Command(() => 
                {
                    Navigation.PopModalAsync();
                }),
			};
			HeaderLayout.GestureRecognizers.Add(CloseTap);
            BindingContext = this;
            
            // Clears the placeholder on focus so the user does not type after it.
            CommentEntry.Focused += (s, e) => {
                if(CommentEntry.Text == AppStrings.PlaceholderDescription) {
                    CommentEntry.Text = "";
                }
            };
            
            // When Others is selected and the entry is left empty, the placeholder is put back,
            // and the Comment setter treats placeholder text as no comment.
            CommentEntry.Unfocused += (s, e) => {
                if(CommentPicker.SelectedItem.Equals(AppStrings.Others)) {
                   if(CommentEntry.Text?.Length == 0) { CommentEntry.Text = AppStrings.PlaceholderDescription; }
                }
            };


            CommentPicker.Items.Add(AppStrings.CommentTemplate1);
            CommentPicker.Items.Add(AppStrings.CommentTemplate2);
            CommentPicker.Items.Add(AppStrings.CommentTemplate3);
            CommentPicker.Items.Add(AppStrings.CommentTemplate4);

            // Template 6 is the choice that sends submit to auto reassignment, so only non-SE
            // users can reach that path from the picker.
            if(SessionManager.CurrentUser.Role != Role.SE) 
            {
                CommentPicker.Items.Add(AppStrings.CommentTemplate5); 
                CommentPicker.Items.Add(AppStrings.CommentTemplate6);
            }
            // Others must stay the last item, because OnChangeOnPicker identifies it by its
            // position.
            CommentPicker.Items.Add(AppStrings.Others);
        }

        string _comment;
        public string Comment 
        {
            get 
            {
                return _comment;
            }
            set 
            {
                // Null or empty text disables submit, and so does any text that contains the
                // placeholder; any other non-empty text enables it.
                SubmitButton.IsEnabled = value?.Length > 0 && !value.Contains(AppStrings.PlaceholderDescription);
                _comment = value;
            }
        }

        async void OnClickSubmit(object sender, EventArgs e)
        {
            var config = new ProgressDialogConfig 
            {
                Title = AppStrings.Loading,
                IsDeterministic = false,
                MaskType = MaskType.None,
            };

            var dialog = UserDialogs.Instance.Progress(config);
            // For example, template 6 with the flag false goes to AutoReAssignComplaint, and every
            // other combination forwards.
            if(Comment != AppStrings.CommentTemplate6 || IsAutoReAssigned) 
            {   
                // if Comment not auto reassign then go with existing logic, otherwise go for auto reassign.
                var res = await WorkFlowAPI.ForwardComplaint(Complaint.Id, Complaint.OldStatus, Comment, IsAutoReAssigned);
                dialog.Dispose();
                if(res.IsSuccess) {
                    await UIUtils.ShowInfo(AppStrings.AlertRequestForward);
                    await Navigation.PopModalAsync();
                    if(SessionManager.CurrentUser.Role == Role.SE)
                    {
                        OnComplaintForwarded();
                    }
                }
                else 
                {
                    await UIUtils.ShowError(AppStrings.AlertReqestForwardFailed);
                    dialog.Dispose();
                }
            }
            else
            {
                var res = await WorkFlowAPI.AutoReAssignComplaint(Complaint, Comment);

                if(res.IsSuccess) {
                    dialog.Dispose();
                    await UIUtils.ShowInfo(AppStrings.AlertAutoReAssign);
                    await Navigation.PopModalAsync();
                }
                else 
                {
                    await UIUtils.ShowError(AppStrings.AlertAutoReAssignFailed);
                    dialog.Dispose();
                }
            }
        }

        void OnChangeOnPicker(object sender, EventArgs e)
        {
            var picker = sender as Picker;
            var count = picker.Items.Count();
            // The last index means Others: for a non-SE user with 7 items, index 6 plus 1 equals
            // 7.
            if(picker.SelectedIndex+1 == count)
            {
                CommentEntry.IsVisible = true;
                CommentEntry.Text = AppStrings.PlaceholderDescription;
                // Clearing Comment keeps submit disabled until real text is entered.
                Comment = null;
            }
            else 
            {
                CommentEntry.IsVisible = false;
                Comment = picker.Items[picker.SelectedIndex];
            }
        }
    }
}
