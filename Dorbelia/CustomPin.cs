/*
 * Wraps a Forms map Pin with a distributor ID, a URL and a three-state availability flag, where
 * null is distinct from true and false; Id defaults to "x".
 */
using Xamarin.Forms.Maps;

namespace Dorbelia
{
    public class CustomPin
    {
        public CustomPin()
        {
           
        }

        public string Id { get; set; } = "x";

        public Pin Pin { get; set; }
        public int DistributorID { get; set; }

        public string Url { get; set; }

        public bool? IsAvailabe { get; set; }
    }
}
