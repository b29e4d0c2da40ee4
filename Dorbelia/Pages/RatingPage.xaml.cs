/*
 * Shows a modal page where the user rates a complaint's handling and adds a comment, then sends
 * both to the server. Stars feed OnChangeRating. For a customer, a low score swaps the free-text
 * editor for a picker of reasons. Picker changes and editor edits flow through the Comments
 * property, which builds the final comment and enables or disables Submit. OnClickSubmit posts the
 * complaint id, rating, Comments, role flag and old status, then shows a role-specific message and
 * closes the page.
 */
using System;
using Xamarin.Forms;
using Dorbelia.CustomView;
using Dorbelia.Res;
using Dorbelia.Config;
using Dorbelia.Session;
using DorbeLia.API;
using Dorbelia.Utils;
using Dorbelia.Api;
using Acr.UserDialogs;
using Dorbelia.Translations;
using Dorbelia.Model;

namespace Dorbelia.Pages
{
    public partial class RatingPage : ContentPage
    {
        /// <summary>
        /// Must match the position of Feedback_other_bad in RatingOptions, as
        /// ProblemNotSolved_Index must match Feedback_not_solved; reordering the array means
        /// updating both.
        /// </summary>
        static int OTHER_INDEX = 6;

        private Complaint complaint;
        /// <summary>
        /// Read once when the page is created, so a role change while the page is open has no
        /// effect here.
        /// </summary>
        private bool IsCustomer = UserRoles.MyRole() == "Customer";

        public string comments;
        public string Comments
        {
            get
            {
                return comments;
                
            }
            set
            {
                // Tests the editor's current text, not the incoming value, so a placeholder still
                // shown in the editor stores an empty comment.
                if (AppStrings.PlaceholderDescription.Equals(RatingCommentEntry.Text))
                {
                    comments = "";
                }
                else if (RatingPicker.IsVisible && RatingPicker.SelectedIndex == OTHER_INDEX)
                {
                    // A chosen reason that needs free text is prefixed to what was typed, e.g.
                    // index 6 with "late" gives Feedback_other_bad + " - late".
                    comments = AppStrings.Feedback_other_bad + " - " + value;
                }
                else if (RatingPicker.IsVisible && RatingPicker.SelectedIndex == ProblemNotSolved_Index)
                {
                    comments = AppStrings.Feedback_not_solved + " - " + value;
                }
                else
                {
                    comments = value;
                }

                // A null value makes the comparison false, so Submit turns off for null, blank or
                // placeholder input.
                SubmitButton.IsEnabled = value?.Trim().Length > 0 && !value.Equals(AppStrings.PlaceholderDescription);
            }
        }

        public int ratingNo;

        public int ProblemNotSolved_Index = 5;
        private string[] RatingOptions = { AppStrings.Feedback_delayed,
        AppStrings.Feedback_bad_attitude,
        AppStrings.Feedback_high_cost,
        AppStrings.Feedback_poor_skills,
        AppStrings.Feedback_poor_analysis,
        AppStrings.Feedback_not_solved,
        AppStrings.Feedback_other_bad};

        public RatingPage(Complaint complaint)
        {           
            this.complaint = complaint;
            InitializeComponent();

            TapGestureRecognizer closeTapGestureRecognizer = new TapGestureRecognizer()
            {
                NumberOfTapsRequired = 1,
                Command = new Command(() => { Navigation.PopModalAsync(); })
            };

            // Binding the page to itself lets the XAML reach Comments and the other public
            // members.
            BindingContext = this;
            this.CustomerRatingbar.OnRatingChange = this.OnChangeRating;
            CloseButton.GestureRecognizers.Add(closeTapGestureRecognizer);
            // The status at opening is kept as the old status so it can be sent with the rating.
            if (complaint.OldStatus == null) {
                complaint.OldStatus = complaint.CurrentStatus;
            }

            if (UIUtils.IsTablet)
            {
                CustomerRatingbar.WidthRequest = Dimen.RatingWidth;
                CustomerRatingbar.HorizontalOptions = LayoutOptions.Center;

                // On tablets the content is kept to a fixed centred 400 by 500 box instead of
                // filling the screen.
                RootLayout.WidthRequest = 400;
                RootLayout.HeightRequest = 500;
                RootLayout.HorizontalOptions = LayoutOptions.Center;
                RootLayout.VerticalOptions = LayoutOptions.Center;
            }
            FillRatingDropdown();
            RatingCommentEntry.Focused += delegate 
            {
                // Clears the placeholder on entry so the user starts typing into an empty editor.
                if (RatingCommentEntry.Text == AppStrings.PlaceholderDescription)
                {
                    RatingCommentEntry.Text = "";
                }
            };
            RatingCommentEntry.Unfocused += delegate {
                // For customers, an empty or whitespace-only editor gets the placeholder back when
                // focus leaves, whichever reason is selected; null text is left as is.
                if (IsCustomer)
                {
                    if ((RatingPicker.SelectedItem == AppStrings.Feedback_not_solved || RatingPicker.SelectedItem == AppStrings.Feedback_other_bad) && RatingCommentEntry.Text?.Trim()?.Length <= 0)
                    {
                        RatingCommentEntry.Text = AppStrings.PlaceholderDescription;

                    }
                    else if ((RatingPicker.SelectedItem != AppStrings.Feedback_not_solved || RatingPicker.SelectedItem != AppStrings.Feedback_other_bad) && RatingCommentEntry.Text?.Trim()?.Length <= 0) {
                        RatingCommentEntry.Text = AppStrings.PlaceholderDescription;
                    }
                }
            };
        }

