using SharePointREST.List;

namespace Dorbelia.Model
{
    /// <summary>
    /// SharePoint "State" list item, looked up by its country.
    /// </summary>
    [SPMeta("State")]
    public class State
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public int CountryId { get; set; }
    }
}
