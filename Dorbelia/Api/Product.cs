using SharePointREST.List;

namespace Dorbelia.Api
{
    /// <summary>
    /// Maps to the "Products" list.
    /// </summary>
    [SPMeta("Products")]
    public class Product
	{
		/// <summary>
		/// Gets or sets the Product's Id.
		/// </summary>
		public int? Id { get; set; }

        /// <summary>
        /// Gets or sets the Product's Name
        /// </summary>
        public string ProductName { get; set; }
        /// <summary>
        /// Gets or sets the Product's Code
        /// </summary>
        public string ProductCode { get; set; }

        /// <summary>
        /// The list's Title column, which GetAllProducts sorts and filters on.
        /// </summary>
        public string Title { get; set; }

    }
}
