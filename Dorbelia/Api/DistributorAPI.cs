/*
 * Reads and writes distributor records in two SharePoint lists, the distributor list and its SAP
 * list, by building OData filter strings and passing them to SharePointClient or to the
 * GenericListAPI and SharePointBroker wrappers. Several methods read SessionManager.CurrentUser,
 * so a signed-in user must be set before they run. MapServicePartnerToManagement also updates that
 * user and saves it. Text placed inside quotes goes through EscapeODataValue, and numbers spliced
 * in without quotes are checked first with IsDigits. Results come back as plain lists (null on
 * HTTP failure) or as WebResponse objects that carry a code, data and a VerificationStatus.
 */
using DorbeLia.API;
using Dorbelia;
using Dorbelia.Model;
using Dorbelia.Session;
using Dorbelia.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharePointREST.Client;
using SharePointREST.List;

using SharePointRESTConsole.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms.Maps;

using SPQuery = SharePointREST.Client.SPQuery;
using WebResponse = Dorbelia.Api.WebResponse;
using VerificationStatus = Dorbelia.Api.VerificationStatus;

namespace DorbeLia.Api
{
    public static class DistributorAPI
    {

		/// <summary>
		/// These are the list titles given to every SharePoint call; the SAP list holds the records
		/// that new partners are checked against.
		/// </summary>
		static string DISTRIBUTORS_TABLE = "Distributors";
		static string DISTRIBUTORS_SAP_TABLE = "Distributor SAP";

		/// <summary>
		/// Describes an expansion of the RSEID lookup that brings back the listed columns of the
		/// linked record.
		/// </summary>
		static ExpandableItem X_RSE = new ExpandableItem("RSEID").AddColumns("Id", "MobileNumber", "RSEName", "ProfilePicture", "RegionID");


        /// <summary>
        /// This is the default half-width, in degrees, of the latitude/longitude box that
        /// GetActiveASPs searches around a position; 0.2 gives a square 0.4 degrees wide.
        /// </summary>
        const double DISTRIBUTOR_PROXIMITY = 0.2;

		/// <summary>
		/// Doubles single quotes so a value can sit inside an OData string literal: O'Neil becomes
		/// O''Neil. A null value stays null, and interpolation turns it into empty text.
		/// </summary>
		static string EscapeODataValue(string value)
		{
			return value?.Replace("'", "''");
		}

		/// <summary>
		/// Returns true only for a non-empty string of ASCII digits 0-9, so "98 76", "-1" or "" are
		/// rejected. Callers use it before they splice a value into a filter without quotes.
		/// </summary>
		static bool IsDigits(string value)
		{
			return !string.IsNullOrEmpty(value) && value.All(c => c >= '0' && c <= '9');
		}

		/// <summary>
		/// Fetches up to 5000 distributors that have an RSE lookup set and are not inactive, in one
		/// request with no paging. Returns null when there is no response or the status is not a
		/// success.
		/// </summary>
		public static async Task<List<Distributor>> GetAllDistributors()
		{
			var filter = "RSEIDId ne null and Is_Active ne 0";

			var Query = new SPQuery { Filter = filter, Top = 5000 };
			HttpResponseMessage Response = await SharePointClient.Get(DISTRIBUTORS_TABLE, Query);

			if (Response == null || !Response.IsSuccessStatusCode)
				return null;

			string Response_COntent = await Response.Content.ReadAsStringAsync();
			// The OData JSON wraps the rows in a "value" array, which is mapped straight to
			// Distributor objects.
			var Distributors = JObject.Parse(Response_COntent)["value"].ToObject<List<Distributor>>();

			return Distributors;
		}

