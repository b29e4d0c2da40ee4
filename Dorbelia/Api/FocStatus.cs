/*
 * FOC request states; the Description attribute holds each label, so ACCEPTED reads "Approved".
 */
using System.ComponentModel;

namespace Dorbelia.Api
{
    public enum FOCStatus
    {
        [Description("Pending")]
        PENDING,
        [Description("Rejected")]
        REJECTED,
        [Description("Approved")]
        ACCEPTED,
    }
}
