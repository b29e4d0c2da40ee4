/*
 * How a service visit is classed: installation, warranty, or beyond warranty.
 */
namespace Dorbelia.Model
{
    public enum ServiceNature
    {
        Installation,
        Warranty,
        Beyond_Warranty
    }
}
