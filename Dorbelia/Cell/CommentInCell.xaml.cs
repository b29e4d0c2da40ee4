/*
 * A list cell whose layout is declared in its XAML markup, compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.Cell {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CommentInCell : ViewCell {
        public CommentInCell() {
            // Builds the XAML-declared views; without this call the cell shows nothing.
            InitializeComponent();
        }
    }
}
