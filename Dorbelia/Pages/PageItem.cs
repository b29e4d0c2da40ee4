using System;

namespace Dorbelia.Pages
{
    /// <summary>
    /// Drawer entry: opens PageType, or runs Action when PageType is null.
    /// </summary>
    public class PageItem
    {
        public string Title { get; set; }
        public string Icon { get; set; }
        public string Tag { get; set; }
        public Type PageType { get; set; }
        public NavAction Action { get; set; }
    }
}
