/*
 * Holds the high-priority flag for one complaint item and the id, name and role of whoever
 * escalated it.
 */
namespace Dorbelia.Model
{
    public class ComplaintPriority
    {
        public string ComplaintID { get; set; }
        public int ComplaintItemIDId { get; set; }
        public bool HighPriority { get; set; }
        public int HighPriorityEscalatedById { get; set; }
        public string HighPriorityEscalatedByName { get; set; }
        public string HighPriorityEscalatedByRole { get; set; }
    }
}
