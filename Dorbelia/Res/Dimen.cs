/*
 * Holds shared layout sizes. Most fields use OnIdiom, whose implicit conversion picks the desktop,
 * phone or tablet value once, when the static field is first initialized.
 */
using Dorbelia.Utils;

namespace Dorbelia.Res
{
    using Xamarin.Forms;

    public static class Dimen
    {
        public static int TileLoaderSize
        {
            get
            {
                // Evaluated on every read rather than stored: Windows gets 100 and every other
                // platform gets 50.
                return UIUtils.IsWindows ? 100 : 50;
            }
        }
        public static double ThumbnailSize = new OnIdiom<double>() { Desktop=210,Phone = 90, Tablet = 160 };
        public static int CommentBoxHeight = new OnIdiom<int>() { Desktop = 200, Phone = 300, Tablet = 300 };
        public static int CommentFooterHeight = new OnIdiom<int>() { Desktop = 210, Phone = 500, Tablet = 500 };
        public static int CommentIdleHeight = new OnIdiom<int>() { Desktop = 210, Phone = 60, Tablet = 80 };
        public static double RatingWidth = 300;
        public static double TabletContentWidth = 400;
        public static double DashboardContentWidth = 500;
        public static double TileHeight = new OnIdiom<double>() { Desktop = 230, Phone = 180, Tablet = 230 };
    }
}