		/// <summary>
		/// Copies the reporting manager from the current user's SAP record onto their distributor
		/// item. It returns early when no user is signed in or when ReportingFK is already set. The
		/// SAP row is matched on country and mobile number. The country comes from the session or,
		/// if that is missing, from the user's own distributor row. Missing data or a failed update
		/// ends the method silently and leaves the session unchanged.
		/// </summary>
		public static async Task MapServicePartnerToManagement()
		{
			var currentUser = SessionManager.CurrentUser;
			if (currentUser == null)
				return;

			if (currentUser.ReportingFK != null)
				return;

			var countryName = currentUser.CountryName;
			if(countryName == null)
			{
				var response = await SharePointBroker.QueryList<Distributor>(
					new SPQuery()
					{
						Filter = $"Id eq '{currentUser.ID}'",
						Top = 1
					});

				// First is null when no row matched, so a user with no distributor row is skipped.
				var distributor = response.First;
				if (distributor == null)
					return;
				countryName = distributor.CountryName;
			}

			// The number is converted with the invariant culture and must be all digits, because
			// the filter below compares it as a bare number without quotes.
			var mobileNumber = Convert.ToString(currentUser.MobileNumber, CultureInfo.InvariantCulture);
			if (!IsDigits(mobileNumber))
				return;

			var sapQuery = new SPQuery()
			{
				Filter = $"CountryName eq '{EscapeODataValue(countryName)}' and MobileNumber eq {mobileNumber}",
				Top = 1
			};

			var sapResponse = await SharePointBroker.QueryList<DistributorSAP>(sapQuery);

			if (sapResponse.IsSuccess && !sapResponse.IsEmpty)
			{
				// An update happens only when the matched SAP row names a reporting manager;
				// otherwise nothing is written.
				if (sapResponse.First.ReportingToId != null)
				{
					var sap = sapResponse.First;

					string JSON = SharePointRESTConsole.Utils.JSONHelper.BuildListItem(
                        DISTRIBUTORS_TABLE,
                        new
                        {
                            ReportingToId = sap.ReportingToId
                        });

					var updateResponse = await SharePointClient.UpdateItem(DISTRIBUTORS_TABLE, currentUser.ID, JSON, "*");
					if (updateResponse == null || !updateResponse.IsSuccessStatusCode)
						return;

					// The session is changed and saved only after the server accepts the update.
					// After a failed update ReportingFK stays null, so the next call tries the
					// mapping again.
					SessionManager.CurrentUser.ReportingFK = sap.ReportingToId;
					SessionManager.CurrentUser.CountryName = countryName;
					SessionManager.SaveCurrentUser();
				}
			}


		}

        /// <summary>
        /// Searches active distributors whose name, or whose contact person's first or last name,
        /// contains the trimmed text, sorted by name. For null, empty or whitespace-only text the
        /// filter stays null, so the request goes out with no filter at all. Returns null on a
        /// non-success status.
        /// </summary>
        public static async Task<List<Distributor>> GetFilteredDistributors(string searchText)
        {
            if (searchText != null)
                searchText = searchText.Trim();

            string filter = null;
            if (!string.IsNullOrEmpty(searchText))
            {
                var escapedText = EscapeODataValue(searchText);
                // substringof is the OData v2 "contains" test. The three or-terms are in
                // parentheses so that the Is_Active condition applies to all of them.
                filter = $"(substringof('{escapedText}',DistributorName) or substringof('{escapedText}',ContactPersonFirstName) or substringof('{escapedText}',ContactPersonLastName)) and Is_Active ne 0";
            }

			var Query = 
				new SPQuery 
				{ 
					Filter = filter,
					OrderBy = new[] { "DistributorName" }
				};
			HttpResponseMessage Response = await SharePointClient.Get(DISTRIBUTORS_TABLE, Query);

			if (!Response.IsSuccessStatusCode)
				return null;

            string Response_COntent = await Response.Content.ReadAsStringAsync();
            var Distributors = JObject.Parse(Response_COntent)["value"].ToObject<List<Distributor>>();
            return Distributors;
        }


