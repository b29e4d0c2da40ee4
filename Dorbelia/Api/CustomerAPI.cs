/*
 * Reads and writes records of the SharePoint list named Customer: login, search, paging, checks
 * that a mobile number or email is unused, profile updates, creation and filling in missing
 * coordinates. Every value quoted as a string literal in a filter first passes through
 * EscapeLiteral. Reads either call SharePointClient directly and parse the "value" array, or go
 * through GenericListAPI, which returns a WebResponse. Writes build their body with JSONHelper so
 * the list-item type metadata is attached.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Dorbelia;
using Dorbelia.Api;
using DorbeLia.API;
using Newtonsoft.Json.Linq;
using SharePointREST.Client;
using SharePointRESTConsole.Utils;
using Utils;

namespace DorbeLia.Api
{
	public class CustomerAPI
	{
		static string CUSTOMER_TABLE = "Customer";

		/// <summary>
		/// Doubles each single quote so the value cannot end the quoted OData literal early, e.g.
		/// O'Neil becomes O''Neil; null stays null and interpolates as empty text.
		/// </summary>
		static string EscapeLiteral(string value)
		{
			return value?.Replace("'", "''");
		}

		/// <summary>
		/// Matches mobile number and password in one filter and returns the customer only when
		/// exactly one record matches and it is not marked inactive. A non-success status, zero
		/// matches or duplicate matches all yield null.
		/// </summary>
		public static async Task<Customer> Login(string mobileNo, string password)
		{
			string filter1 = $"MobileNumber eq '{EscapeLiteral(mobileNo)}' and Password eq '{EscapeLiteral(password)}'";


			Logger.WriteLine("Query> MobileNumber eq '" + mobileNo + "'");
			var response = await SharePointClient.Get(CUSTOMER_TABLE, filter1);

			if (!response.IsSuccessStatusCode)
			{
				Logger.WriteLine("Server Error");
				return null;
			}

			string result = await response.Content.ReadAsStringAsync();
			var email = JObject.Parse(result);

			var records = email["value"].ToObject<System.Collections.Generic.List<Customer>>();

			if (records == null || records.Count != 1)
			{
				Logger.WriteLine("Customer validation failed");
				return null;
			}


			var customer = records.First();
			Logger.WriteLine("\n\n" + customer.First_Name + " " + customer.LastName + "\t" + customer.MobileNumber + "\t" + customer.Is_Active + "\t" + customer.REGNStatus);

			// Only an explicit false blocks login; a null Is_Active is not equal to false, so that
			// customer is returned.
			if (customer.Is_Active == false)
			{
				Logger.WriteLine("Profile pending activation");
				return null;
			}
			return customer;
		}

		/// <summary>
		/// Searches by mobile number when CommonUtils.IsNumber accepts the keyword and its length
		/// equals Constants.MOBILE_NO_MIN, by Email when it looks like an address, otherwise by
		/// substring of first or last name. Returns at most 15 results, sorted by first name.
		/// </summary>
		public static async Task<WebResponse> BrowseCustomers(string keyword)
		{
			string safeKeyword = EscapeLiteral(keyword);
			string filter1 = "substringof('" + safeKeyword + "',First_Name) or substringof('" + safeKeyword + "',LastName)";
			if (CommonUtils.IsNumber(keyword) && keyword.Length == Dorbelia.Utils.Constants.MOBILE_NO_MIN)
			{
				filter1 = "substringof('" + safeKeyword + "',MobileNumber)";
			}
			else if (CommonUtils.IsEmailAddress(keyword))
			{
				filter1 = "substringof('" + safeKeyword + "',Email)";
			}
				 
			return await GenericListAPI.QueryList<Customer>(CUSTOMER_TABLE, new SPQuery
			{
				Filter = filter1,
				Top = 15,
				OrderBy = new string[] { "First_Name asc" }
			});
		}

		/// <summary>
		/// Sends only the NextQuery value from an earlier result, so no filter, size or order is
		/// set here.
		/// </summary>
		public static async Task<WebResponse> ExecuteNextReqest(string nextQuery)
		{
			return await GenericListAPI.QueryList<Customer>(CUSTOMER_TABLE, new SPQuery { NextQuery = nextQuery });
		}

		/// <summary>
		/// Verified means no record has this mobile number and NotVerified means one or more do.
		/// ServerError covers both a non-success status and any thrown exception.
		/// </summary>
		public static async Task<VerificationStatus> VerifyCustomer(string mobileNumber)
		{
			try
			{
				string filter1 = $"MobileNumber eq '{EscapeLiteral(mobileNumber)}'";

				var response = await SharePointClient.Get(CUSTOMER_TABLE, filter1);

				if (!response.IsSuccessStatusCode)
				{
					Logger.WriteLine("Server Error");
					return VerificationStatus.ServerError;
				}

				string result = await response.Content.ReadAsStringAsync();
				var email = JObject.Parse(result);

				var records = email["value"].ToObject<System.Collections.Generic.List<Customer>>();

				if (records == null || records.Count == 0)
				{
					return VerificationStatus.Verified;
				}

				return VerificationStatus.NotVerified;
			}
			catch (Exception ex)
			{
				Logger.WriteLine("Network error " + ex.Message);
				return VerificationStatus.ServerError;
			}
		}

		/// <summary>
		/// Sends every non-null field as an update of the item with customer.Id. Id is removed from
		/// the body because the item is already identified by the id argument. A null response
		/// counts as failure.
		/// </summary>
		public static async Task<WebResponse> UpdateProfile(Customer customer)
		{
			var obj = JSONHelper.BuildSPObject(CUSTOMER_TABLE, customer);
			obj.Remove("Id");
			string json = obj.ToString();

			var response = await SharePointClient.UpdateItem(CUSTOMER_TABLE, customer.Id.ToString(), json, "*");
		
			return new WebResponse{ Code = (response != null && response.IsSuccessStatusCode) ? WebResponse.CODE_SUCCESS : WebResponse.CODE_FAILURE };
		}

		/// <summary>
		/// On success, Data holds the created customer parsed from the response body. A failed
		/// status or any exception sets Code to failure instead of throwing.
		/// </summary>
		public static async Task<WebResponse> PostCustomer(Customer customer)
		{
			var response = new WebResponse();
			try
			{
				var json = JSONHelper.BuildListItem(CUSTOMER_TABLE, customer);
				var wr = await SharePointClient.Post(CUSTOMER_TABLE, json, true);

				if (wr.IsSuccessStatusCode)
				{
					var text = await wr.Content?.ReadAsStringAsync();
					response.Data = JObject.Parse(text).ToObject<Customer>();
				}
				else
				{
					response.Code = WebResponse.CODE_FAILURE;
				}
				return response;
			}
			catch (Exception ex)
			{
				Logger.WriteLine("Network error " + ex.Message);
				response.Code = WebResponse.CODE_FAILURE;
				return response;
			}
		}

		/// <summary>
		/// Verified means no record has this email yet; a failed query sets ServerError.
		/// </summary>
		public static async Task<WebResponse> QueryEmail(string email)
		{
			var response = await GenericListAPI.QueryList<Customer>(CUSTOMER_TABLE, $"Email eq '{EscapeLiteral(email)}'");

			if (response.IsSuccess)
			{
				var list = response.Data as System.Collections.Generic.List<Customer>;
				response.VerificationStatus = list.Count == 0 ? VerificationStatus.Verified : VerificationStatus.NotVerified;
			}
			else
			{
				response.VerificationStatus = VerificationStatus.ServerError;
			}
			return response;
		}


		public static async Task<WebResponse> QueryMobileNumber(string mobile)
		{
			var response = await GenericListAPI.QueryList<Customer>(CUSTOMER_TABLE, $"MobileNumber eq '{EscapeLiteral(mobile)}'");

			if (response.IsSuccess)
			{
				var list = response.Data as System.Collections.Generic.List<Customer>;
				response.VerificationStatus = list.Count == 0 ? VerificationStatus.Verified : VerificationStatus.NotVerified;
			}
			else
			{
				response.VerificationStatus = VerificationStatus.ServerError;
			}
			return response;
		}

		public static async Task<WebResponse> GetCustomerByID(int id)
		{
			return await GenericListAPI.GetOne<Customer>(CUSTOMER_TABLE, $"Id eq {id}");
		}

		/// <summary>
		/// Passes the filter text unchanged, so callers must escape any literals themselves.
		/// </summary>
		public static async Task<WebResponse> QueryList(string query)
		{
			return await GenericListAPI.GetOne<Customer>(CUSTOMER_TABLE, query);
		}

		/// <summary>
		/// Reports success only when the customer is found, at least one coordinate is missing and
		/// the update succeeds. A customer that already has both coordinates leaves the result at
		/// failure. Int32.Parse throws on a non-numeric customerId, and that exception is not
		/// caught here.
		/// </summary>
		public static async Task<WebResponse> UpdateLatLongIfNotAvailable(string customerId, double latitude, double longitude)
		{
			var response = new WebResponse();
			response.Code = WebResponse.CODE_FAILURE;
			var wr = await GetCustomerByID(Int32.Parse(customerId));
			if (wr.IsSuccess && wr.Data != null)
			{
				var customer = wr.Data as Customer;
				if (customer.Latitude == null || customer.Longitude == null)
				{
					// The body carries only the two coordinates; no other column values are sent.
					dynamic delta = new { Latitude = latitude, Longitude = longitude };
					var json = JSONHelper.BuildListItem(CUSTOMER_TABLE, delta);
					Logger.WriteLine("Delta => " + json);
					var post = await SharePointClient.UpdateItem(CUSTOMER_TABLE, customerId, json);

					if (post != null && post.IsSuccessStatusCode)
					{
						customer.Latitude = latitude;
						customer.Longitude = longitude;
						response.Data = customer;
						response.Code = WebResponse.CODE_SUCCESS;
					}
				}
			}
			return response;
		}
	}
}
