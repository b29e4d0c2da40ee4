/*
 * Xamarin.Forms content page whose code-behind adds nothing beyond construction.
 */
using Xamarin.Forms;

namespace Dorbelia.Pages
{
	public partial class NotImplementedPage : ContentPage
	{
		public NotImplementedPage()
		{
			// Builds the page's controls from its XAML markup.
			InitializeComponent();
		}
	}
}
