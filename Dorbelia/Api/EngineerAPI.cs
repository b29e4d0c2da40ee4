/*
 * Expertise pairs each value stored on the SharePoint side with a localized display label, and
 * EngineerAPI reads and writes the "Service Engineer" list for registration checks, login,
 * listings and profile updates. Most reads pass an OData filter string to GenericListAPI.QueryList
 * or GetOne, while Create, Login and the updates call SharePointClient directly and build their
 * own result. The listing methods that scope results to a distributor read
 * SessionManager.CurrentUser, so a user must be signed in before they run. QueryEmail,
 * QueryMobileNumber, ValidateUser and Login double each single quote in caller text, which is the
 * OData escape inside a quoted string literal.
 */
using DorbeLia.API;
using Dorbelia.Api;
using Dorbelia.Session;
using Dorbelia.Translations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharePointREST.Client;
using SharePointRESTConsole.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Utils;
namespace DorbeLia.Api
{
    /// <summary>
    /// Closed set of exactly two instances built by the private constructor; All holds them in the
    /// order whose labels GetList returns.
    /// </summary>
    public sealed class Expertise
    {
        public static Expertise DOMESTIC = new Expertise("Domestic (Residential)", AppStrings.Expert_Domestic);
        public static Expertise OTHERS = new Expertise("Others", AppStrings.Expert_Others);

        public static List<Expertise> All = new List<Expertise> { DOMESTIC, OTHERS};

        public String SPName { get; set; }
        public String DisplayName { get; set; }

        private Expertise(String spName, String displayName)
        {
            this.SPName = spName;
            this.DisplayName = displayName;
        }

        /// <summary>
        /// Overloads rather than overrides Equals: it compares only SPName, ordinally and
        /// case-sensitively, and two nulls count as equal.
        /// </summary>
        public bool Equals(String spName)
        {
            return String.Equals(this.SPName, spName);
        }

        /// <summary>
        /// Maps a label back to its instance; First throws InvalidOperationException when no label
        /// matches exactly.
        /// </summary>
        public static Expertise AsExpertise(String displayName)
        {
            return Expertise.All.Where(e => e.DisplayName.Equals(displayName)).First();
        }

        public static String[] GetList()
        {
            return All.Select(e => e.DisplayName).ToArray();
        }

        public static Expertise FindExpertise(MachineType machine)
        {
            if (machine.Equals("Domestic (Residential)"))
                return DOMESTIC;
            else 
                return OTHERS;
        }

        /// <summary>
        /// Any value other than exactly "Domestic (Residential)" falls to OTHERS, so "domestic
        /// (residential)" yields "Others"; a null machine throws on the Equals call.
        /// </summary>
        public static String FindExpertise(String machine)
        {
            if (machine.Equals("Domestic (Residential)"))
                return DOMESTIC.SPName;
            else 
                return OTHERS.SPName;
        }
    }
    public static class EngineerAPI
    {
        public static async Task<WebResponse> Create(ServiceEngineer engineer, String password)
        {
            var response = new WebResponse();

            var parameters = new Dictionary<string, string>();
            // The password is passed to BuildListItem as an extra field alongside the engineer
            // object.
            parameters.Add("Password", password);

            var postdata = JSONHelper.BuildListItem("ServiceEngineer", engineer, parameters);
            var httpResponse = await SharePointClient.Post("Service Engineer", postdata,true);
            // A null reply is reported as an internal error; a non-success status returns the
            // response without a message or data being set here.
            if (httpResponse == null)
            {
                response.Code = WebResponse.CODE_FAILURE;
                response.Message = AppStrings.ResponseInternalError;
                return response;
            }
            if (httpResponse.IsSuccessStatusCode)
            {
                response.Message = "Engineer created successfully";
                var content = await httpResponse.Content.ReadAsStringAsync();
                
                JObject jsonResponse = JObject.Parse(content);

                // Data carries the new item's Id, read from the reply body, as a string.
                response.Data = jsonResponse["Id"].ToString();
            }
            return response;
        }

