/*
 * Code-behind for a list cell whose layout is defined in build-time compiled XAML.
 */
using Dorbelia.Config;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SpareDetailsListItem : ViewCell
    {
        public SpareDetailsListItem()
        {
            // Builds the cell's XAML-declared views; without this call the cell shows nothing.
            InitializeComponent();
        }
    }
}
