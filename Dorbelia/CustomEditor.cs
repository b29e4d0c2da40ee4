/*
 * Subclasses the Xamarin.Forms Editor with an empty constructor and adds no behaviour of its own.
 */
using Xamarin.Forms;

namespace Dorbelia
{
    public class CustomEditor : Editor
    {
        public CustomEditor()
        {
            
        }
    }

}
