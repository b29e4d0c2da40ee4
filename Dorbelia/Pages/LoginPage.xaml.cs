/*
 * Runs a login screen that takes a country, a mobile number and a password. The constructor wires
 * the focus, completion and tap handlers. The Email and Password properties track whether each
 * field has been both typed into and left, and updateLoginButton keeps the login button and the
 * mobile hint in step with the chosen country. OnClickLogin checks the input again and calls
 * LogIn. LogIn checks connectivity, gets a SharePoint cookie, encrypts the password and calls the
 * login API, and on success it replaces the app's main page.
 */
using System;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.Connectivity;
using SharePointREST.Client;
using Dorbelia.Api;
using Dorbelia.Config;
using Dorbelia.Session;
using Dorbelia.Utils;
using Dorbelia.CustomView;
using Dorbelia.Res;
using Dorbelia.Translations;
using Utils;

namespace Dorbelia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        /// <summary>
        /// Bit flags: 1 is set when the mobile entry loses focus and 2 when a non-empty Email is
        /// set, and only at 3 does CheckUsername let hints show, so a field the user has not
        /// touched is not flagged.
        /// </summary>
        private int mobileAccess = 0;
        /// <summary>
        /// Same two-flag scheme as mobileAccess, read by CheckPassword.
        /// </summary>
        private int passwordAccess = 0;
        private string _email = string.Empty;

        private string _password = string.Empty;

        public LoginPage()
        {
            InitializeComponent();

            // The page is its own binding source, so the entries bound to Email and Password run
            // those setters on each edit.
            BindingContext = this;

            UserNameTicker.Text = string.Format(AppStrings.Mobile_Length_Error, 10);
            PasswordTicker.Text = string.Format(AppStrings.Password_Length_Error, 6);

            // The settings button is hidden in market release builds.
            SettingsButton.IsVisible = !DorbeliaConfiguration.IsMarketRelease;

            CountryUtil.FillPicker(countryPicker);
            // Selecting the first country at start makes updateLoginButton run its checks at once;
            // the -1 case in the focus handler arises only if the selection is cleared.
            countryPicker.SelectedIndex = 0;

            MobileEntry.Focused += delegate (object s, FocusEventArgs e)
            {
            
                if (countryPicker.SelectedIndex == -1)
                {
                    UserNameTicker.IsVisible = true;
                    UserNameTicker.TextColor = XColor.ErrorColor;
                    UserNameTicker.Text = AppStrings.LabelSelectCounty;
                }
            };


            MobileEntry.Unfocused += delegate (object s, FocusEventArgs e)
            {
                // Adds flag 1; together with flag 2 from typing, this turns on the length hint
                // check below.
                mobileAccess |= 1;

                Logger.WriteLine("Username " + mobileAccess);

                if (CheckUsername)
                {
                    // The hint stays visible until the length equals MOBILE_NO_MIN exactly, so a
                    // number that is too long or too short both show it.
                    UserNameTicker.IsVisible = Email == null || Email.Length != Constants.MOBILE_NO_MIN;
                }

                updateLoginButton();

            };

            PasswordEntry.Unfocused += delegate (object s, FocusEventArgs e)
            {
                passwordAccess |= 1;

                Logger.WriteLine("Password " + passwordAccess);

                if (CheckPassword)
                {
                    // Unlike the mobile handler, this one does not call updateLoginButton, because
                    // the Password setter already calls it on each edit.
                    PasswordTicker.IsVisible = (Password == null || Password.Length < Constants.PASSWORD_MIN);
                }

            };

            var gestureRecognizer = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(() =>
                {
                    Navigation.PushAsync(new UnifiedRegistrationScreen());
                })
            };

            RegisterLabel.GestureRecognizers.Add(gestureRecognizer);


            var gestureRecognizerTitle = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(() =>
                {
                    Navigation.PushAsync(new AppEnvironmentPage());
                })
            };

            SettingsButton.GestureRecognizers.Add(gestureRecognizerTitle);

            // Reuses the variable for a new recognizer; the register label keeps the first one it
            // was given.
            gestureRecognizer = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(async () =>
                {
                    await Navigation.PushAsync(new ForgotPasswordPage());
                })
            };

            ForgotPasswordLabel.GestureRecognizers.Add(gestureRecognizer);

            // Pressing Enter on the mobile field moves focus to the password field, and completing
            // the password field logs in as the button does.
            MobileEntry.Completed += delegate {
                PasswordEntry.Focus();
            };
            PasswordEntry.Completed += OnClickLogin;

            // On tablets and desktops the form is centred at a fixed width of 300 so it does not
            // stretch.
            if (Device.Idiom == TargetIdiom.Tablet || Device.Idiom == TargetIdiom.Desktop)
            {
                RootLayout.HorizontalOptions = LayoutOptions.Center;
                RootLayout.WidthRequest = 300;
            }
        }

        async void OnClickLogin(object sender, EventArgs e)
        {
            // Maps the picker's display text to a country name, which is null when nothing is
            // selected.
            var country = CountryUtil.GetNameByDisplayName(countryPicker.SelectedItem as string);

            // The same checks as updateLoginButton are repeated here, because
            // PasswordEntry.Completed reaches this method even while the button is disabled.
            if ((country != null && Password?.Length >= Constants.PASSWORD_MIN && CountryUtil.ValidateMobile(country, Email)))
            {
                await LogIn(Email, Password, country);
            }
            else
            {
           await UIUtils.ShowError(AppStrings.Error_Login_Message);
            }
        }

        void OnClickRegister(object sender, EventArgs e)
        {
        }


        /// <summary>
        /// True only after the field has been both edited and left (1 | 2 = 3).
        /// </summary>
        bool CheckPassword => (passwordAccess == 3);

        bool CheckUsername => (mobileAccess == 3);

        public string Email
        {
            get { return _email; }
            set
            {
                _email = value;

                // Null or empty input does not set flag 2, but the flag is never cleared, so
                // emptying the field later still leaves the hint check active.
                if (value?.Length > 0)
                {
                    mobileAccess |= 2;
                }

                Logger.WriteLine("Username " + mobileAccess);

                // The Email setter does not call updateLoginButton, so the button reflects mobile
                // edits only when the field loses focus or the password changes.
                if (CheckUsername)
                {
                    UserNameTicker.IsVisible = Email == null || Email.Length != Constants.MOBILE_NO_MIN;
                }
            }
        }

        public string Password
        {
            get { return _password; }
            set
            {
                _password = value;

                if (value?.Length > 0)
                {
                    passwordAccess |= 2;
                }
                Logger.WriteLine("Password " + passwordAccess);

                if (CheckPassword)
                {
                    PasswordTicker.IsVisible = (Password == null || Password.Length < Constants.PASSWORD_MIN);
                }

                updateLoginButton();
            }
        }

        private bool IsMobileNumberEntered()
        {
            return CountryUtil.ValidateMobile(
                    CountryUtil.GetNameByDisplayName(countryPicker.SelectedItem?.ToString()),
                    Email);
        }

        private void updateLoginButton()
        {
            // With no country selected, both the button and the hint are left as they are.
            if (countryPicker.SelectedIndex >= 0) {
                bool isMobile = IsMobileNumberEntered();
                // Enabled only when the number is valid for the country and the password is at
                // least PASSWORD_MIN characters long.
                LoginButton.IsEnabled = (isMobile && Password?.Length >= Constants.PASSWORD_MIN);

                if (isMobile)
                {
                    UserNameTicker.IsVisible = false;
                }
                else
                {
                    // An empty field gets the "empty" message without changing the text colour,
                    // while a wrong number gets the error colour and message.
                    if (Email == null || Email.Equals(""))
                    {
                        UserNameTicker.IsVisible = true;
                        UserNameTicker.Text = AppStrings.Mobile_empty;
                    }else { 
                    UserNameTicker.IsVisible = true;
                    UserNameTicker.TextColor = XColor.ErrorColor;
                    UserNameTicker.Text = AppStrings.Error_Mobile_number;
                }
                }
            }
        }

        public async Task LogIn(string username, string password, string country)
        {
            // Missing input is only logged, and the user sees nothing.
            if (String.IsNullOrEmpty(country) || String.IsNullOrEmpty(username) || String.IsNullOrEmpty(password))
            {
                Logger.WriteLine("Please enter valid username/password");
            }
            else if (!CrossConnectivity.Current.IsConnected)
            {
                // When offline, a three-second toast is shown and no progress dialog is opened.
                UserDialogs.Instance.Toast(new ToastConfig(AppStrings.No_Connection)
                { Duration = TimeSpan.FromSeconds(3), MessageTextColor = System.Drawing.Color.White, BackgroundColor = System.Drawing.Color.Black });
            }
            else
            {
                // The dialog is disposed on each exit path of the numeric branch below.
                var loginProgressDialog = UserDialogs.Instance.Progress(new ProgressDialogConfig()
                {
                    Title = AppStrings.Authenticating,
                    IsDeterministic = false,
                    MaskType = Acr.UserDialogs.MaskType.Black
                });

                // Only a username that parses as a number goes on to authentication.
                if (Double.TryParse(username, out double test))
                {
                    // The login call needs the FedAuth cookie, and if none is obtained the dialog
                    // closes and the method returns without a message.
                    await SharePointClient.InitializeCookie();
                    if (String.IsNullOrEmpty(SharePointREST.Helpers.Settings.FedAuthCookie))
                    {
                        loginProgressDialog.Dispose();
                        return;
                    }

                    var encryptedPassword = PasswordUtils.getEncryptedPassword(password);

                    User user = null;
                    try
                    {
                        user = await LoginAPI.Login(country, username, encryptedPassword);
                    }
                    catch (Exception ex)
                    {
                        // A deactivated account gets a contact-support alert. Any other exception
                        // leaves user null, which falls through to the invalid-credentials toast.
                        if (ex is DeactivatedAccountException)
                        {
                            loginProgressDialog.Dispose();
                            await UIUtils.ShowAlert(AppStrings.LoginFailed, AppStrings.ContactSupport, null);
                            return;
                        }
                    }
                    loginProgressDialog.Dispose();

                    if (user != null)
                    {
                        // The remember-me choice is saved only after a successful login. Replacing
                        // MainPage drops this page's navigation stack.
                        SessionManager.RememberMe = isToggledRembrMe.IsToggled;
                        App.Current.MainPage = new LandingPage();
                    }
                    else
                    {
                        UIUtils.ShortToast(AppStrings.Invalid_Credentials);
                    }
                    user = null;
                }


            }
        }

        void OnPartnerLogin(object sender, EventArgs e)
        {
            // Partner login opens modally, above the current stack.
            Navigation.PushModalAsync(new RSELoginPage());
        }

        void OnChangeCountryPicker(Object sender, EventArgs e)
        {
            // Once a country is chosen, the hint and the country label are hidden, and focus moves
            // to the mobile entry in either case.
            if (countryPicker.SelectedIndex >= 0)
            {
                UserNameTicker.IsVisible = false;
                countryLabel.IsVisible = false;
            }
            MobileEntry.Focus();
        }
    }

}
