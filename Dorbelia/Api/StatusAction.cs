/*
 * Action codes that name each kind of step in a request's life, from creation through assignment,
 * quotes, holds and FOC to closure.
 */
namespace Dorbelia.Model
{
    public static class StatusAction
    {
        public const string Created = "Created";
        public const string DtAssign = "DtAssign";
        public const string SeFwd = "SeFwd";
        public const string DistFwd = "DistFwd";
        public const string SEStart = "SEStart";
        public const string QuoteSent = "Quote";
        /// <summary>
        /// The value of QuoteSent is just "Quote"; compare against the constant, not against the
        /// member name.
        /// </summary>
        public const string QuoteReject = "QuoteReject";
        public const string QuoteAccept = "QuoteAccept";
        public const string Resolved = "Resolved";
        public const string DistResolved = "DistResolved";
        public const string SystemClose = "SystemClose";
        public const string IdleClose = "IdleClose";
        public const string RSEClose = "RSEClose";
        public const string RSMClose = "RSMClose";
        public const string RSEAssign = "RSEAssign";
        public const string RSEAssignToSelf = "RSEAssignToSelf";
        /// <summary>
        /// The only code that contains a space.
        /// </summary>
        public const string MgmtAssignToRSE = "RSE Reassign";
        public const string TeleClosure = "TeleClosure";
        public const string Escalated = "Escalated";
        public const string OnHold = "OnHold";
        public const string DistHold = "DistHold";
        public const string SEHold = "SEHold";
        /// <summary>
        /// The unhold codes use a lower-case h, unlike the OnHold, DistHold and SEHold codes.
        /// </summary>
        public const string DistUnHold = "DistUnhold";
        public const string SEUnHold = "SEUnhold";
        public const string FOCPromoted = "FOCPromoted";
        /// <summary>
        /// Several FOC codes carry an ending that their member names lack, such as "FOCAccepted"
        /// and "FOCRaised"; FOCReject does not.
        /// </summary>
        public const string FOCAccept = "FOCAccepted";
        public const string FOCReject = "FOCReject";
        public const string FOCRaise = "FOCRaised";
        public const string FOCUpdate = "FOCUpdated";
        public const string HighPriority = "HighPriority";
        public const string UpdatedUsageType = "UpdatedUsageType";
        public const string UpdatedRequestType = "UpdatedRequestType";
        public const string ExpertiseReassign = "ExpertiseReassign";
        /// <summary>
        /// The value is shortened to "ExpertiseAutoModify".
        /// </summary>
        public const string ExpertiseAutoModified = "ExpertiseAutoModify";
        public const string DistributorAutoReAssign = "DistributorAutoReassign";
        public const string RSEAutoReassign = "RSEAutoReassign";
        public const string SEVisit = "SEVisit";
    }
}
