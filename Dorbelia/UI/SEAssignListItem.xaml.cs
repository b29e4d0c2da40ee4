/*
 * A list row cell that loads its XAML layout and, on Windows only, shrinks the selection image to
 * 16 by 16.
 */
using Xamarin.Forms;
using Dorbelia.Utils;

namespace Dorbelia.UI
{
    public partial class SEAssignListItem : ViewCell
    {
        public SEAssignListItem()
        {
            // This must run first, because SelectImageView is only created when the XAML loads.
            InitializeComponent();

            if(UIUtils.IsWindows)
            {
                SelectImageView.WidthRequest = 16;
                SelectImageView.HeightRequest = 16;
            }
        }
    }
}
