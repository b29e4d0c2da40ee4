/*
 * Holds one city row from the list tagged City, with its state id, its etag read from the
 * odata.etag field, and its title as display text.
 */
using Newtonsoft.Json;
using SharePointREST.List;

namespace Dorbelia.Model
{
    [SPMeta("City")]
    public class City
    {
        [JsonProperty(PropertyName = "odata.etag")]
        public string Etag { get; set; }
        public int Id { get; set; }
        public string Title { get; set; }
        public int StateId { get; set; }

        public override string ToString()
        {
            return Title;
        }
    }
}
