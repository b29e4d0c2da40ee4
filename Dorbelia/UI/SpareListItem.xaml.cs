/*
 * A XAML-compiled list cell that shrinks its selection image to 16 by 16 on Windows.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Dorbelia.Utils;

namespace Dorbelia.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SpareListItem : ViewCell
    {
        public SpareListItem()
        {
            // Runs first so SelectImageView exists before it is resized.
            InitializeComponent();

            if (UIUtils.IsWindows)
            {
                SelectImageView.WidthRequest = 16;
                SelectImageView.HeightRequest = 16;
            }
        }
    }
}
