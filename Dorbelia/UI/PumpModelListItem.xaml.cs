/*
 * Builds a list cell from its XAML layout and, on Windows only, sizes the select image to 16 by
 * 16.
 */
using SharePointREST;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Dorbelia.Translations;
using Dorbelia.Utils;
using static Dorbelia.Utils.UIUtils;

namespace Dorbelia.UI
{
    public partial class PumpModelListItem : ViewCell
    {
	    public PumpModelListItem ()
	    {
		    InitializeComponent ();
		    // This must follow InitializeComponent, which creates SelectImageView from the XAML.
		    if (UIUtils.IsWindows)
		    {
			    this.SelectImageView.WidthRequest = 16;
                this.SelectImageView.HeightRequest = 16;
            }
		    
		}
	}
}
