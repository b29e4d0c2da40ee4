/*
 * Builds the registration page in code rather than from markup. InitializeComponent stacks two
 * pickers, text entries each followed by a hidden hint label, and a bottom button panel inside a
 * scroll view. Entries push typed text one way into properties of the page's binding context. The
 * country picker and both buttons are wired to the class's event handlers. Static helpers supply
 * translated text, application resources and per-platform heights.
 */
using UserDialogs = Acr.UserDialogs.UserDialogs;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Dorbelia.CustomView;
using Dorbelia.Translations;

namespace Dorbelia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UnifiedRegistrationScreen : ContentPage
    {
        /// <summary>
        /// Because this field is named ContentView, the final wrapper in InitializeComponent must
        /// write Xamarin.Forms.ContentView to reach the type.
        /// </summary>
        private StackLayout ContentView;
        private CustomPicker RegPicker;
        private CustomPicker countryPicker;
        private Label countryLabel;
        private XEntry MobileNumberField;
        private Label VerificationText;
        private XEntry CustomerNameField;
        private Label NameVerificationText;
        private XEntry CustomerLastNameField;
        private Label LastNameVerificationText;
        private XEntry EmailField;
        private Label EmailVerificationText;
        private XEntry PasswordEntry;
        private Label PasswordHint;
        private XEntry RetypePasswordEntry;
        private Label RepeatPasswordHint;
        private XEntry DistributorIDEntry;
        private XEntry DistributorNameEntry;
        private Label DistributorNameHint;
        private BorderedButton CompleteProfileBtn;
        private Button NextBtn;

        /// <summary>
        /// Children appear in the order they are added, so each hint sits directly under its entry,
        /// and the expanding BoxView takes the leftover height to push the button panel to the
        /// bottom.
        /// </summary>
        private void InitializeComponent()
        {
            Title = Translate("Registration");
            BackgroundColor = Resource<Color>("PageBackground");

            ContentView = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            RegPicker = new CustomPicker
            {
                Margin = new Thickness(20, 20, 20, 0),
                BackgroundColor = Color.FromRgb(245, 245, 245),
                TextColor = Resource<Color>("textColor"),
                HintColor = Color.Gray,
                HintAlignment = HintAlignment.Left,
                HeightRequest = PlatformHeight(48, 40, 65, 65)
            };
            ContentView.Children.Add(RegPicker);

            countryPicker = new CustomPicker
            {
                Margin = new Thickness(20, 0, 20, 0),
                Title = Translate("SelectCountry"),
                BackgroundColor = Color.FromRgb(245, 245, 245),
                TextColor = Resource<Color>("textColor"),
                HintColor = Color.Gray,
                HintAlignment = HintAlignment.Left,
                HeightRequest = PlatformHeight(48, 40, 65, 65)
            };
            countryPicker.SelectedIndexChanged += OnChangeCountryPicker;
            ContentView.Children.Add(countryPicker);

            countryLabel = new Label
            {
                Margin = new Thickness(25, 0, 20, 0),
                Text = "Please Select Country",
                IsVisible = false,
                TextColor = Color.Red,
                FontSize = 12
            };
            ContentView.Children.Add(countryLabel);

            MobileNumberField = CreateEntry("Mobile_No", CustomReturnType.Next, "MobileNumber");
            MobileNumberField.Keyboard = Keyboard.Numeric;
            ContentView.Children.Add(MobileNumberField);

            VerificationText = CreateHint("NumberVerified", "SuccessColor");
            ContentView.Children.Add(VerificationText);

            CustomerNameField = CreateEntry("First_Name", CustomReturnType.Next, "CustomerName");
            CustomerNameField.Keyboard = Keyboard.Default;
            CustomerNameField.HorizontalTextAlignment = TextAlignment.Start;
            ContentView.Children.Add(CustomerNameField);

            NameVerificationText = CreateHint("NameFieldEmpty", "ErrorColor");
            ContentView.Children.Add(NameVerificationText);

            CustomerLastNameField = CreateEntry("Last_Name", CustomReturnType.Next, "CustomerLastName");
            CustomerLastNameField.Keyboard = Keyboard.Default;
            CustomerLastNameField.HorizontalTextAlignment = TextAlignment.Start;
            ContentView.Children.Add(CustomerLastNameField);

            LastNameVerificationText = CreateHint("LastNameFieldEmpty", "ErrorColor");
            ContentView.Children.Add(LastNameVerificationText);

            EmailField = CreateEntry("Email_Label", CustomReturnType.Next, "Email");
            EmailField.Keyboard = Keyboard.Email;
            EmailField.HorizontalTextAlignment = TextAlignment.Start;
            ContentView.Children.Add(EmailField);

            EmailVerificationText = CreateHint("NumberVerified", "SuccessColor");
            ContentView.Children.Add(EmailVerificationText);

            PasswordEntry = CreateEntry("Password_Label", CustomReturnType.Next, "Password");
            PasswordEntry.HorizontalTextAlignment = TextAlignment.Start;
            PasswordEntry.IsPassword = true;
            ContentView.Children.Add(PasswordEntry);

            PasswordHint = CreateHint("Password_Error", "ErrorColor");
            ContentView.Children.Add(PasswordHint);

            RetypePasswordEntry = CreateEntry("Retype_Pass", CustomReturnType.Done, "RetypePassword");
            RetypePasswordEntry.HorizontalTextAlignment = TextAlignment.Start;
            RetypePasswordEntry.IsPassword = true;
            ContentView.Children.Add(RetypePasswordEntry);

            RepeatPasswordHint = CreateHint("Repeat_Password_Error", "ErrorColor");
            ContentView.Children.Add(RepeatPasswordHint);

            DistributorIDEntry = CreateEntry("Distributor_id", CustomReturnType.Next, "DistributorID");
            DistributorIDEntry.HorizontalTextAlignment = TextAlignment.Start;
            DistributorIDEntry.IsVisible = false;
            ContentView.Children.Add(DistributorIDEntry);

            DistributorNameEntry = CreateEntry("Distributor_Name", CustomReturnType.Done, "DistributorName");
            DistributorNameEntry.HorizontalTextAlignment = TextAlignment.Start;
            DistributorNameEntry.IsVisible = false;
            ContentView.Children.Add(DistributorNameEntry);

            DistributorNameHint = CreateHint("Distributor_Name_Empty_Error", "ErrorColor");
            ContentView.Children.Add(DistributorNameHint);

            ContentView.Children.Add(new BoxView { VerticalOptions = LayoutOptions.FillAndExpand });

            var buttonPanel = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = 0,
                VerticalOptions = LayoutOptions.End
            };

            CompleteProfileBtn = new BorderedButton
            {
                Text = Translate("Complete_Profile"),
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Style = Resource<Style>("ActionButton"),
                Margin = new Thickness(20, 3, 20, 20),
                HeightRequest = PlatformHeight(40, 50, 40, 40)
            };
            CompleteProfileBtn.Clicked += OnCompleteRegistration;
            buttonPanel.Children.Add(CompleteProfileBtn);

            NextBtn = new Button
            {
                Text = Translate("Next"),
                Style = Resource<Style>("DoneButton"),
                Margin = new Thickness(20, 5, 20, 20),
                IsVisible = false,
                HeightRequest = PlatformHeight(40, 60, 60, 60)
            };
            NextBtn.Clicked += OnClickNext;
            buttonPanel.Children.Add(NextBtn);

            ContentView.Children.Add(buttonPanel);

            Content = new ScrollView
            {
                Content = new Xamarin.Forms.ContentView { Content = ContentView }
            };
        }

        private static XEntry CreateEntry(string placeholderKey, CustomReturnType returnType, string bindingPath)
        {
            var entry = new XEntry
            {
                Margin = new Thickness(20, 10, 20, 0),
                Style = Resource<Style>("login_entry"),
                HeightRequest = 40,
                Placeholder = Translate(placeholderKey)
            };
            entry.SetValue(XEntry.ReturnTypeProperty, returnType);
            // OneWayToSource copies typed text into the context property named by bindingPath, but
            // later changes to that property do not refresh the entry.
            entry.SetBinding(Entry.TextProperty, new Xamarin.Forms.Binding(bindingPath, BindingMode.OneWayToSource));
            return entry;
        }

        private static Label CreateHint(string textKey, string colorKey)
        {
            return new Label
            {
                Margin = new Thickness(25, 0, 20, 0),
                Text = Translate(textKey),
                IsVisible = false,
                TextColor = Resource<Color>(colorKey),
                FontSize = 12
            };
        }

        private static string Translate(string key)
        {
            IMarkupExtension extension = new TranslateExtension { Text = key };
            return (string)extension.ProvideValue(null);
        }

        private static T Resource<T>(string key)
        {
            // The cast throws if the stored value is not a T.
            return (T)Application.Current.Resources[key];
        }

        private static double PlatformHeight(double iOS, double android, double uwp, double winPhone)
        {
            // On Android, PlatformHeight(48, 40, 65, 65) returns 40, and any unlisted platform
            // gets 0.
            switch (Device.RuntimePlatform)
            {
                case "iOS":
                    return iOS;
                case "Android":
                    return android;
                case "UWP":
                    return uwp;
                case "WinPhone":
                    return winPhone;
                default:
                    return 0;
            }
        }
    }
}
