namespace Dorbelia.Pages.RSEPage
{
    /// <summary>
    /// Customer or service partner found by an RSE browse search.
    /// </summary>
    public class RSEBrowseListItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string SAPID { get; set; }
        public string Role { get; set; }
    }
}
