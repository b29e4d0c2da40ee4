/*
 * A list cell whose visual content is declared in XAML compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RSEDistributorCell : ViewCell
    {
        public RSEDistributorCell()
        {
            // Builds the XAML-declared controls; without this call the cell shows nothing.
            InitializeComponent();
        }
    }
}
