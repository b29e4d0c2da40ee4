/*
 * Shows an attachment image with a loading indicator, a text caption and a selection highlight.
 * Setting the image source turns the indicator on, and the image view's Success or Error events,
 * hooked in the constructor, turn it off again on the main thread. IsLoading reads that same
 * indicator, so it reports whether a load is still pending. Selection swaps the more icon for the
 * highlighter layout and frame.
 */
using FFImageLoading.Work;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration.WindowsSpecific;
using Dorbelia;

namespace Dorbelia.CustomView
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AttachmentCell : ContentView
    {
        private string _attachmentImage;
        private string _attachmentText;
        private bool _isSelected;

        public AttachmentCell()
        {
            InitializeComponent();
            this.AttachImageView.Success += (sender, e) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    LoadingIndicator.IsVisible = false;
                });
            };
            // Without this Error handler, a failed load would leave the indicator visible and
            // IsLoading returning true.
            this.AttachImageView.Error += (sender, e) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    LoadingIndicator.IsVisible = false;
                });
            };
        }

        public string AttachmentImage
        {
            get { return _attachmentImage; }
            set
            {
                _attachmentImage = value;
                LoadingIndicator.IsVisible = true;
                AttachImageView.Source = _attachmentImage;
            }
        }

        /// <summary>
        /// Returns true from an AttachmentImage assignment until Success or Error hides the
        /// indicator.
        /// </summary>
        public bool IsLoading()
        {
            return LoadingIndicator.IsVisible;
        }

        public string AttachmentText
        {
            get { return _attachmentText; }
            set
            {
                _attachmentText = value;
                AttachTextView.Text = _attachmentText;
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            // Setting true shows the highlighter layout and frame and hides MoreIcon, while
            // setting false does the reverse.
            set
            {
                //We'll Show/Hide highlighter image
                MoreIcon.IsVisible = !value;
                HighLighterLayout.IsVisible = value;
                HighlighterFrame.IsVisible = value;
                _isSelected = value;
            }
        }
    }
}
