/*
 * Stores a header text, text colour and indicator colour in backing fields, and each setter copies
 * its value straight onto HeaderLabel or IndicatorView, which InitializeComponent builds from the
 * XAML.
 */
using Xamarin.Forms;

namespace Dorbelia.CustomView {
    public partial class TabView : ContentView {
        string _headerText;
        Color _indicatorColor;
        Color _headerTextColor;

        public TabView ()
		{
			// This must run before any property is set, because every setter writes to HeaderLabel
			// or IndicatorView.
			InitializeComponent ();
		}


        public string HeaderText {
            get => _headerText;
            set {
                _headerText = value;
                HeaderLabel.Text = _headerText;
            }
        }

        public Color IndicatorColor {
            get => _indicatorColor;
            set {
                _indicatorColor = value;
                // The indicator's colour is shown through its background.
                IndicatorView.BackgroundColor = _indicatorColor;
            }
        }

        public Color HeaderTextColor {
            get => _headerTextColor;
            set {
                _headerTextColor = value;
                HeaderLabel.TextColor = _headerTextColor;
            }
        }
    }
}
