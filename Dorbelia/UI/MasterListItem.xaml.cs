/*
 * A list cell whose layout comes from compiled XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MasterListItem : ViewCell
    {
        public MasterListItem()
        {
            // Builds the views declared in the XAML; without this call the cell stays empty.
            InitializeComponent();
        }
    }
}