		/// <summary>
		/// Finds distributors with the given expertise and Is_Active equal to '1', sorted by name.
		/// When the position is not LocationUtil.EMPTY_POSITION, the search is limited to a square
		/// around it. A null proximity falls back to DISTRIBUTOR_PROXIMITY. Returns null on a
		/// non-success status.
		/// </summary>
		public static async Task<List<Distributor>> GetActiveASPs(Expertise expertise, Position position, double? proximity)
		{
            var filter = $"Expertise eq '{expertise.SPName}' and  Is_Active eq '1'";

            if (proximity == null)
                proximity = DISTRIBUTOR_PROXIMITY;

			if(position != LocationUtil.EMPTY_POSITION)
			{
				// Invariant formatting keeps a dot as the decimal separator whatever the device
				// culture is. For example, latitude 10 with proximity 0.5 gives "Latitude ge 9.5
				// and Latitude le 10.5".
				filter += FormattableString.Invariant($" and Latitude ge {position.Latitude - proximity} and Latitude le {position.Latitude + proximity} and ")
							+ FormattableString.Invariant($"Longitude ge {position.Longitude - proximity} and Longitude le {position.Longitude + proximity}");
			}


			var Query = 
                new SPQuery 
                { 
					Filter = filter,
					OrderBy = new[] { "DistributorName" }
				};
			HttpResponseMessage Response = await SharePointClient.Get(DISTRIBUTORS_TABLE, Query);

			if (!Response.IsSuccessStatusCode)
				return null;

            string Response_COntent = await Response.Content.ReadAsStringAsync();
            var Distributors = JObject.Parse(Response_COntent)["value"].ToObject<List<Distributor>>();
            return Distributors;
		}

		
		/// <summary>
		/// Runs the query on the Complaint list and returns the distributor id of the first row. It
		/// returns -1 when the call fails, no rows come back, or that row has no distributor. The
		/// caller's sort order decides which row is first.
		/// </summary>
		private static async Task<int> GetLastDistributorID(SPQuery query)
		{
			int distributorID = -1;
			var enquiriesWebResponse = await GenericListAPI.QueryList<Complaint>("Complaint", query);

			if (enquiriesWebResponse.IsSuccess)
			{
				var lastComplaints = enquiriesWebResponse.Data as List<Complaint>;
				if (lastComplaints != null && lastComplaints.Count > 0)
				{
					distributorID = lastComplaints[0].DistributorIDId ?? -1;
				}
			}

			return distributorID;
		}


		/// <summary>
		/// Finds the distributor from the current user's most recently modified complaint for this
		/// customer-and-product id. If no such distributor is found, it loads the item whose id is
		/// distId instead. Returns null when cpId is null.
		/// </summary>
		public static async Task<WebResponse> GetLastKnownDistributor(int? cpId, int? distId)
		{
			if (cpId == null)
				return null;

			int distributorID = -1;
			var currentUser = SessionManager.CurrentUser;
			var filter = $"CustomerIdId eq {currentUser.ID}";

			if (cpId != null)
				filter += $" and CustomerAndProductIdId eq {cpId}";
			else filter += " and CustomerAndProductIdId eq null";

			// Sorting by Modified descending with Top 1 means GetLastDistributorID sees only the
			// newest complaint.
			var query = new SPQuery { Filter = filter, OrderBy = new[] { "Modified desc" }, Top = 1 };

			distributorID = await GetLastDistributorID(query);


			if(distributorID != -1)
			{
				var distributorResponse = await DorbeLia.API.GenericListAPI.GetOne<Distributor>
					(
						DISTRIBUTORS_TABLE,
						new SPQuery
						{
							Filter = $"Id eq {distributorID}",
							Top = 1
						}
					);

				return distributorResponse;
			}
		
			return await DorbeLia.API.GenericListAPI.GetOne<Distributor>
				(
					DISTRIBUTORS_TABLE,
						new SPQuery
						{
							Filter = $"Id eq {distId}",
							Top = 1
						}
				);
		}

		/// <summary>
		/// Searches the current user's own distributors (those whose RSEIDId equals the user's ID),
		/// 15 rows per page, sorted by name. By default it matches the name. A keyword of digits
		/// exactly Constants.MOBILE_NO_MIN long is matched against ContactNumber instead, and an
		/// email-shaped keyword is matched against Email.
		/// </summary>
		public static async Task<WebResponse> BrowseDistributors(string keyword)
		{
			var rseId = SessionManager.CurrentUser.ID;
			var escapedKeyword = EscapeODataValue(keyword);
            var filter = $"RSEIDId eq {rseId} and substringof('{escapedKeyword}',DistributorName)";
            if (CommonUtils.IsNumber(keyword) && keyword.Length == Constants.MOBILE_NO_MIN)
                filter = $"RSEIDId eq {rseId} and substringof('{escapedKeyword}',ContactNumber)";
            else if (CommonUtils.IsEmailAddress(keyword))
                filter = $"RSEIDId eq {rseId} and substringof('{escapedKeyword}',Email)";

            return await GenericListAPI.QueryList<Distributor>("Distributors",
													new SPQuery
													{ 
														Filter = filter, 
														Top = 15,
														OrderBy = new string[] { "DistributorName asc" }
													});
		}

