/*
 * A Country record tagged through SPMeta, whose Etag is read from the JSON key odata.etag.
 */
namespace Dorbelia.Model
{
    using Newtonsoft.Json;

    using SharePointREST.List;

    [SPMeta("Country")]
    public class CountryItem
    {
        [JsonProperty(PropertyName = "odata.etag")]
        public string Etag { get; set; }

        public int Id { get; set; }

        public string Title { get; set; }
    }
}
