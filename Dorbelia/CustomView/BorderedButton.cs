/*
 * A Button subclass whose empty constructor adds no behavior.
 */
using Xamarin.Forms;
namespace Dorbelia.CustomView
{
    public class BorderedButton : Button
    {
        public BorderedButton()
        {
        }
    }
}
