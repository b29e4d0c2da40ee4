/*
 * Shows a person's name, mobile number, role and profile picture, and opens a tel: URI for that
 * number when the call button is tapped. Setting Person rebuilds the card: it fills the labels,
 * puts a new cached image in the root layout, and hides the loading indicator once the image loads
 * or fails. The tap command reads Person at tap time, so Person must be set first.
 */
using System;
using Dorbelia.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.DetailPanel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PersonCard : ContentView
    {
        private Person _person;
        /// <summary>
        /// Replaced with a new instance on every refresh, so handlers are attached to each new
        /// image.
        /// </summary>
        private FFImageLoading.Forms.CachedImage ProfileImage = new FFImageLoading.Forms.CachedImage();
        public PersonCard()
        {
            InitializeComponent();
            CallButton.GestureRecognizers.Add(new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(() =>
                {
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        // On iOS spaces are stripped first, e.g. "555 123" becomes "tel:555123";
                        // other platforms pass the number unchanged.
                        Device.OpenUri(new Uri("tel:" + Person.MobileNumber.Replace(" ", string.Empty)));
                    }
                    else
                    {
                        Device.OpenUri(new Uri("tel:" + Person.MobileNumber));
                    }
                })
            });
        }

        public Person Person
        {
            get => _person;
            set
            {
                _person = value;
                // RefreshCard reads Person's members directly, so the assigned value is expected
                // to be non-null.
                RefreshCard();
            }
        }

        private void RefreshCard()
        {
            NameLabel.Text= Person.Name;
            MobileLabel.Text = Person.MobileNumber;
            RoleLabel.Text = Person.Role;
            ProfileImage = new FFImageLoading.Forms.CachedImage()
            {
	            HeightRequest = 64, 
	            WidthRequest = 64, 
	            Source = Person.ImageUrl?? "avatar_se.png",//load default image if imageUrl is missing
	            VerticalOptions = LayoutOptions.Center,
		        ErrorPlaceholder = "avatar_se.png"//load default image if the user's image fails to load
            };
            // The image always occupies the layout's first child slot, overwriting whatever was
            // there.
            RootLayout.Children[0] = ProfileImage;
            // Both outcomes hide the indicator, run via the main thread so the UI change happens
            // there.
            LoadingImageListener();
        }

        private void LoadingImageListener()
        {
            ProfileImage.Success += (sender, e) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    LoadingIndicator.IsVisible = false;
                });
            };
            ProfileImage.Error += (sender, e) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    LoadingIndicator.IsVisible = false;
                });
            };
        }
    }
}
