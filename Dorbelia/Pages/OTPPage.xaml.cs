/*
 * Collects a one-time code and a new password entered twice, and submits them as a password reset.
 * The bound OTP, Password and Password2 setters store the value, hide that field's error ticker,
 * mark the field as typed and recompute whether submit is enabled. The EntryStatus objects built
 * in InitListeners hold the validation that shows the ticker messages, reached through MarkTyped
 * and MarkFocusChange. Submitting calls OTPAPI.ResetPassword, then either leaves the page or
 * reports the failure.
 */
using System;
using Dorbelia.Api;
using Dorbelia.Model;
using Dorbelia.Res;
using Dorbelia.Translations;
using Dorbelia.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class OTPPage : ContentPage
	{

		public OTPPage(Model.OTPRequest request)
		{
			InitializeComponent();
			if (UIUtils.IsTablet)
			{
				ContentView.WidthRequest = Dimen.TabletContentWidth;
				ContentView.HorizontalOptions = LayoutOptions.Center;
			}

			// The setters use ?. on the statuses because those stay null until InitListeners runs
			// as the last step here.
			OTPRequest = request;
            OTPEntry.Completed += (s, o) => PasswordEntry.Focus();
            PasswordEntry.Completed += (s, o) => Password2Entry.Focus();
            Password2Entry.Completed += (s, o) => SubmitButton.Focus();
			BindingContext = this;
			InitListeners();
		}

		public OTPRequest OTPRequest;
        EntryStatus OTPStatus, PasswordStatus, Password2Status;
        string PasswordLengthError = string.Format(AppStrings.Password_Length_Error, 6);
        /// <summary>
        /// _otp starts null, while both passwords start empty, so the password validations can read
        /// Length directly.
        /// </summary>
        string _otp, _password = string.Empty, _retypePassword=string.Empty;
        public string OTP
        {
            get { return _otp; }
            set
            {

                _otp = value;
                OTPStatus?.MarkTyped();
                OTPTicker.IsVisible = false;
                EnableSubmitButton();
            }
        }

        public string Password2
        {
            get { return _retypePassword; }
            set
            {
                _retypePassword = value;
                Password2Ticker.IsVisible = false;
                Password2Status?.MarkTyped();
                EnableSubmitButton();
            }
        }
		public string Password
		{
			get { return _password; }
			set
			{
				_password = value;
				PasswordTicker.IsVisible = false;
				PasswordStatus?.MarkTyped();
                EnableSubmitButton();
			}
		}

		private void InitListeners()
		{

			OTPStatus = new EntryStatus()
			{
				Validation = () =>
				{
					OTPTicker.IsVisible = OTP == null || Constants.OTP_LENGTH != OTP.Length;
					if (OTPTicker.IsVisible)
					{
						OTPTicker.Text = AppStrings.Invalid_OTP;
					}
				}
			};

			PasswordStatus = new EntryStatus()
			{
				Validation = () =>
				{
					PasswordTicker.IsVisible = Password.Length < Constants.PASSWORD_MIN;
					if (PasswordTicker.IsVisible)
					{
						PasswordTicker.Text = PasswordLengthError;
					}
					// Re-checks the confirmation field, so its mismatch message follows edits to
					// the first password.
					Password2Status.CheckAndInvoke();
				}
			};

            Password2Status = new EntryStatus()
			{
				Validation = () =>
				{
					Password2Ticker.IsVisible = Password2.Length < Constants.PASSWORD_MIN || !Password2.Equals(Password);
					if (Password2Ticker.IsVisible)
					{
						// A short confirmation shows the length error ahead of the mismatch error;
						// "abc" against "abcdef" reports length.
						Password2Ticker.Text = Password2.Length < Constants.PASSWORD_MIN ? PasswordLengthError : AppStrings.Repeat_Password_Error;
					}
				}
			};

			OTPEntry.Unfocused += (s, e) => OTPStatus?.MarkFocusChange();
			PasswordEntry.Unfocused += (s, e) => PasswordStatus?.MarkFocusChange();
			Password2Entry.Unfocused += (s, e) => Password2Status?.MarkFocusChange();
		}

        private void EnableSubmitButton()
        {
            // A null field makes its comparison false, which disables the button; for example, an
            // OTP of Constants.OTP_LENGTH characters and "secret12" typed in both password fields
            // enables it, if eight meets PASSWORD_MIN.
            SubmitButton.IsEnabled = OTP?.Length==Constants.OTP_LENGTH && Password?.Length>=Constants.PASSWORD_MIN && Password2?.Length>=Constants.PASSWORD_MIN && Password2.Equals(Password);
        }
		async void SubmitButton_Clicked(object sender, EventArgs e)
		{
			var dialog = UIUtils.ShowProgressDialog(AppStrings.Loading);
			var response = await OTPAPI.ResetPassword(OTP, OTPRequest, Password);
			if (response.IsSuccess)
			{
                LoginAPI.LoginCollection = string.Empty;
				dialog.Dispose();
				UIUtils.ShortToast(AppStrings.password_reset_success);
				await Navigation.PopAsync();
			}
			else
			{
				// NotVerified or Mismatch, and Expired, show a message under the code field; any
				// other failure status only gives a server-error toast.
				if (response.VerificationStatus == VerificationStatus.NotVerified || response.VerificationStatus == VerificationStatus.Mismatch)
				{
					OTPTicker.IsVisible = true;
					OTPTicker.Text = AppStrings.OTP_verfication_fail;
				}
				else if (response.VerificationStatus == VerificationStatus.Expired)
				{
					OTPTicker.IsVisible = true;
					OTPTicker.Text = AppStrings.OTP_expired;
				}
				else
				{
					UIUtils.ShortToast(AppStrings.Server_Error);
				} 

				// The progress dialog is disposed on every failure path, as the success path does
				// before leaving.
				dialog.Dispose();
			}
            
		}
	}
}
