/*
 * Visual state options for a request list cell.
 */
namespace Dorbelia.Cell
{
    public enum CellType
    {
        NORMAL,
        RATED,
        RESOLVED,
        ACTIVE,
        ESCALATED
    }
}