        public static async Task<WebResponse> QueryEmail(String email)
        {
            // Doubling quotes keeps the value inside the literal, so a'b becomes a''b; a null
            // email gives an empty literal.
            var response = await GenericListAPI.QueryList<ServiceEngineer>("Service Engineer", $"Email eq '{email?.Replace("'", "''")}'");
            if (response.IsSuccess)
            {
                var list = response.Data as List<ServiceEngineer>;
                // Verified means no engineer has this email yet; one or more matches give
                // NotVerified, and a failed query gives ServerError.
                response.VerificationStatus = (list.Count == 0) ? VerificationStatus.Verified : VerificationStatus.NotVerified;
            }
            else
            {
                response.VerificationStatus = VerificationStatus.ServerError;
            }
            return response;
        }

        public static async Task<WebResponse> QueryMobileNumber(String mobilenumber)
        {
            // Same rule as QueryEmail, keyed on MobileNumber.
            var response = await GenericListAPI.QueryList<ServiceEngineer>("Service Engineer", $"MobileNumber eq '{mobilenumber?.Replace("'", "''")}'");
            if (response.IsSuccess)
            {
                var list = response.Data as List<ServiceEngineer>;
                response.VerificationStatus = (list.Count == 0) ? VerificationStatus.Verified : VerificationStatus.NotVerified;
            }
            else
            {
                response.VerificationStatus = VerificationStatus.ServerError;
            }
            return response;
        }

        public static async Task<WebResponse> ValidateUser(String mobilenumber)
        {
            var response = await GenericListAPI.QueryList<ServiceEngineer>("Service Engineer", $"MobileNumber eq '{mobilenumber?.Replace("'", "''")}'");
            if (response.IsSuccess)
            {
                var list = response.Data as List<ServiceEngineer>;
                // Data becomes true only when the number is unused; a failed query also yields
                // false, so callers must check IsSuccess to tell a taken number from an error.
                response.Data = (list.Count == 0);
                return response;
            }
            else
            {
                response.Data = false;
                return response;
            }
        }

        public static async Task<ServiceEngineer> Login(String mobile, String password)
        {
            // Both values are escaped as in QueryEmail and must match on the same item.
            var query = $"MobileNumber eq '{mobile?.Replace("'", "''")}' and Password eq '{password?.Replace("'", "''")}'";
            var httpResponse = await SharePointClient.Get("Service Engineer", query);
            if (httpResponse.IsSuccessStatusCode == false)
            {
                Logger.WriteLine("Server Error");
                return null;
            }
            
            var content = await httpResponse.Content.ReadAsStringAsync();
            var jsonResponse = JObject.Parse(content);

            var values = jsonResponse["value"];

            var engineer = values.ToObject<List<ServiceEngineer>>();
            // Zero matches and more than one match are both treated as a failed login and return
            // null.
            if (engineer.Count != 1)
            {
                Logger.WriteLine("Engineer incorrect username-password");
                return null;
            }

            Logger.WriteLine("Welcome " + engineer.First().First_Name);
            return engineer.First();
        }

        public static async Task<WebResponse> DeactivateEngineer(String seID)
        {
            // Only Is_Active is placed in the body, so the item is switched off rather than
            // deleted; a null reply counts as failure.
            String Data = JSONHelper.BuildListItem("ServiceEngineer", new { Is_Active = false });
            var httpResponse = await SharePointClient.UpdateItem("Service Engineer", seID, Data, "*");
            return new WebResponse() { Code = (httpResponse != null && httpResponse.IsSuccessStatusCode) ? WebResponse.CODE_SUCCESS : WebResponse.CODE_FAILURE };
        }

        public static async Task<WebResponse> GetMyServiceEngineers()
        {
            var response = new WebResponse();
            // Filters to active engineers whose distributor is the signed-in user and drops the
            // user's own record by mobile number; ordering options follow the filter after an
            // ampersand in the same string.
            var query = $"DistributorIDId eq {SessionManager.CurrentUser.ID} and Is_Active eq '1' and MobileNumber ne '{SessionManager.CurrentUser.MobileNumber}'&$orderby=IsAvailable desc&$orderby=First_Name";
    
            return await GenericListAPI.QueryList<ServiceEngineer>("Service Engineer", query);
        }
        public static async Task<WebResponse> QueryEnginnerList(String query)
        {
            var response = new WebResponse();

            return await GenericListAPI.QueryList<ServiceEngineer>("Service Engineer", query);
        }
        public static async Task<WebResponse> GetMyActiveServiceEngineers()
        {
            var response = new WebResponse();
            // Like GetMyServiceEngineers, but also requires IsAvailable and orders by first name
            // only.
            var query = $"DistributorIDId eq {SessionManager.CurrentUser.ID} and Is_Active eq '1' and MobileNumber ne {SessionManager.CurrentUser.MobileNumber} and IsAvailable eq '1'&$orderby=First_Name";
            
            return await GenericListAPI.QueryList<ServiceEngineer>("Service Engineer", query);
        }

        public static async Task<WebResponse> GetByID(int id)
        {
            var query = $"Id eq {id}";
            // The Id filter selects a single item, so it is fetched through GetOne.
            return await GenericListAPI.GetOne<ServiceEngineer>("Service Engineer", query);
        }

        public static async Task<WebResponse> GetActiveServiceEngineer(int userId, string mobileNumber)
        {
            var response = new WebResponse();
            // Takes the distributor and mobile number from the caller instead of the session.
            var query = $"DistributorIDId eq {userId} and Is_Active eq '1' and MobileNumber eq {mobileNumber}";
            return await GenericListAPI.QueryList<ServiceEngineer>("Service Engineer", query);
        }
    

        public static async Task<WebResponse> UpdateProfile(ServiceEngineer engineer)
        {
            var json=JSONHelper.BuildSPObject("ServiceEngineer", engineer);
            // The item is addressed by engineer.Id in the UpdateItem call, so the Id key is
            // removed from the body.
            json.Remove("Id");
            var data = json.ToString();

            var httpResponse = await SharePointClient.UpdateItem("Service Engineer", engineer.Id, data, "*");

            var response = new WebResponse();
            response.Code = (httpResponse != null && httpResponse.IsSuccessStatusCode) ? WebResponse.CODE_SUCCESS : WebResponse.CODE_FAILURE;

            if (response.IsSuccess)
            {
                // On success the item is read back, so Data holds the saved engineer; int.Parse
                // throws if Id is not numeric, and a failure returns only the failure code.
                response= await EngineerAPI.GetByID(int.Parse(engineer.Id));
            }
            return response;
        }
    }
}