		/// <summary>
		/// Runs a prepared next-page query through SPQuery.NextQuery on the distributor list,
		/// instead of building a filter.
		/// </summary>
		public static async Task<WebResponse> ExecuteNextReqest(string nextQuery)
        {
            return await GenericListAPI.QueryList<Distributor>("Distributors",
                new SPQuery
                {
                    NextQuery = nextQuery
                });
        }


		/// <summary>
		/// Checks whether the SAP id or the mobile number is already used by a distributor.
		/// Verified means no row has this SAPID, ContactNumber or MobileNumber; NotVerified means
		/// at least one does. A failed request, a null body or any exception gives ServerError.
		/// </summary>
		public static async Task<VerificationStatus> VerifyDistributor(string mobileNo, string SAPID)
		{
			try
			{
                
                string filter = $"SAPID eq '{EscapeODataValue(SAPID)}' or ContactNumber eq '{EscapeODataValue(mobileNo)}' or MobileNumber eq '{EscapeODataValue(mobileNo)}'";
    

				HttpResponseMessage Response
					= await SharePointClient.Get(DISTRIBUTORS_TABLE, filter);

				if (!Response.IsSuccessStatusCode)
					return VerificationStatus.ServerError;

				string Response_COntent = await Response.Content.ReadAsStringAsync();
				if (Response_COntent == null)
					return VerificationStatus.ServerError;

				var data = JObject.Parse(Response_COntent);
				var knownCPs = data["value"].ToObject<List<Distributor>>();
				// Verified needs a non-null, empty list; a null "value" array falls through to
				// NotVerified.
				if (knownCPs != null && knownCPs.Count == 0)
					return VerificationStatus.Verified;

				return VerificationStatus.NotVerified;

			}
            catch
            {
                return VerificationStatus.ServerError;
            }
        }

		/// <summary>
		/// Checks a new partner against its SAP record. ContactDorbelia when the record lacks
		/// required details, Verified when mobile and country both match, otherwise NotVerified.
		/// Zero or several records give NotVerified.
		/// </summary>
		public static async Task<WebResponse> VerifyDistributorSAP(string sapId, string mobileNumber, string countryName)
		{
			WebResponse response = new WebResponse();
			try
			{
				string filter = $"SAPID eq '{EscapeODataValue(sapId)}'";

				HttpResponseMessage Response
					= await SharePointClient.Get(DISTRIBUTORS_SAP_TABLE, filter);

				if (!Response.IsSuccessStatusCode)
				{
					response.VerificationStatus = VerificationStatus.ServerError;
					return response;
				}
					

				string Response_COntent = await Response.Content.ReadAsStringAsync();
				if (Response_COntent == null)
				{
                    response.VerificationStatus = VerificationStatus.ServerError;
					return response;
				}
					

				var data = JObject.Parse(Response_COntent);
				var knownCPs = data["value"].ToObject<List<DistributorSAP>>();
				if (knownCPs != null && knownCPs.Count == 1)
				{
					var resp = knownCPs.First();
					
					// A record counts as complete only when it has an RSE id above zero, partner
					// roles, a mobile number, at least one expertise, a well-formed trimmed email
					// and an ISSE value.
					var totalDetails = resp.RSEIDId != null && resp.RSEIDId > 0 && resp.PartnerRoles != null && !string.IsNullOrEmpty(resp.MobileNumber)
						&& resp.Expertise != null && resp.Expertise.Length > 0 && resp.Email != null && resp.Email.Trim().Length > 0
						&& resp.Email.Trim().IsEmailAddress() && resp.ISSE != null;

					// Data is set before the status, so the caller gets the record in all three
					// outcomes.
					response.Data = resp;
					if (!totalDetails)
						response.VerificationStatus = VerificationStatus.ContactDorbelia;
					else if (mobileNumber.Equals(resp.MobileNumber) && countryName.Equals(resp.CountryName))
						response.VerificationStatus = VerificationStatus.Verified;
					else 
						response.VerificationStatus = VerificationStatus.NotVerified;

					return response;
				}

				response.VerificationStatus = VerificationStatus.NotVerified;
                return response;

			}
			catch
			{
                response.VerificationStatus = VerificationStatus.ServerError;
                return response;
            }
		}

