/*
 * Builds the page from its XAML markup through InitializeComponent in the constructor.
 */
using Xamarin.Forms;

namespace Dorbelia
{
	public partial class UnifiedRegistrationScreen : ContentPage
	{
		public UnifiedRegistrationScreen ()
		{
			InitializeComponent ();
		}
	}
}
