/*
 * Subclasses Picker with an empty constructor and adds no members or behaviour of its own.
 */
using Xamarin.Forms;

namespace Dorbelia
{
    public class FeedbackPicker : Picker
    {
        public FeedbackPicker()
        {

        }
    }
}
