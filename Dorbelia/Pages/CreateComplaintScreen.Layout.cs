/*
 * Builds the whole service-request page in code: a scrolling form with product info, three
 * pickers, a description editor, a service-partner row and a contact/address grid, followed by a
 * dismissable info box and a submit button. Controls that other members need later are kept in
 * fields. Event handlers such as OnEditTap, OnCountrySelected, OnClickSubmit and CloseInfoBox are
 * attached during construction. Small static helpers supply localized text, application resources
 * and consistently styled pickers, labels, icons and entries.
 */
using System;
using Xamarin.Forms;
using Acr.UserDialogs;
using System.Collections.Generic;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json.Linq;
using Plugin.Geolocator;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;
using Plugin.Permissions.Abstractions;
using Plugin.Permissions;
using Plugin.FilePicker;
using FFImageLoading.Forms;
using System.Threading;
using System.Security.Cryptography;
using PCLStorage;
using Plugin.Media;
using Plugin.Messaging;
using System.Net.Http;
using Plugin.Media.Abstractions;
using System.Linq;
using Plugin.Connectivity;
using System.Diagnostics;
using ExifLib;
using Dorbelia.CustomView;
using Dorbelia.DetailPanel;
using Dorbelia.Translations;
namespace Dorbelia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CreateComplaintScreen : ContentPage
    {
        /// <summary>
        /// These fields are null until InitializeComponent runs, so handlers that read them depend
        /// on it having run first.
        /// </summary>
        BorderedButton buttonProductAdd;
        PumpDetailPanel NonEditablePumpDetailPanel;
        CustomPicker MachineTypePicker, ServiceNaturePicker, RequestServicePicker, CountryPicker;
        Label ServiceRequestHint, DistributorNameLabel;
        CustomEditor DescriptionEntry;
        Image ASPMapImageButton, EditButton;
        Grid AddressPanel;
        XEntry ContactPersonNameEntry, ContactPersonMobileEntry, AddressEntry1, AddressEntry2, CityEntry, StateEntry, PinCodeEntry;
        StackLayout ContentView, infoBox;
        ScrollView RootScrollView;
        Button SubmitButton;

        /// <summary>
        /// AddressPanel has four Auto rows (country, name, mobile, address block), with icons in
        /// the 20-wide column 0 and inputs in the star column 1.
        /// </summary>
        private void InitializeComponent()
        {
            Title = Translate("Service_Request");
            BackgroundColor = AppResource<Color>("PageBackground");

            var productHeader = new StackLayout { Orientation = StackOrientation.Horizontal };
            productHeader.Children.Add(new Label
            {
                Text = Translate("Product_Info"),
                Style = AppResource<Style>("login_text"),
                HorizontalOptions = LayoutOptions.FillAndExpand
            });
            buttonProductAdd = new BorderedButton
            {
                Text = Translate("Add"),
                Style = AppResource<Style>("ActionButton"),
                WidthRequest = 96
            };
            buttonProductAdd.Clicked += OnEditTap;
            productHeader.Children.Add(buttonProductAdd);

            NonEditablePumpDetailPanel = new PumpDetailPanel { IsVisible = false };

            var productPanel = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Padding = new Thickness(0, 8)
            };
            productPanel.Children.Add(productHeader);
            productPanel.Children.Add(NonEditablePumpDetailPanel);

            MachineTypePicker = CreateFormPicker();

            ServiceNaturePicker = CreateFormPicker();

            RequestServicePicker = CreateFormPicker();
            RequestServicePicker.SelectedIndexChanged += RequestServicePicker_SelectedIndexChanged;

            ServiceRequestHint = CreateFieldLabel("LabelAdditionalDetailsRequest", 12);
            ServiceRequestHint.IsVisible = false;

            DescriptionEntry = new CustomEditor
            {
                HeightRequest = 200,
                BackgroundColor = Color.FromRgb(245, 245, 245),
                TextColor = AppResource<Color>("textColor"),
                PlaceholderColor = Color.Gray,
                Keyboard = Keyboard.Default
            };
            DescriptionEntry.Behaviors.Add(new EditorLengthValidatorBehavior { MaxLength = 2000 });

            var partnerInfo = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            partnerInfo.Children.Add(new Label
            {
                Text = Translate("ServicePartner"),
                Style = AppResource<Style>("login_text")
            });
            DistributorNameLabel = new Label
            {
                Text = "",
                Style = AppResource<Style>("medium_label")
            };
            partnerInfo.Children.Add(DistributorNameLabel);

            ASPMapImageButton = new Image
            {
                Source = "btn_location_normal.png",
                Margin = new Thickness(0, 5, 5, 0),
                HeightRequest = AppResource<double>("ImageButtonSize"),
                WidthRequest = AppResource<double>("ImageButtonSize")
            };

            var partnerRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(0, 10, 0, 0)
            };
            partnerRow.Children.Add(partnerInfo);
            partnerRow.Children.Add(ASPMapImageButton);

            var contactHeader = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            contactHeader.Children.Add(new Label
            {
                Text = Translate("Contact_Details"),
                Style = AppResource<Style>("login_text"),
                HorizontalOptions = LayoutOptions.FillAndExpand
            });
            EditButton = new Image
            {
                Source = "edit.png",
                Margin = new Thickness(0, 5, 5, 0),
                HeightRequest = AppResource<double>("ImageButtonSize"),
                WidthRequest = AppResource<double>("ImageButtonSize")
            };
            contactHeader.Children.Add(EditButton);

            AddressPanel = new Grid { ColumnSpacing = 10 };
            AddressPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            AddressPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            for (int row = 0; row < 4; row++)
            {
                AddressPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            AddressPanel.Children.Add(new Image
            {
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 18,
                HeightRequest = 18,
                Source = "country.png"
            }, 0, 0);

            CountryPicker = CreateFormPicker();
            CountryPicker.Title = Translate("SelectCountry");
            CountryPicker.HeightRequest = PlatformHeight(40, 40, 65);
            CountryPicker.SelectedIndexChanged += OnCountrySelected;
            AddressPanel.Children.Add(CountryPicker, 1, 0);

            AddressPanel.Children.Add(CreateRowIcon("avatar.png", LayoutOptions.Center), 0, 1);

            ContactPersonNameEntry = new XEntry
            {
                Placeholder = "Contact person name",
                Style = AppResource<Style>("EntryDarkBackground")
            };
            ContactPersonNameEntry.SetValue(XEntry.ReturnTypeProperty, CustomReturnType.Next);
            AddressPanel.Children.Add(ContactPersonNameEntry, 1, 1);

            AddressPanel.Children.Add(CreateRowIcon("phone.png", LayoutOptions.Center), 0, 2);

            ContactPersonMobileEntry = new XEntry
            {
                Style = AppResource<Style>("EntryDarkBackground"),
                Placeholder = "Mobile number"
            };
            ContactPersonMobileEntry.SetValue(XEntry.ReturnTypeProperty, CustomReturnType.Next);
            AddressPanel.Children.Add(ContactPersonMobileEntry, 1, 2);

            AddressPanel.Children.Add(CreateRowIcon("placeholder.png", LayoutOptions.Start), 0, 3);

            AddressEntry1 = CreateAddressEntry("Address1", CustomReturnType.Next);
            AddressEntry2 = CreateAddressEntry("Address2", CustomReturnType.Next);
            CityEntry = CreateAddressEntry("City", CustomReturnType.Next);
            StateEntry = CreateAddressEntry("State", CustomReturnType.Next);
            PinCodeEntry = CreateAddressEntry("Pin", CustomReturnType.Done);
            PinCodeEntry.Keyboard = Keyboard.Numeric;

            var addressFields = new StackLayout { Orientation = StackOrientation.Vertical };
            addressFields.Children.Add(AddressEntry1);
            addressFields.Children.Add(AddressEntry2);
            addressFields.Children.Add(CityEntry);
            addressFields.Children.Add(StateEntry);
            addressFields.Children.Add(PinCodeEntry);
            AddressPanel.Children.Add(addressFields, 1, 3);

            ContentView = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Padding = new Thickness(10)
            };
            ContentView.Children.Add(productPanel);
            ContentView.Children.Add(CreateFieldLabel("Usage_Type", 14));
            ContentView.Children.Add(MachineTypePicker);
            ContentView.Children.Add(CreateFieldLabel("Request_Type", 14));
            ContentView.Children.Add(ServiceNaturePicker);
            ContentView.Children.Add(CreateFieldLabel("NatureOfComplaint", 14));
            ContentView.Children.Add(RequestServicePicker);
            ContentView.Children.Add(ServiceRequestHint);
            ContentView.Children.Add(DescriptionEntry);
            ContentView.Children.Add(partnerRow);
            ContentView.Children.Add(contactHeader);
            ContentView.Children.Add(AddressPanel);

            RootScrollView = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = new Xamarin.Forms.ContentView { Content = ContentView }
            };

            var infoHeader = new StackLayout { Orientation = StackOrientation.Horizontal };
            infoHeader.Children.Add(new Label
            {
                Text = Translate("Info"),
                TextColor = Color.White,
                FontSize = 16,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(5, 5, 0, 0)
            });
            var closeArea = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                WidthRequest = 100
            };
            var closeTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            closeTap.Tapped += CloseInfoBox;
            closeArea.GestureRecognizers.Add(closeTap);
            closeArea.Children.Add(new Image
            {
                Source = "close.png",
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Start,
                Scale = 0.35
            });
            infoHeader.Children.Add(closeArea);

            infoBox = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                BackgroundColor = Color.FromRgb(98, 140, 60),
                WidthRequest = 500,
                HorizontalOptions = LayoutOptions.Center
            };
            infoBox.Children.Add(infoHeader);
            infoBox.Children.Add(new Label
            {
                Text = Translate("InfoComplaintText"),
                TextColor = Color.White,
                FontSize = 12,
                Margin = new Thickness(5, -10, 0, 10)
            });

            var infoPanel = new StackLayout { Padding = new Thickness(10, 0, 10, 0) };
            infoPanel.Children.Add(infoBox);

            SubmitButton = new Button
            {
                Text = Translate("Create_Request"),
                Style = AppResource<Style>("DoneButton"),
                Margin = new Thickness(20, 0, 20, 10),
                HeightRequest = PlatformHeight(40, 50, 40)
            };
            SubmitButton.Clicked += OnClickSubmit;

            var pageLayout = new StackLayout { Orientation = StackOrientation.Vertical };
            pageLayout.Children.Add(RootScrollView);
            pageLayout.Children.Add(infoPanel);
            pageLayout.Children.Add(SubmitButton);
            Content = pageLayout;
        }

        private static string Translate(string key)
        {
            // Calls the translation markup extension directly with a null service provider, so
            // localized text can be fetched outside XAML.
            return (string)((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
        }

        private static T AppResource<T>(string key)
        {
            // The cast throws if the stored resource is not of type T, for example when a Color is
            // requested as a double.
            return (T)Application.Current.Resources[key];
        }

        /// <summary>
        /// Platforms other than the three matched here get 0; for example, CountryPicker gets 40 on
        /// iOS and Android and 65 on UWP or "WinPhone".
        /// </summary>
        private static double PlatformHeight(double iOS, double android, double windows)
        {
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    return iOS;
                case Device.Android:
                    return android;
                case Device.UWP:
                case "WinPhone":
                    return windows;
                default:
                    return 0;
            }
        }

        private static Label CreateFieldLabel(string key, double fontSize)
        {
            return new Label
            {
                Text = Translate(key),
                Margin = new Thickness(0, 10, 0, 0),
                Style = AppResource<Style>("login_text"),
                FontSize = fontSize
            };
        }

        private static CustomPicker CreateFormPicker()
        {
            return new CustomPicker
            {
                BackgroundColor = Color.FromRgb(245, 245, 245),
                TextColor = AppResource<Color>("textColor"),
                HintColor = Color.Gray,
                HintAlignment = HintAlignment.Left
            };
        }

        private static Image CreateRowIcon(string source, LayoutOptions verticalOptions)
        {
            return new Image
            {
                WidthRequest = 18,
                HeightRequest = 18,
                VerticalOptions = verticalOptions,
                BackgroundColor = AppResource<Color>("ComplaintCell"),
                Source = source
            };
        }

        /// <summary>
        /// Unlike the name and mobile entries, which use literal placeholders, this helper
        /// translates the placeholder key. Only PinCodeEntry is given Done as its return type.
        /// </summary>
        private static XEntry CreateAddressEntry(string placeholderKey, CustomReturnType returnType)
        {
            var entry = new XEntry
            {
                Style = AppResource<Style>("EntryDarkBackground"),
                Placeholder = Translate(placeholderKey)
            };
            entry.SetValue(XEntry.ReturnTypeProperty, returnType);
            return entry;
        }

    }
}
