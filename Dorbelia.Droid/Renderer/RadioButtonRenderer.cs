/*
 * Backs an XRadioButton with a native Android RadioButton and keeps Checked in step both ways:
 * native changes are written to the element, and element "Checked" changes are written to the
 * native control.
 */
using Android.Widget;
using Dorbelia.CustomView.RadioButton;
using Xamarin.Forms.Platform.Android;

namespace Dorbelia.Droid.Renderer
{
    public class RadioButtonRenderer : ViewRenderer<XRadioButton, RadioButton>
    {
        protected override void OnElementChanged(ElementChangedEventArgs<XRadioButton> e)
        {
            base.OnElementChanged(e);

            // The native control is created once and reused when the element is swapped; only
            // Checked and Text are copied from a new element.
            if (Control == null)
            {
                var radiobutton = new RadioButton(Context);

                radiobutton.CheckedChange += RadioButton_CheckedChange;

                SetNativeControl(radiobutton);
            }

            if (e.NewElement == null)
                return;

            Control.Checked = e.NewElement.Checked;
            Control.Text = e.NewElement.Text;
        }

        private void RadioButton_CheckedChange(object sender, RadioButton.CheckedChangeEventArgs e)
        {
            Element.Checked = Control.Checked;
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            switch (e.PropertyName)
            {
                case "Checked":
                    // Setting the native value raises CheckedChange, which writes the same value
                    // back; the loop stops because the values already match.
                    Control.Checked = Element.Checked;
                    break;
            }
        }
    }
}
