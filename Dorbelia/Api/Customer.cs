/*
 * Holds one record of the Customer list as read from and written to the SharePoint REST service.
 * CustomerAPI fills it from query results, and JSONHelper turns it back into list-item JSON,
 * dropping any property left null.
 */
using System;
using Newtonsoft.Json;

namespace DorbeLia.Api
{
	public class Customer
	{
		public int Id { get; set; }
		public string First_Name { get; set; }
		public string LastName { get; set; }
		public string AddressLine1 { get; set; }
		public string AddressLine2 { get; set; }
		public string City { get; set; }
		public string Email { get; set; }
		public string State { get; set; }
		public string REGNStatus { get; set; }
		public string Pincode { get; set; }
		public bool? Is_Active { get; set; }
		public string MobileNumber { get; set; }
		public string Password { get; set; }
		public double? Latitude { get; set; }
		public double? Longitude { get; set; }
		public string CompanyName { get; set; }
		public string LocationName { get; set; }
		public string ProfilePicture { get; set; }
		public Boolean? Amc { get; set; }
		/// <summary>
		/// Built from the first and last name and marked JsonIgnore, so it is never sent as a list
		/// column.
		/// </summary>
		[JsonIgnore] public string DisplayName { get => $"{First_Name} {LastName}"; }
		public string CountryName { get; set; }
	}
}
