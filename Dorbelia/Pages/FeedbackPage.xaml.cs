/*
 * Collects a feedback title and body and sends them as an email through the device messenger. Each
 * property setter re-checks whether the send button may be enabled, which requires both values to
 * be non-empty. Sending happens only when the messenger reports it can send email, and both
 * entries are then cleared.
 */
using System;
using Plugin.Messaging;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Internals;
using Dorbelia.Translations;
using Newtonsoft.Json.Linq;
using Dorbelia.CustomView;
using Xamarin.Forms.Maps;
using Plugin.Media.Abstractions;
using Plugin.Media;
using Acr.UserDialogs;
using Dorbelia.Utils;
using Dorbelia.Res;

namespace Dorbelia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FeedbackPage : ContentPage
    {

        public string _suggestion, _title;
        public FeedbackPage()
        {
            InitializeComponent();
            // The page is its own binding context, so XAML bindings resolve against its
            // properties.
            BindingContext = this;

            if (UIUtils.IsTablet)
            {
                ContentView.WidthRequest = Dimen.TabletContentWidth;
                ContentView.HorizontalOptions = LayoutOptions.Center;
            }

            // UWP gets a lower editor length limit, 1400 characters instead of 2000.
            if (Device.RuntimePlatform == "UWP")
            {
				editorBehaviour.MaxLength = 1400;
			}
            else
            {
				editorBehaviour.MaxLength = 2000;
			}
        }

        public string Suggestion
        {
            get => _suggestion;
            set
            {
                _suggestion = value;
                // A null value compares false under the lifted comparison, so a null or empty
                // title or body keeps the button disabled.
                sendButton.IsEnabled = value?.Length > 0 && FeedbackTitle?.Length > 0;
            }
        }

        public string FeedbackTitle
        {
            get => _title;
            set
            {
                _title = value;
                sendButton.IsEnabled = value?.Length > 0 && Suggestion?.Length > 0;
            }
        }

        void OnClickOnSend(System.Object sender, System.EventArgs e)
        {
            var messenger = CrossMessaging.Current.EmailMessenger;
            // If email is unavailable, nothing is sent and the typed text is kept.
            if (messenger.CanSendEmail)
            {
                var email = new EmailMessageBuilder()
                    .To("appsupport@vendor.example")
                    .Subject(FeedbackTitle)
					.Body(Suggestion)
					.Build();

                messenger.SendEmail(email);
                TitleEntry.Text = "";
                BodyEntry.Text = "";
            }
        }
    }
}
