/*
 * Declares a contract of two parameterless methods that each return a string.
 */
namespace Dorbelia.IoC
{
    public interface XStrings
    {
        string BuildName();
        string BuildNameFull();
    }
}