		/// <summary>
		/// Creates a distributor item and returns its new Id as an int in Data. A null response
		/// gives CODE_FAILURE with the internal-error text. A non-success status gives CODE_FAILURE
		/// with the status code in the message.
		/// </summary>
		public static async Task<WebResponse> PostDistributor(Distributor distributor)
		{
			var response = new WebResponse();

			var distributorJSONObject = SharePointRESTConsole.Utils.JSONHelper.BuildSPObject(DISTRIBUTORS_TABLE, distributor);

			// The Expertise value made by BuildSPObject is removed and added again as the output
			// of SPStringCollection, built from the distributor's expertise values.
			distributorJSONObject.Remove("Expertise");
			var expertiseArray = SharePointRESTConsole.Utils.JSONHelper.SPStringCollection(distributor.Expertise);
			distributorJSONObject.Add("Expertise", expertiseArray);
			string j = distributorJSONObject.ToString();

			var Response =
				await SharePointClient.Post(DISTRIBUTORS_TABLE, j, true);

			if (Response == null)
			{
				response.Code = WebResponse.CODE_FAILURE;
				response.Message = Dorbelia.Translations.AppStrings.ResponseInternalError;
			}
			else
			if (Response.IsSuccessStatusCode)
			{
				response.Message = "Service Partner added successfully";

				var response_content = await Response.Content.ReadAsStringAsync();
				var obj = JObject.Parse(response_content);
				// The Id of the created item is read from the response body and parsed to int.
				var Id = obj["Id"].ToString();

                response.Data = int.Parse(Id);
			}
			else
			{
				response.Code = WebResponse.CODE_FAILURE;
				response.Message = "Error Code: " + Response.StatusCode.ToString();

			}

			return response;
		}

        /// <summary>
        /// Writes the distributor's fields to its item. On success it reads the item again with
        /// GetDistributorByID, so the caller gets the server's copy instead of the input. On
        /// failure the result holds only CODE_FAILURE.
        /// </summary>
        public static async Task<WebResponse> UpdateProfile(Distributor distributor)
        {
            string json = SharePointRESTConsole.Utils.JSONHelper.BuildListItem(DISTRIBUTORS_TABLE,
                distributor);

            HttpResponseMessage Response =
                await SharePointClient.UpdateItem(DISTRIBUTORS_TABLE, distributor.Id.ToString(), json, "*");

            WebResponse webResponse = new WebResponse();
            webResponse.Code = (Response != null && Response.IsSuccessStatusCode) ? WebResponse.CODE_SUCCESS : WebResponse.CODE_FAILURE;

            if (webResponse.IsSuccess)
            {
                webResponse = await GetDistributorByID(distributor.Id);
            }

            return webResponse;
        }


        /// <summary>
        /// Lists the active distributors of one RSE whose expertise matches the one
        /// Expertise.FindExpertise gives for machineType, sorted by name.
        /// </summary>
        public static async Task<WebResponse> PickDistributorForRSE(string RSEID, string machineType)
		{
			var expertise = Expertise.FindExpertise(machineType);
			var filter = $"RSEIDId eq '{RSEID}' and Expertise eq '{expertise}' and Is_Active ne 0";

            return await DorbeLia.API.GenericListAPI.QueryList<Distributor>(DISTRIBUTORS_TABLE,
													new SPQuery
													{
                                                        Filter = filter,
                                                        OrderBy = new[] { "DistributorName" }
													});
		}

