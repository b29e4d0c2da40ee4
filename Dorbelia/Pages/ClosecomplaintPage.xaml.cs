/*
 * Lets the user enter closing comments for a complaint and submit it as either a normal close or a
 * tele-closure request, chosen by the constructor flag. The constructor shows the complaint ID and
 * seeds the comment box with placeholder text, which clears on focus and returns if left empty.
 * The Comments setter enables the submit button only for real text. Submitting asks for
 * confirmation, calls the matching API, and marks the complaint closed locally before closing the
 * page on success.
 */
using System;
using Acr.UserDialogs;
using Dorbelia.Api;
using Dorbelia.CustomView;
using Dorbelia.Model;
using Dorbelia.Res;
using Dorbelia.Translations;
using Dorbelia.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ClosecomplaintPage : ContentPage
	{
		private bool isTeleClosureRequest;
		private string _comments;
		public string Comments
		{
			get => _comments;
			set
			{
					// Placeholder text counts as empty; for example, "  " trims to "" and also
					// disables the button.
					if (string.IsNullOrEmpty(value.Trim()) || value.Equals(AppStrings.PlaceholderDescription)) SubmitButton.IsEnabled = false;
					else SubmitButton.IsEnabled = true;
				
				_comments = value;
			}
		}

		public Complaint Complaint;
		public ClosecomplaintPage(Complaint complaint, bool teleClosure = false)
		{
			InitializeComponent();
			Complaint = complaint;
			isTeleClosureRequest = teleClosure;
			if (UIUtils.IsTablet)
			{
				ContentView.WidthRequest = Dimen.TabletContentWidth;
				ContentView.HorizontalOptions = LayoutOptions.Center;
				ContentView.VerticalOptions = LayoutOptions.Center;
				ContentView.HeightRequest = 350;

			}
			TitleLabel.Text = Complaint.ComplaintID;
			CommentEntry.Text = AppStrings.PlaceholderDescription;
			IGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer
			{
				NumberOfTapsRequired = 1,
				Command = new Command(() =>
				{
					Navigation.PopModalAsync();
				})
			};
			HeaderLayout.GestureRecognizers.Add(tapGestureRecognizer);
			BindingContext = this;
			CommentEntry.Focused += (s, e) => {
				// The box is cleared only while it still shows the placeholder, so typed text
				// survives refocusing.
				if (this.CommentEntry.Text == AppStrings.PlaceholderDescription)
				{
					this.CommentEntry.Text = "";
				}
			};
			CommentEntry.Unfocused += (s, e) =>
			{
				if (CommentEntry.IsVisible)
				{
					// If Text is null, ?. yields null, the comparison is false, and Text stays
					// null instead of getting the placeholder.
					if (this.CommentEntry.Text?.Length == 0)
					{
						this.CommentEntry.Text = AppStrings.PlaceholderDescription;
					}
				}
			};
		}

		private async void CloseComplaint(object sender, EventArgs e)
		{
			var confirmConfig = new ConfirmConfig
			{
				Title = AppStrings.AlertReqeustClose,
				Message = AppStrings.Confirmation,
				OkText = AppStrings.OK,
				CancelText = AppStrings.Cancel
			};
			bool isConfirmed = await UserDialogs.Instance.ConfirmAsync(confirmConfig);
			if (!isConfirmed)
				return;
			var dialog = CommonUtils.GetDialog(AppStrings.Loading);
			WebResponse response;
			// Both calls send the same Id, OldStatus and current Comments, differing only in the
			// endpoint.
			if (isTeleClosureRequest)
			{
				response = await WorkFlowAPI.TeleClosureComplaint(Complaint.Id, Complaint.OldStatus, Comments);
			}
			else
			{
				response = await WorkFlowAPI.CloseComplaint(Complaint.Id, Complaint.OldStatus, Comments);
			}
			// The loading dialog is disposed before branching, so it closes on both success and
			// failure.
			dialog.Dispose();
			if (response.IsSuccess)
			{
				// This changes the Complaint object the caller passed in, so the caller sees the
				// Closed status after the page pops.
				Complaint.CurrentStatus = ComplaintStatus.Closed.Name;
				UIUtils.ShortToast(AppStrings.Closed_successfully);
				await Navigation.PopModalAsync();
			}
			else
			{
				await UIUtils.ShowError(AppStrings.Failed_close);
			}
		}
	}
}
