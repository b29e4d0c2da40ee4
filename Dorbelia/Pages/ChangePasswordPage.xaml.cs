/*
 * Lets the user change their password through three entries bound to properties on this page. Each
 * setter stores the text, hides that field's error label, marks its EntryStatus as typed and
 * recomputes whether Submit is enabled. The EntryStatus validators, created in InitListeners, run
 * when a field loses focus and show inline errors. New-password validation also rechecks the
 * repeat field. Submit sends the old and new passwords through ProfileAPI, then either goes back,
 * flags the old password, or shows a failure toast.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;
using Dorbelia.Api;
using Dorbelia.Utils;
using Dorbelia.Res;
using Dorbelia.Translations;

namespace Dorbelia.Pages
{
    [XamlCompilation (XamlCompilationOptions.Compile)]
    public partial class ChangePasswordPage : ContentPage
    {
		string PasswordLengthError = string.Format (AppStrings.Password_Length_Error, 6);

		/// <summary>
		/// Each status holds one field's Validation delegate; all three stay null until
		/// InitListeners runs.
		/// </summary>
		EntryStatus PasswordStatus;
		EntryStatus Password2Status;
		EntryStatus OldPasswordStatus;

        string _password = string.Empty;
        string _retypePassword = string.Empty;
        string _oldPassword = string.Empty;

        public ChangePasswordPage()
		{
			InitializeComponent();

			if (UIUtils.IsTablet) {
				RootLayout.WidthRequest = Dimen.TabletContentWidth;
				RootLayout.HorizontalOptions = LayoutOptions.Center;
				RootLayout.VerticalOptions = LayoutOptions.Center;
			}

            // Pressing Completed moves focus in form order: old password, new password, repeat,
            // then the Submit button.
            OldPasswordEntry.Completed += delegate{
                PasswordEntry.Focus();
            };
            PasswordEntry.Completed += delegate{
                Password2Entry.Focus();
            };
            Password2Entry.Completed += delegate{
                SubmitButton.Focus();
            };
            // BindingContext is set before InitListeners, so a setter that fires here still finds
            // null statuses; this is why the setters use ?.
            BindingContext = this;

			InitListeners ();
		}

		/// <summary>
		/// Second new password
		/// </summary>
		/// <value>The password2.</value>
		public string Password2 {
			get { return _retypePassword; }
			set {
				_retypePassword = value;
				Password2Ticker.IsVisible = false;
				Password2Status?.MarkTyped ();
				enableSubmitButton ();
			}
		}

		/// <summary>
		/// First new password
		/// </summary>
		/// <value>The password.</value>
		public string Password {
			get { return _password; }
			set { 
				_password = value;

				PasswordTicker.IsVisible = false;
				PasswordStatus?.MarkTyped ();
				enableSubmitButton ();
			}
		}

		/// <summary>
		/// Old Password
		/// </summary>
		/// <value>The old password.</value>
		public string OldPassword {
			get { return _oldPassword; }
			set { 	
				_oldPassword = value;

				OldPasswordTicker.IsVisible = false;
				OldPasswordStatus?.MarkTyped ();
				enableSubmitButton ();

				// The new password must differ from the old one, so changing the old one rechecks
				// it. This only happens once the new field has text, so an untouched field shows
				// no error.
				if (Password?.Length > 0) {
					PasswordStatus?.CheckAndInvoke ();
				}
			}
		}

        void InitListeners()
        {
			PasswordStatus = new EntryStatus {
				Validation = () => {
					// if shorter than 6 characters or is the same as old password, display error
					PasswordTicker.IsVisible = Password.Length < Constants.PASSWORD_MIN || Password.Equals(OldPassword);
					if (PasswordTicker.IsVisible) {
						PasswordTicker.Text = Password.Length < Constants.PASSWORD_MIN ? PasswordLengthError : AppStrings.Password_same_error;
					}
					// Changing the first password can make the repeat mismatch, so its check
					// cascades into the repeat check.
					Password2Status.CheckAndInvoke();
				}
			};

			Password2Status = new EntryStatus {
				Validation = () => {
					// if password are mismatch, display error
					Password2Ticker.IsVisible = (Password2.Length < Constants.PASSWORD_MIN || !Password.Equals(Password2));
					if (Password2Ticker.IsVisible)
						Password2Ticker.Text = Password2.Length < Constants.PASSWORD_MIN ? PasswordLengthError : AppStrings.Repeat_Password_Error;
				}
			};

			OldPasswordStatus = new EntryStatus {
				Validation = () => {
					// if shorter than 6 characters, display error
					OldPasswordTicker.IsVisible = OldPassword.Length < Constants.PASSWORD_MIN;
					// The text is set every time but only shows when the label is visible.
					OldPasswordTicker.Text = PasswordLengthError;
				}
			};

			// Validation runs through MarkFocusChange when the user leaves a field, not on every
			// keystroke.
			PasswordEntry.Unfocused += (s, o) => { PasswordStatus?.MarkFocusChange (); };
			Password2Entry.Unfocused += (s, o) => { Password2Status?.MarkFocusChange (); };
			OldPasswordEntry.Unfocused += (s, o) => { OldPasswordStatus?.MarkFocusChange (); };
		}

        void enableSubmitButton()
        {
            // All three fields must reach the minimum length, the new password must differ from
            // the old, and the repeat must match. For example, new "secret12" equal to old
            // "secret12" disables Submit, while a different new password repeated exactly enables
            // it.
            SubmitButton.IsEnabled = OldPassword?.Length >= Constants.PASSWORD_MIN && Password?.Length >= Constants.PASSWORD_MIN 
			                         && !Password.Equals( OldPassword ) && Password2?.Length >= Constants.PASSWORD_MIN && Password2.Equals( Password );
        }

        async void SubmitButton_Clicked(object sender, EventArgs e)
        {
            IProgressDialog dialog = UIUtils.ShowProgressDialog(AppStrings.UpdateChanges);

            // Hides any old-password mismatch left from an earlier attempt before the new request.
            OldPasswordTicker.IsVisible = false;
            WebResponse result = await ProfileAPI.ChangePassword(OldPassword, Password);

            // The dialog closes before branching, so no outcome leaves it on screen.
            dialog.Dispose();

            if (result.IsSuccess)
            {
                UIUtils.ShortToast(AppStrings.Password_change_success);
                await Navigation.PopAsync();
            }
            else if (!result.IsVerified)
            {
                // A failed check of the old password is shown inline under that field instead of
                // as a toast.
                OldPasswordTicker.IsVisible = true;
                OldPasswordTicker.Text = AppStrings.Password_mismatch;
            }
            else
            {
                UIUtils.ShortToast(AppStrings.Password_change_failed);
            }
        }
    }
}
