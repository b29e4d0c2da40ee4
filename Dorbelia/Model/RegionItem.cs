/*
 * A Region record whose Country is filled outside JSON. ToString gives "X - Y" for Country X and
 * Region Y.
 */
namespace Dorbelia.Model
{
    using Newtonsoft.Json;

    using SharePointREST.List;
    [SPMeta("Region")]
    public class RegionItem
    {
        public int Id { get; set; }

        public string Region { get; set; }

        [JsonIgnore]
        public string Country { get; set; }
        public override string ToString()
        {
            return Country + " - " + Region;
        }
    }
}
