/*
 * Loading and result states a page tracks, including error and empty.
 */
namespace Dorbelia.Pages.RSEPage
{
    public enum PageState
    {
        Loading, AsyncLoading, Completed, Error, NeedRefresh, Empty,
        Initial, None, Complete
    }
}
