namespace Dorbelia.Api
{
    /// <summary>
    /// Titles of the SharePoint lists that hold complaints and their documents.
    /// </summary>
    public static class ListNames
    {
        public const string Camplaints = "Complaint";
        public const string CampaintDocs = "Complaint Documents";
    }
}
