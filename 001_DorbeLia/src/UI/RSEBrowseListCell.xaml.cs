namespace Dorbelia.UI
{
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    [XamlFilePath("UI\\RSEBrowseListCell.xaml")]
    public partial class RSEBrowseListCell : ViewCell
    {
        public RSEBrowseListCell()

        {
            // Loads the XAML layout; its StaticResource keys must exist or this throws.
            InitializeComponent();
        }

    }
}
