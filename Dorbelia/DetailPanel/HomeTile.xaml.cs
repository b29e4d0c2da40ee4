/*
 * Shows one dashboard tile with a name and icon taken from a SummaryItem, a tap action, and a
 * count that is fetched asynchronously. Summary must be assigned before Refresh is called, because
 * Refresh queries with Summary.Query. The spinner built in the constructor stays visible while the
 * count loads.
 */
using Dorbelia.ViewModel;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.DetailPanel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomeTile : ContentView
    {
     
        SummaryItem _summary;
        public SummaryItem Summary
        {
            get { return _summary; }
            set
            {
                _summary = value;
                // Reads value directly, so assigning null throws here after the field has already
                // been set.
                TileTitle.Text = value.Name;
                TileImage.Source = value.Icon;
            }
        }

        public Action Clicked
        {
            set
            {
                // Each assignment adds another single-tap recognizer, so actions assigned earlier
                // keep firing too.
                TileParent.GestureRecognizers.Add(new TapGestureRecognizer()
                {
                    NumberOfTapsRequired = 1,
                    Command = new Command(value)
                });
            }
        }

        public HomeTile()
        {
            InitializeComponent();

            // On UWP the image gets a fixed 100 by 100 size, while other platforms keep the XAML
            // sizing.
            if(Device.RuntimePlatform==Device.UWP)
            {
                TileImage.HeightRequest = 100;
                TileImage.WidthRequest = 100;
            }
           
            LoadingIndicator.Children.Add(new ActivityIndicator
            {
                WidthRequest = Res.Dimen.TileLoaderSize,
                HeightRequest = Res.Dimen.TileLoaderSize,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.Center,
                BackgroundColor = Color.Transparent,
                Color = Color.White,
                IsRunning = true
            });
        }

        public async Task Refresh()
        {
            LoadingIndicator.IsVisible = true;
            var count = await DorbeLia.API.ComplaintAPI.GetCount2(Summary.Query);
            // A negative count, such as -1, leaves the previously shown text unchanged.
            if (count >= 0)
            {
                TileCount.Text = count.ToString();
            }
          
            LoadingIndicator.IsVisible = false;
        }
    }
}
