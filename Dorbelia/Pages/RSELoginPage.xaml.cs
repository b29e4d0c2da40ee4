/*
 * Signs a user in after checking their email and password as they type. The page binds to itself,
 * so each entry edit runs the Email or Password setter, which flags the field as typed and
 * re-evaluates whether the login button is enabled. Login checks connectivity, then the
 * credentials, then initializes the SharePoint cookie, and finally the account's verification.
 * Only a verified account gets its profile stored and replaces the main page.
 */
using System;
using Acr.UserDialogs;
using Dorbelia.Api;
using Dorbelia.CustomView;
using Dorbelia.Model;
using Dorbelia.Session;
using Dorbelia.Translations;
using Dorbelia.Utils;
using Plugin.Connectivity;
using SharePointREST.Auth;
using SharePointREST.Client;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class RSELoginPage : ContentPage
	{
		string _email;
		string _password;
		EntryStatus EmailStatus, PasswordStatus;
		public RSELoginPage()
		{
			InitializeComponent();

			var bTap = new TapGestureRecognizer
			{
				Command = new Command(() =>
				{
					this.Navigation.PopModalAsync();
				}),
				NumberOfTapsRequired = 1
			};
			BackButton.GestureRecognizers.Add(bTap);

			// Binding to the page itself routes entry text into the Email and Password setters.
			BindingContext = this;
			PasswordTicker.Text = string.Format(AppStrings.Password_Length_Error, 6);

			// Each EntryStatus holds the check that shows or hides its error ticker; the setters
			// and Unfocused handlers report typing and focus loss to it.
			EmailStatus = new EntryStatus{ Validation = () => EmailTicker.IsVisible = !CommonUtils.IsEmailAddress(Email) };
			// When Password is null the lifted comparison is false, so the ticker stays hidden.
			PasswordStatus = new EntryStatus { Validation = () => PasswordTicker.IsVisible = Password?.Length < Constants.PASSWORD_MIN };
			EmailEntry.Unfocused += (o, e) => EmailStatus?.MarkFocusChange();
			PasswordEntry.Unfocused += (o, e) => PasswordStatus?.MarkFocusChange();

			EmailEntry.Completed += (s, e) =>  PasswordEntry.Focus();
			PasswordEntry.Completed += (s, e) =>
			{
				// Return on the password field submits only when EnableLogin has allowed it.
				if (LoginButton.IsEnabled) OnClickLogin(s, e);
			};
		}

		public string Email{
			get {return _email;}
			set {
				_email = value;
				// The null-conditional covers setter calls made before the constructor assigns
				// EmailStatus.
				EmailStatus?.MarkTyped();
				EnableLogin();
			}
		}
		public string Password{
			get { return _password; }
			set {
				_password = value;
				PasswordStatus?.MarkTyped();
				EnableLogin();
			}
		}

		void EnableLogin()
		{
			// A null Password makes the comparison false, keeping the button disabled.
			LoginButton.IsEnabled = CommonUtils.IsEmailAddress(Email) && Password?.Length >= Constants.PASSWORD_MIN;
		}
		async void OnClickLogin(object sender, EventArgs e)
		{
			//check connection
			if (!CrossConnectivity.Current.IsConnected)
			{
				var toastConfig = new ToastConfig(AppStrings.No_Connection);
				toastConfig.Duration = TimeSpan.FromSeconds(3);
				toastConfig.MessageTextColor = System.Drawing.Color.White;
				toastConfig.BackgroundColor = System.Drawing.Color.Black;
				UserDialogs.Instance.Toast(toastConfig);
				return;
			}

			IProgressDialog authLoader = UIUtils.ShowProgressDialog ("Authenticating...");
			bool isAuthenticated = await CookieAuthHelper.Authenticate(Email, Password);
			if (isAuthenticated) {
				// The cookie is initialized only after the credential check succeeds, and before
				// the RSE account lookup.
				await SharePointClient.InitializeCookie (true);
				WebResponse response = await RSEAPI.Authenticate (Email);
				if (response.IsVerified) {
					SessionManager.StoreProfile (response.Data as RSE);
					ProfileAPI.UpdateProfilePlatform ();
					authLoader.Dispose ();
					Application.Current.MainPage = new LandingPage ();
				} else {
					UIUtils.ShortToast ("Your account has not been activated yet");
					authLoader.Dispose ();
				}

			} else {
				// Every path after the loader appears disposes it.
				authLoader.Dispose ();
				UIUtils.ShortToast(AppStrings.RSE_Invalid_Credentials);
			}
		}
	}
}
