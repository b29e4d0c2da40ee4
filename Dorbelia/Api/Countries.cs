/*
 * Countries the app knows, numbered from zero in listed order.
 */
namespace Dorbelia.Utils
{
    public enum Countries
    {
        Bangladesh,Nepal,Maldives,Bhutan,India
    }
}
