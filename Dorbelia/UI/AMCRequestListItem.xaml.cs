/*
 * Code-behind whose constructor builds this view from its build-time-compiled XAML markup.
 */
using Xamarin.Forms.Xaml;

namespace Dorbelia.UI{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AMCRequestListItem{
        public AMCRequestListItem() {
            // Must run first, before any XAML-declared element is touched.
            InitializeComponent();
        }
    }
}
