/*
 * Return key kinds that a custom entry can show.
 */
namespace Dorbelia.CustomView
{
    public enum CustomReturnType
    {
        Go,
        Next,
        Done,
        Send,
        Search,
    }
}
