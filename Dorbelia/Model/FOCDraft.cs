/*
 * Collects the chosen RSE, the approvers, the FOC type and the amount before a request is built,
 * then maps them to a new FOC.
 */
using Dorbelia.Api;
using Dorbelia.Utils.Extensions;

namespace Dorbelia.Model
{
    public class FOCDraft
    {
        public RSE RSE;
        public Management L1, L2, L3, MD, CFO;
        public FOCType FocType;
        public float Amount;

        /// <summary>
        /// Convert this draft into a FOC SP list item
        /// </summary>
        /// <returns>FOC object</returns>
        public FOC PrepareFOC()
        {
            // Each approver id uses ?. so a missing approver stays null. Fields not set here, such
            // as FOCReason, stay null, and FOCRequestedById stays 0.
            return new FOC
            {
                FOCApprovalStatus = FOCStatus.PENDING.SharePointName(),
                FOCCost = Amount,
                L1ApproverId = L1?.Id,
                L2ApproverId = L2?.Id,
                L3ApproverId = L3?.Id,
                DorbeliaEngineerId = RSE?.Id,
                MDId = MD?.Id,
                CFOId = CFO?.Id
            };
        }
    }
}
