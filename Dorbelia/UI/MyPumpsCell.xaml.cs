/*
 * Pump list cell: the constructor stores a complaint callback and a visibility flag, builds the
 * XAML layout, then wires image-load events and a single-tap handler on the request icon. The flag
 * is applied to the icon each time the cell appears, and a tap hands the cell's current binding
 * context to the callback.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using FFImageLoading.Forms;

using Dorbelia.Utils;

namespace Dorbelia.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MyPumpsCell : ViewCell
    {
        private System.Action<Pages.SelectablePumpItem> onCreateComplaintClick;
        private bool ShowCreateComplaint;

        public MyPumpsCell(System.Action<Pages.SelectablePumpItem> onCreateComplaintClick, bool showCreateComplaint)
        {
            this.onCreateComplaintClick = onCreateComplaintClick;
            this.ShowCreateComplaint = showCreateComplaint;

            // Must run before the listener and gesture setup below, which use elements this
            // creates.
            this.InitializeComponent();

            LoadingImageListener();

            if (UIUtils.IsWindows)
            {
                SelectImageView.WidthRequest = 16;
                SelectImageView.HeightRequest = 16;
            }

            TapGestureRecognizer gesture = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(OnCreateComplaint)
            };
            CreateRequestIcon.GestureRecognizers.Add(gesture);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            CreateRequestIcon.IsVisible = ShowCreateComplaint;
        }

        void OnCreateComplaint()
        {
            // Yields null when the binding context is not a SelectablePumpItem, and the callback
            // still receives that null.
            var item = this.BindingContext as Pages.SelectablePumpItem;
            if (onCreateComplaintClick != null)
            {
                onCreateComplaintClick(item);
            }
        }

        private void LoadingImageListener()
        {
            pump_image.Success += (sender, e) => 
            {
                // Success and failure both hide the spinner, posted to the main thread so the
                // change happens on the UI thread.
                Device.BeginInvokeOnMainThread (() => 
                {
                     LoadingIndicator.IsVisible = false;
                });
            };
            pump_image.Error += (sender, e) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    LoadingIndicator.IsVisible = false;
                });
            };
        }
    }
}
