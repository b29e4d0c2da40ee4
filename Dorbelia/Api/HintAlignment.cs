/*
 * Horizontal placement of an entry's hint text: left, center or right.
 */
namespace Dorbelia
{
    public enum HintAlignment
    {
        Left,
        Center,
        Right
    }
}
