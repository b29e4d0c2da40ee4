/*
 * Exposes app colors as static fields. Most are read from the application's resource dictionary by
 * key and cast to Color. The static initializers run the first time the class is touched, so
 * Application.Current must already exist and its Resources must hold every listed key. A missing
 * key makes the dictionary indexer throw, and a non-Color value fails the cast, so type
 * initialization fails either way.
 */
using Xamarin.Forms;

namespace Dorbelia.Res
{
    public sealed class XColor
    {
        /// <summary>
        /// Instances carry no state, because every member is static.
        /// </summary>
        public XColor()
        {
        }

        /// <summary>
        /// The resource key here is "DetailsBg", which differs from the field name.
        /// </summary>
        public static Color DetailBg = (Color)Application.Current.Resources["DetailsBg"];
        public static Color PanelBg = (Color)Application.Current.Resources["PanelBg"];
        public static Color SubHeading = (Color)Application.Current.Resources["SubHeading"];
        public static Color LineColor = (Color)Application.Current.Resources["LineColor"];
        public static Color AssignButton = (Color)Application.Current.Resources["AssignButton"];
        public static Color ErrorColor = (Color)Application.Current.Resources["ErrorColor"];
        public static Color SuccessColor = (Color)Application.Current.Resources["SuccessColor"];
        public static Color EditorBackground = (Color)Application.Current.Resources["EditorBackground"];
        public static Color BarBackroundColor = (Color)Application.Current.Resources["BarBackroundColor"];
        public static Color OptionDisableStateColor = (Color)Application.Current.Resources["OptionDisableStateColor"];
        /// <summary>
        /// The resource key is "dorbelia_blue", which differs from the field name.
        /// </summary>
        public static Color DorbeliaBlueColor = (Color)Application.Current.Resources["dorbelia_blue"];
        /// <summary>
        /// Built from a fixed hex string rather than looked up, so it depends on no resource key.
        /// </summary>
        public static Color PlaceHolderColor = Color.FromHex("c7c7c7");
        /// <summary>
        /// Each status field reads a key made of the status word followed by "Color", not the field
        /// name; for example, StatusAssigned reads "AssignedColor".
        /// </summary>
        public static Color StatusAssigned = (Color) Application.Current.Resources["AssignedColor"];
        public static Color StatusResolved = (Color) Application.Current.Resources["ResolvedColor"];
        public static Color StatusHold = (Color)Application.Current.Resources["HoldColor"];
        public static Color StatusInProgress = (Color)Application.Current.Resources["InProgressColor"];
        public static Color StatusWronglyAssigned = (Color)Application.Current.Resources["WronglyAssignedColor"];
        public static Color StatusClosed = (Color)Application.Current.Resources["ClosedColor"];
        public static Color StatusConfirmation = (Color)Application.Current.Resources["ConfirmationColor"];
        /// <summary>
        /// Like PlaceHolderColor, this is fixed from hex instead of coming from the resource
        /// dictionary.
        /// </summary>
        public static Color QuotePickerBg = Color.FromHex("16578d");

        /// <summary>
        /// Internal rather than public, so only this assembly can read it; its key is "btn_bg".
        /// </summary>
        internal static Color ButtonBg = (Color)Application.Current.Resources["btn_bg"];
    }
}
