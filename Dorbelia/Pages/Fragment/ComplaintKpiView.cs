using Dorbelia.UI;

namespace Dorbelia.Pages.Fragment
{
    /// <summary>
    /// Row modes of the complaint KPI lists.
    /// </summary>
    public static class ComplaintKpiView
    {
        public const int SE = SEComplaintListItem.MODE_DEFAULT;
    }
}
