/*
 * Extends Picker with a hint alignment, a hint colour that is transparent by default, and a
 * show-as-label flag, and only stores them.
 */
using Xamarin.Forms;

namespace Dorbelia
{
   public class CustomPicker : Picker
    {
        public HintAlignment HintAlignment { get; set; }

        public Color HintColor { get; set; } = Color.Transparent;
        public bool ShowAsLabel { get; set; }
    }
}