		/// <summary>
		/// Chooses which active distributors the current user sees, based on role. An RSE sees
		/// those linked to the given RSEID. A Regional_Service_Manager sees those of every RSE in
		/// their region. Management, and any other role, sees all of them.
		/// </summary>
		public static async Task<WebResponse> GetDistributorForRSE(string RSEID)
		{
			var user = SessionManager.CurrentUser;
			string filter = "";

			SPQuery spQuery;
			switch(user.Role)
			{
				case Role.RSE:
					filter = $"RSEIDId eq '{RSEID}' and Is_Active ne 0";
					break;

				case Role.Regional_Service_Manager:
					var rseResponse = await GenericListAPI.QueryList<RSE>("RSE", 
						new SPQuery { Filter = $"RegionID eq {user.RegionID}" });

					// When the RSE lookup fails, the filter stays an empty string.
					if(rseResponse.IsSuccess)
					{
						var rseIds = (rseResponse.Data as List<RSE>).Select(rse => rse.Id).ToArray();
						// The or-terms are parenthesised so Is_Active applies to every RSE: ids 3 and 7
						// give "Is_Active ne 0 and (RSEIDId eq '3' or RSEIDId eq '7')".
						filter = $"Is_Active ne 0 and (RSEIDId eq '" + string.Join("' or RSEIDId eq '", rseIds) + "')";
					}
					break;

				case Role.Management:
				default:
					filter = $"Is_Active ne 0";
					break;
			}

			spQuery = new SPQuery { Filter = filter, OrderBy = new[] { "DistributorName" } };
			return await GenericListAPI.QueryList<Distributor>(DISTRIBUTORS_TABLE, spQuery);
		}

		public static async Task<WebResponse> GetDistributor(int distributorID)
		{
			// Goes through QueryList, so the result has list form; GetDistributorByID below uses
			// GetOne for the same filter.
			return await GenericListAPI.QueryList<Distributor>(DISTRIBUTORS_TABLE, $"Id eq {distributorID}");
		}

		public static async Task<WebResponse> GetDistributorByID(int id)
		{
			return await GenericListAPI.GetOne<Distributor>(DISTRIBUTORS_TABLE, $"Id eq {id}");
		}

		public static async Task<WebResponse> QueryList(string query)
		{
			// Passes a filter string built by the caller through unchanged.
			return await GenericListAPI.QueryList<Distributor>(DISTRIBUTORS_TABLE, query);
		}

		/// <summary>
		/// Verified (free) when the SAP list lacks this mobile number; input that is not all digits gives
		/// ServerError with no request sent.
		/// </summary>
		public static async Task<WebResponse> QueryMobileOnSAP(string mobile)
		{
			if (!IsDigits(mobile))
			{
				return new WebResponse { VerificationStatus = VerificationStatus.ServerError };
			}

			// The number is compared without quotes; the IsDigits check above makes sure it is a
			// bare number.
			string filter = $"MobileNumber eq {mobile}";

			var response = await GenericListAPI.QueryList<SAPEntry>(DISTRIBUTORS_SAP_TABLE, filter);
			if (response.IsSuccess)
			{
				var sapEntryList = response.Data as List<SAPEntry>;
				// Any matching row means the number is already taken.
				response.VerificationStatus = sapEntryList.Count == 0 ? 
					VerificationStatus.Verified : VerificationStatus.NotVerified;
			}
			else
			{
				response.VerificationStatus = VerificationStatus.ServerError;
			}
			return response;
		}

		/// <summary>
		/// Verified (free) when no SAP entry has this exact email.
		/// </summary>
		public static async Task<WebResponse> QueryEmailOnSAP(string email)
		{
			// Only an exact string match in OData counts; the email is escaped for the quoted
			// literal.
			string filter = $"Email eq '{EscapeODataValue(email)}'";

			var response = await GenericListAPI.QueryList<SAPEntry>(DISTRIBUTORS_SAP_TABLE, filter);
			if (response.IsSuccess)
			{
				var sapEntryList = response.Data as List<SAPEntry>;
				response.VerificationStatus = sapEntryList.Count == 0 ?
                    VerificationStatus.Verified : VerificationStatus.NotVerified;
			}
			else
			{
				response.VerificationStatus = VerificationStatus.ServerError;
			}
			return response;
		}
	}
}
