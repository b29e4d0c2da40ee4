/*
 * Which side of requests a browse view lists; CUSTOMER aliases Customer.
 */
namespace Dorbelia.Pages.RSEPage
{
    public enum BrowseRequestType
    {
        Customer,
        Distributor,
        CUSTOMER = Customer,
    }
}
