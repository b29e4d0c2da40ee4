/*
 * Which list an RSE page shows, from escalations to resolved issues.
 */
namespace Dorbelia.Pages.RSEPage
{

    public enum RSEPageMode
    {
        ESCALATION_MODE, ASSIGNED_SELF_MODE, ASSIGNED_DISTRIBUTOR_MODE, LOW_RATING_MODE, BROWSE_REQUESTS_MODE, FOC_MODE, HIGH_PRIORITY_ISSUES, SPARE_SHORTAGE_ISSUES, RESOLVED_ISSUES
    }
}
