/*
 * An FOC record tagged through SPMeta. It holds the request, its cost and its status, plus one
 * approver id, status and comments for each stage: Dorbelia engineer, L1, L2, L3, MD and CFO.
 */
namespace Dorbelia.Model
{
    using Newtonsoft.Json;

    using SharePointREST.List;

    [SPMeta("FOC")]
    public class FOC
    {
        /// <summary>
        /// These are public fields, not properties, and Newtonsoft.Json still serializes them by
        /// default.
        /// </summary>
        public int? ComplaintItemIDId;
        public int FOCRequestedById;
        public string CurrentApprover, FOCRequestedByUser;
        public int? DorbeliaEngineerId, L1ApproverId, L2ApproverId, L3ApproverId, MDId, CFOId;
        public string DorbeliaEngineerStatus, DorbeliaEngineerComments,
            L1Status, L1Comments,
            L2Status, L2Comments,
            L3Status, L3Comments,
            MDStatus, MDComments,
            CFOStatus, CFOComments;
        public int? Revision;

        [JsonProperty(PropertyName = "odata.etag")]
        public string Etag { get; set; }

        public int Id { get; set; }

        public string FOCReason { get; set; }

        public float? FOCCost { get; set; }
        
        public string FOCDescription { get; set; }
        
        public string FOCApprovalStatus { get; set; }

        public string ApprovalComments { get; set;  }
    }
}
