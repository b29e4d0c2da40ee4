/*
 * A ViewCell whose content comes from its paired XAML, compiled at build time.
 */
using Dorbelia.Model;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProductListItem : ViewCell
    {
        public ProductListItem()
        {
            // Builds the XAML-defined view and assigns any named elements.
            InitializeComponent();
        }
    }
}
