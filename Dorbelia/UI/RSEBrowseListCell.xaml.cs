/*
 * Defines a Xamarin.Forms list cell whose content is loaded from paired XAML markup.
 */
namespace Dorbelia.UI
{
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    public partial class RSEBrowseListCell : ViewCell
    {
        public RSEBrowseListCell()

        {
            // Builds the XAML-declared views; before this runs, they don't exist.
            InitializeComponent();
        }

    }
}
