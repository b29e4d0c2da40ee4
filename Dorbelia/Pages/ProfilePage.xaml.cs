/*
 * Shows the signed-in user's profile from SessionManager.CurrentUser and lets them edit it, toggle
 * availability and upload a camera photo as their profile picture. The constructor wires the
 * toolbar edit command, the image-load handlers and the availability button. OnAppearing then runs
 * InitializePage on every appearance, which refills the labels from the session user. Only on the
 * first appearance does it set the image source and attach the camera tap handler. Availability
 * lives in CurrentUser.isAvailable and is persisted through HandleAvailableButtonState, both at
 * page start and after the server confirms a switch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using FFImageLoading.Forms;
using Dorbelia.Api;
using Dorbelia.Media;
using Dorbelia.Model;
using Dorbelia.Session;
using Dorbelia.Translations;
using DorbeLia.Api;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Dorbelia.Config;
using Dorbelia.Utils;

namespace Dorbelia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProfilePage : ContentPage
    {
        /// <summary>
        /// Built once in the constructor with this page as its host, and used by PickImage to
        /// capture a photo from the camera.
        /// </summary>
        ImagePicker ImagePicker;
        /// <summary>
        /// Set during the first InitializePage. Later appearances then neither reload the profile
        /// image nor add another tap recognizer to CameraButton, which would make one tap start
        /// several uploads.
        /// </summary>
        bool Launched;

        public ProfilePage()
        {
            InitializeComponent();
            ToolbarItems.Add(new ToolbarItem
            {
                Text = Dorbelia.Translations.AppStrings.Edit,
                Icon = "ic_edit.png",
                Command = new Command(async () =>
                {
                    await OpenEditPage();
                }),
            });

            this.ImagePicker = new ImagePicker(this);
            // Success and Error both hide the spinner, so it clears whether the remote image loads
            // or the error placeholder is shown. The change is posted to the main thread because
            // it touches a UI element.
            this.ProfileImageView.Success += (sender, e) =>
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    this.LoadingIndicator.IsVisible = false;
                });
            };
            this.ProfileImageView.Error += (sender, e) =>
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    this.LoadingIndicator.IsVisible = false;
                });
            };

            var role = SessionManager.CurrentUser.Role;
            //checking user access control
            AvailableButton.IsVisible = AccessControl.CanChangeAvailability;
            // Passes the session user, whose current isAvailable value decides which state is
            // requested.
            AvailableButton.Clicked += async (s, e) =>
            {
                await ChangeAvailabilityState(SessionManager.CurrentUser);
            };
        }

        async Task OpenEditPage()
        {
            Page page = null;
            // Distributor and ASP share one registration page, and the five staff roles share
            // SEProfileEditPage. Any role not listed, such as Role.None, leaves page null, so the
            // edit button does nothing.
            switch (SessionManager.CurrentUser.Role)
            {
                case Role.Customer:
                    page = new CustomerRegistrationPage(null);
                    break;
                case Role.Distributor:
                case Role.ASP:
                    page = new DistributorRegistrationPage(null);
                    break;
                case Role.SE:
                case Role.RSE:
                case Role.Regional_Service_Manager:
                case Role.Management:
                case Role.Team_Support:
                    page = new SEProfileEditPage();
                    break;
            }
            if (page != null)
            {
                await Navigation.PushAsync(page);
            }
            
        }

        /// <summary>
        /// Refreshes on every appearance, so coming back from an edit page shows the updated
        /// session user without extra wiring.
        /// </summary>
        protected async override void OnAppearing()
        {
            base.OnAppearing();
            await InitializePage();
        }

        void FillBasicInfo()
        {
            var user = SessionManager.CurrentUser;
            var role = SessionManager.GetRoleName();
            // Produces, for example, "First Last (Customer)", with the role text taken from
            // SessionManager.GetRoleName.
            ProfileName.Text = user.FirstName + " " + user.LastName + " " + "(" + role + ")";
            ProfileNumber.Text = user.MobileNumber;

            if (string.IsNullOrEmpty(user.Email))
            {
                EmailLayout.IsVisible = false;
            }
            else
            {
                EmailLayout.IsVisible = true;
                ProfileEmail.Text = user.Email;
            }

            if (string.IsNullOrEmpty(user.AddressLine1))
            {
                StreetLayout.IsVisible = false;
            }
            else
            {
                StreetLayout.IsVisible = true;
                StreetLabel.Text = user.AddressLine1;
            }

            if (string.IsNullOrEmpty(user.CompanyName))
            {
                CompanyNameLabel.IsVisible = false;
            }
            else
            {
                // The company name is shown only for Distributor, ASP and None roles. For any
                // other role with a company name, the label's visibility is left as it was.
                if (user.Role == Role.Distributor || user.Role == Role.ASP || user.Role == Role.None)
                {
                    CompanyNameLabel.IsVisible = true;
                    CompanyNameLabel.Text = user.CompanyName;
                }
            }

            // Empty parts are dropped before joining. AddressLine2 "Sector 5" with City "Pune"
            // gives "Sector 5, Pune", only City gives "Pune", and both empty hides the label.
            string place = string.Join(", ", new[] { user.AddressLine2, user.City }.Where(s => !string.IsNullOrEmpty(s)));
            if (string.IsNullOrEmpty(place))
            {
                PlaceLabel.IsVisible = false;
            }
            else
            {
                PlaceLabel.IsVisible = true;
                PlaceLabel.Text = place;
            }

            // Same joining rule with a hyphen: State "Kerala" and PinCode "682001" give
            // "Kerala-682001", while a missing state gives just "682001".
            string stateAndPinCode = string.Join("-", new[] { user.State, user.PinCode }.Where(s => !string.IsNullOrEmpty(s)));

            if (string.IsNullOrEmpty(stateAndPinCode))
            {
                StateLabel.IsVisible = false;
            }
            else
            {
                StateLabel.IsVisible = true;
                StateLabel.Text = stateAndPinCode;
            }
        }

        async Task InitializePage()
        {
            FillBasicInfo();

            var user = SessionManager.CurrentUser;

            if (AccessControl.CanChangeAvailability)
            {
                // A null availability is treated as false, and that false is then saved back to
                // the session by HandleAvailableButtonState.
                HandleAvailableButtonState(user.isAvailable.GetValueOrDefault());
            }

            // The distributor lookup runs only for SE users linked to a distributor; every other
            // user has the section hidden.
            if (user.Role == Role.SE && user.DistributorFK != null)
            {
                await ShowDistributorInfo((int)user.DistributorFK);
            }
            else
            {
                DistributorLayout.IsVisible = false;
            }
            if (!this.Launched)
            {
                // With no ProfileUrl, the role-specific placeholder file is loaded as the image
                // itself, and it also serves as the loading and error image.
                var imageSource = user.ProfileUrl ?? GetPlaceHolder();
                this.LoadingIndicator.IsVisible = true;
                this.ProfileImageView.ErrorPlaceholder = GetPlaceHolder();
                this.ProfileImageView.LoadingPlaceholder = GetPlaceHolder();

                this.ProfileImageView.Source = imageSource;

                this.Launched = true;
                var tapGestureRecognizer = new TapGestureRecognizer();
                tapGestureRecognizer.Tapped += async (s, e) =>
                {
                    await PickImage();
                };
                tapGestureRecognizer.NumberOfTapsRequired = 1;
                this.CameraButton.GestureRecognizers.Add(tapGestureRecognizer);
            }
        }

        async Task PickImage()
        {
            // A null result covers a cancelled or failed capture, and only a toast is shown.
            var file = await ImagePicker.PickFromCamera();
            if (file != null)
            {
                await UploadSelfie(file);
            }
            else
            {
                UIUtils.ShortToast("Failed to get image");
            }
        }

        async Task UploadSelfie(Plugin.Media.Abstractions.MediaFile image)
        {
            // The dialog is closed as soon as the upload call returns, before its result is
            // inspected.
            var dialog = UIUtils.ShowProgressDialog("Uploading profile picture...");
            var response = await ProfileAPI.UploadImage(image.GetStream(), image.Path);
            dialog.Dispose();

            // The returned data is cast with "as", so a non-string payload gives a null URL.
            if (response.IsSuccess && response.Data != null)
            {
                this.LoadingIndicator.IsVisible = true;
                var imageUrl = response.Data as string;
                this.ProfileImageView.Source = imageUrl;
                SessionManager.CurrentUser.ProfileUrl = imageUrl as string;
                // Persists the new URL so later pages and restarts use the uploaded picture
                // instead of the placeholder.
                SessionManager.SaveProfile();
                UIUtils.ShortToast("Profile has been updated");
            }
            else
            {
                UIUtils.ShortToast("Failed to upload image");
            }

            // The captured media is released on both the success and failure paths.
            image.Dispose();
        }

        async Task ChangeAvailabilityState(User user)
        {
            var config = new ProgressDialogConfig()
            {
                Title = AppStrings.Loading,
                IsDeterministic = false,
                MaskType = MaskType.None
            };

            var dialog = UserDialogs.Instance.Progress(config);

            var role = SessionManager.CurrentUser.Role.ToString();

            // Requests the opposite of the stored state. With isAvailable null, true is sent, and
            // on success the same negation makes the button read Available and saves true. On
            // failure the stored state is unchanged.
            var response = await ProfileAPI.SwitchAvailability(!user.isAvailable.GetValueOrDefault());

            if (response.IsSuccess)
            {
                HandleAvailableButtonState(!user.isAvailable.GetValueOrDefault());
            }
            else
            {
                UIUtils.ShortToast(AppStrings.Server_Error);
            }
            dialog.Dispose();
        }

        /// <summary>
        /// Updates both the button text and the stored session user, so the label and the saved
        /// flag stay in step.
        /// </summary>
        void HandleAvailableButtonState(bool isAvaialble)
        {
            if (isAvaialble)
            {
                AvailableButton.Text = AppStrings.Available;
            }
            else
            {
                AvailableButton.Text = AppStrings.Unavailable;
            }
            SessionManager.CurrentUser.isAvailable = isAvaialble;
            SessionManager.SaveCurrentUser();
        }

        async Task ShowDistributorInfo(int distributorId)
        {
            var config = new ProgressDialogConfig()
            {
                Title = AppStrings.Loading,
                IsDeterministic = false,
                MaskType = MaskType.None
            };

            var dialog = UserDialogs.Instance.Progress(config);
            // Data is cast straight to List<Distributor> and only the first entry's name is shown.
            // A failed call hides the section, while an empty list leaves the label text
            // untouched.
            var response = await DorbeLia.Api.DistributorAPI.GetDistributor(distributorId);
            if (!response.IsSuccess)
            {
                DistributorLayout.IsVisible = false;
            }
            else
            {
                var list = (List<Distributor>)response.Data;
                if(list.Count > 0)
                {
                    DistributorReferance.Text = list.First().DistributorName;
                }
            }
            dialog.Dispose();
        }

        /// <summary>
        /// Only Customer and SE get their own avatar; Distributor, ASP, RSE and every other role
        /// fall back to avatar_asp.png.
        /// </summary>
        static string GetPlaceHolder()
        {
            string placeholder = "avatar_asp.png";
            switch (SessionManager.CurrentUser.Role)
            {
                case Role.Customer:
                    placeholder = "avatar_customer.png";
                    break;
                case Role.Distributor:
                case Role.ASP:
                    placeholder = "avatar_asp.png";
                    break;
                case Role.SE:
                    placeholder = "avatar_se.png";
                    break;
                case Role.RSE:
                    placeholder = "avatar_asp.png";
                    break;
                default:
                    placeholder = "avatar_asp.png";
                    break;
            }
            return placeholder;
        }

        /// <summary>
        /// Declared async void because it follows the event-handler signature, so its awaited
        /// navigation cannot be awaited by a caller.
        /// </summary>
        private async void OnClickChangePassword(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new ChangePasswordPage());
        }
    }
}
