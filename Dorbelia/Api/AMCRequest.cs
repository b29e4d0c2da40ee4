namespace Dorbelia.Api
{
    /// <summary>
    /// An AMC request row as listed, flattened from ExpandedAMCRequest and its product.
    /// </summary>
    public class AMCRequest
    {
        public int? Id { get; set; }
        public string Title { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public int Quantity { get; set; }
        public string Description { get; set; }
    }
}