        async void OnClickSubmit(object sender, EventArgs e)
        {
            ProgressDialogConfig progress = new ProgressDialogConfig()
            {
                Title = AppStrings.Loading,
                IsDeterministic = false,
                MaskType = MaskType.None
            };
            var dialog = UserDialogs.Instance.Progress(progress);

            Session.User user = SessionManager.CurrentUser;

            // This local holds the complaint id, not the star count, and is sent as a string.
            int ratingNo = complaint.Id;


            var response = await ComplaintAPI.UpdateCustomerRating(ratingNo.ToString(), CustomerRatingbar.Rating, Comments, IsCustomer, complaint.OldStatus);

            {
                if (response.IsSuccess)
                {
                    var customerName = "Customer";
                    String content = "";
                    if (IsCustomer)
                    {
                        // Customer messages depend on the stars: 3 gives Tu_4, 4 or 5 give Tu_5,
                        // and any other value gives Tu_3.
                        if (CustomerRatingbar.Rating == 3)
                        {
                            content = AppStrings.Tu_4;
                        }
                        else if ((CustomerRatingbar.Rating == 4) || (CustomerRatingbar.Rating == 5))
                        {
                            content = AppStrings.Tu_5;
                        }
                        else
                        {
                            content = AppStrings.Tu_3;
                        }
                        // Falls back to the literal "Customer" when the complaint has no customer
                        // object.
                        if(complaint.CustomerId != null)
                        {
                            customerName = complaint.CustomerId.DisplayName;
                        }

                        content = string.Format(AppStrings.Dear_x, customerName) + "\n" + content;
                    }
                    else
                    {
                        content = AppStrings.Thankyou_feedback;
                    }
                    await UIUtils.ShowAlert(AppStrings.Info, content, AppStrings.Dismiss);
                    await Navigation.PopModalAsync();
                }
                else
                {
                    UIUtils.ShortToast(AppStrings.Server_Error);
                }
            }
            // The progress dialog is closed after the success alert or the toast has been handled.
            dialog.Dispose();
        }

        public void OnChangeRating(int rating)
        {
            ratingNo = rating;
            RatingDesc.Text = DataMap.GetRatingDescription(rating);

            if (IsCustomer) {
                // At or below the configured threshold a customer must pick a reason, so Submit is
                // enabled at once because the first reason fills the comment.
                if (rating <= DorbeliaConfiguration.LOW_RATING_THRESHOLD)
                {
                    SubmitButton.IsEnabled = true;
                    RatingCommentEntry.IsVisible = false;
                    // Selecting the first reason runs the picker handler only if the index changes,
                    // so the reason is also written into the editor here; that sets Comments through
                    // the binding.
                    RatingPicker.SelectedIndex = 0;
                    RatingCommentEntry.Text = RatingOptions[0];
                    RatingPicker.IsVisible = true;
                }
                else
                {
                    RatingCommentEntry.IsEnabled = true;
                    RatingCommentEntry.IsVisible = true;
                    RatingPicker.IsVisible = false;

                    // Clearing first makes the next assignment a real text change even when the
                    // placeholder was already shown, so the Comments setter runs again and turns
                    // Submit off.
                    if (AppStrings.PlaceholderDescription.Equals(RatingCommentEntry.Text))
                    {
                        RatingCommentEntry.Text = "";
                    }
                    RatingCommentEntry.Text = AppStrings.PlaceholderDescription;
                }
            }
        }

        private void FillRatingDropdown()
        {
            // The customer's editor stays disabled until a reason is picked in
            // RatingPicker_SelectedIndexChanged or a higher rating is chosen.
            if (IsCustomer) {
                RatingCommentEntry.IsEnabled = false;
            }

            for(int i = 0; i < RatingOptions.Length; i++)
            {
                RatingPicker.Items.Add(RatingOptions[i]);
            }

            // Attached after the items are added, so filling the list does not trigger the
            // handler.
            RatingPicker.SelectedIndexChanged += RatingPicker_SelectedIndexChanged;
        }

        private void RatingPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            RatingCommentEntry.IsEnabled = true;
            // Only "not solved" and "other" ask for typed text; they show the editor with the
            // placeholder, and Submit stays off until something is written.
            if (RatingPicker.SelectedIndex == OTHER_INDEX || RatingPicker.SelectedIndex == ProblemNotSolved_Index)
            {
                RatingCommentEntry.Text = AppStrings.PlaceholderDescription;
                RatingCommentEntry.IsVisible = true;
            }
            else
            {
                RatingCommentEntry.IsVisible = false;
                // Any other reason becomes the whole comment text while the editor stays hidden.
                RatingCommentEntry.Text = RatingOptions[RatingPicker.SelectedIndex];
            }
        }
    }
}
