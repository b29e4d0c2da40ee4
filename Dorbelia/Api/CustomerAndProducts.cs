/*
 * Models one record of the Customer And Products list. Each record links a customer and a product
 * and holds purchase details: invoice, seller, identification and location. Lookup targets are
 * stored as ids, and the ProductId dictionary carries the product's name and code when a query
 * expands that lookup. ProductName and ProductCodes return an explicitly set value first and
 * otherwise read that dictionary.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Dorbelia.Api
{
    public class CustomerAndProducts
    {
        /// <summary>
        /// Gets or sets the Id.
        /// </summary>
        public int? Id { get; set; }

        public int? CustomerIdId { get; set; }

        public int? ProductIdId { get; set; }

        public int? ProductStatID { get; set; }

		public int? ProductCode { get; set; }

        public double? Latitude { get; set; }

        public double? Longitude { get; set; }

        public string ImagePath { get; set; }
        public string IdentificationType { get; set; }
        public string IdentificationNumber { get; set; }
        public string PurchasedFrom { get; set; }
        public string InvoiceNo { get; set; }
        public DateTime? DateOfPurchase { get; set; }

        public DateTime Created { get; set; }

		/// <summary>
		/// Filled only when the ProductId lookup is expanded. It is read by key, so a dictionary
		/// without "ProductName" or "ProductCode" makes the matching getter throw
		/// KeyNotFoundException.
		/// </summary>
		public Dictionary<string, string> ProductId { get; set; }
        public int? PurchasedFromServicePartnerIDId { get; set; }

		[JsonIgnore]
        private string product_name;
		[JsonIgnore]
		private string product_code;
        public string ProductName 
        {
            get
            {
                if (product_name != null)
                {
                    return product_name;
                }
                else 
                {
                    // With neither a set value nor an expanded lookup, the getter returns null.
                    if (ProductId != null)
                    {
                        return ProductId["ProductName"];
                    }
                    return null;
                }
            }

            set { product_name = value; } 
        }

        /// <summary>
        /// Distinct from the nullable int ProductCode above; this one is the product's code as
        /// text.
        /// </summary>
        public string ProductCodes
        {
            get
            {
                if (product_code != null)
                {
                    return product_code;
                }
                else
                {
                    if (ProductId != null)
                    {
                        return ProductId["ProductCode"];
                    }

                    return null;
                }
            }

            set { product_code = value; }
        }
    }
}
