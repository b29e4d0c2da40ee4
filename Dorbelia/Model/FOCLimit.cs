/*
 * One approval-matrix row that pairs an approver role and a service nature with an optional Min
 * and Max.
 */
namespace Dorbelia.Model
{
    using SharePointREST.List;
    [SPMeta("Foc Approval Matrix")]
    public class FOCLimit
    {
        public int Id { get; set; }

        public int? Min { get; set; }

        public int? Max { get; set; }

        public string ApproverRole { get; set; }

        public string ServiceNature { get; set; }
    }
}
