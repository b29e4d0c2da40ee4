/*
 * Issues and checks one-time codes for password resets across several user roles, each kept in its
 * own SharePoint list. GenerateOTP looks the user up in the list for their role by mobile number,
 * country and email. When that lookup succeeds, it writes a request holding a four-digit code and
 * the found item id to the "Password Reset Request" list. ResetPassword later reads that list for
 * the same mobile number, role and optional email, newest first, and accepts only the newest code.
 * It then writes the encrypted password to the user's item and issues a delete for each request
 * read. GenerateOTP must run before ResetPassword, and both must use the same role strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DorbeLia.Api;
using SharePointRESTConsole.Utils;
using DorbeLia.API;
using SharePointREST.Client;
using Dorbelia.Model;

namespace Dorbelia.Api
{
    public static class OTPAPI
    {
        /// <summary>
        /// One shared cryptographic generator serves every call to NextOTP; it is created once,
        /// when the class is first used.
        /// </summary>
        private static readonly RandomNumberGenerator OTPGenerator = RandomNumberGenerator.Create();

        /// <summary>
        /// Returns a value in [min, max): four random bytes become an unsigned integer, and its
        /// remainder by the range width is added to min. With min 1000 and max 9999 the remainder
        /// lies in 0..8998, giving 1000..9998, so every code has exactly four digits.
        /// </summary>
        private static int NextOTP(int min, int max)
        {
            byte[] bytes = new byte[4];
            OTPGenerator.GetBytes(bytes);
            uint value = BitConverter.ToUInt32(bytes, 0);
            return (int)(min + value % (uint)(max - min));
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted OData filter literal; for
        /// example O'Neil becomes O''Neil. Null passes through as null, which string concatenation
        /// below turns into an empty literal.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Looks the user up in the list for role and, if found, stores a fresh code request and
        /// returns it in Data. NotVerified means no matching user or an unlisted role; ServerError
        /// means storing the request failed.
        /// </summary>
        public static async Task<WebResponse> GenerateOTP(string role, string email, string mobile, string country)
        {
            WebResponse response = null;

            // -1 means no user was found. It stays -1 for any role the switch does not list and
            // for a lookup that fails.
            int userID = -1;

            switch (role)
            {
                case "Customer":
                    {
                        // Only customers may match without an email: a blank email drops the Email
                        // clause instead of matching an empty value.
                        string email_filter = String.IsNullOrWhiteSpace(email) ? "" : " and Email eq '" + EscapeFilterValue(email) + "'";
                        
                        string query = "MobileNumber eq '" + EscapeFilterValue(mobile) + "' and CountryName eq '" + EscapeFilterValue(country) + "'" + email_filter;
                        response = await GenericListAPI.GetOne<DorbeLia.Api.Customer>("Customer", new SPQuery {  Filter = query });
                        
                        if (response.IsSuccess)
                            userID = (response.Data as DorbeLia.Api.Customer).Id;
                    }

                    break;
                case "Service Engineer":
                    {
                        string query = "MobileNumber eq '" + EscapeFilterValue(mobile) + "' and CountryName eq '" + EscapeFilterValue(country) + "' and Email eq '" + EscapeFilterValue(email) + "'";
                        response = await GenericListAPI.GetOne<DorbeLia.Api.ServiceEngineer>("Service Engineer", new SPQuery{ Filter = query });
                        // Service engineer ids are strings in this model, so they are parsed to
                        // int for UserID.
                        if (response.IsSuccess)
                            userID = int.Parse((response.Data as DorbeLia.Api.ServiceEngineer).Id);
                    }

                    break;
                case "Distributor":
                    {
                        string query = "MobileNumber eq '" + EscapeFilterValue(mobile) + "' and CountryName eq '" + EscapeFilterValue(country) + "' and Email eq '" + EscapeFilterValue(email) + "'";
                        response = await GenericListAPI.GetOne<Dorbelia.Model.Distributor>("Distributors", new SPQuery { Filter = query });
                        if (response.IsSuccess)
                            userID = (response.Data as Dorbelia.Model.Distributor).Id;
                    }

                    break;

                case "Management":
                    {
                        string query = "MobileNumber eq '" + EscapeFilterValue(mobile) + "' and CountryName eq '" + EscapeFilterValue(country) + "' and Email eq '" + EscapeFilterValue(email) + "'";
                        response = await GenericListAPI.GetOne<Dorbelia.Model.Management>("Management", new SPQuery { Filter = query });
                        if (response.IsSuccess)
                            userID = (response.Data as Dorbelia.Model.Management).Id;
                    }

                    break;
                case "Regional Service Engineer":
                    {
                        string query = "MobileNumber eq '" + EscapeFilterValue(mobile) + "' and CountryName eq '" + EscapeFilterValue(country) + "' and Email eq '" + EscapeFilterValue(email) + "'";
                        response = await GenericListAPI.GetOne<Dorbelia.Model.RSE>("RSE", new SPQuery { Filter = query });
                        if (response.IsSuccess)
                            userID = (response.Data as Dorbelia.Model.RSE).Id;
                    }

                    break;
            }

            // An unlisted role leaves response null, so a failure response is created here for the
            // status to be set on.
            if (response == null)
                response = new WebResponse { Code = WebResponse.CODE_FAILURE };

            if (!response.IsSuccess || userID == -1)
            {
                response.VerificationStatus = VerificationStatus.NotVerified;
                return response;
            }

            // ResetPassword later finds this request by mobile number, role and email, and uses
            // UserID to choose which list item to update.
            OTPRequest otp = new OTPRequest
            {
                Login_Roles = role,
                MobileNumber = mobile,
                Email = email,
                OTP = NextOTP(1000, 9999).ToString(),
                UserID = userID,
                CountryName = country
            };

            string data = JSONHelper.BuildListItem("PasswordResetRequest", otp);

            System.Net.Http.HttpResponseMessage result = await SharePointClient.Post("Password Reset Request", data);

            // On success the user-lookup response is reused: its Code stays as returned by the
            // lookup, and Data is replaced with the request, code included.
            if (result.IsSuccessStatusCode)
            {
                response.Data = otp;
                return response;
            }

            response.Code = WebResponse.CODE_FAILURE;
            response.VerificationStatus = VerificationStatus.ServerError;

            return response;
        }

        

        /// <summary>
        /// Turns "Service Engineer" into "Distributor" when any distributor has the same mobile
        /// number and country. Every other role, and a failed or empty query, returns userRole
        /// unchanged.
        /// </summary>
        internal static async Task<String> GetUpdatedRoleAsync(String userRole, String  MobileNumber, string country)
        {
            if ("Service Engineer".Equals(userRole)) {
                SPQuery query = new SPQuery {   Filter = "MobileNumber eq '" + EscapeFilterValue(MobileNumber) + "' and CountryName eq '" + EscapeFilterValue(country) + "'" };

                WebResponse response = await GenericListAPI.QueryList<Dorbelia.Model.Distributor>("Distributors", query);
    
                if (response.IsSuccess)
                {
                    List<Dorbelia.Model.Distributor> distributors = (response.Data as List<Dorbelia.Model.Distributor>);
                    if(distributors != null && distributors.Count > 0)
                        return "Distributor";
                }
            }

            return userRole;
        }

        /// <summary>
        /// Checks otp against the newest stored request for the caller's mobile number, role and
        /// email, then sets the new password on the user's item. Returns NotVerified if the request
        /// list cannot be read, Mismatch or Expired if the code is not the newest, FAILURE_DEFAULT
        /// for an invalid stored id or a failed update, and the query response on success.
        /// </summary>
        public static async Task<WebResponse> ResetPassword(String otp, OTPRequest request, String password)
        {
            // Email is matched only when the request carries one, which mirrors the optional
            // customer email in GenerateOTP.
            String query = "MobileNumber eq '" + EscapeFilterValue(request.MobileNumber) + "' and Login_Roles eq '" + EscapeFilterValue(request.Login_Roles) + "'"
                + (String.IsNullOrEmpty(request.Email) ? "" : " and Email eq '"+EscapeFilterValue(request.Email)+"'");

            // Sorting by Created descending puts the latest request at index 0, and only that
            // request is allowed to match.
            WebResponse response = await GenericListAPI.QueryList<Dorbelia.Model.OTPRequest>("Password Reset Request", 
                new SPQuery {
                    Filter = query, 
                    OrderBy = new String[] { "Created desc" }
                });

            if (!response.IsSuccess)
            {
                response.VerificationStatus = VerificationStatus.NotVerified;
                return response;
            }

            List<Dorbelia.Model.OTPRequest> otps = response.Data as List<Dorbelia.Model.OTPRequest>;
            bool otpMatches = false;

            if(otps != null && otps.Count > 0)
            {
                otpMatches = otp.Equals(otps[0].OTP);
            }

            // A code equal to an older request is reported as Expired, and any other code as
            // Mismatch. With stored requests 4821 (newest) and 1375, entering 1375 gives Expired
            // and 9000 gives Mismatch.
            if (!otpMatches)
            {
                bool expired = otps.Any(r => r.OTP == otp);
                response.Code = WebResponse.CODE_FAILURE;
                response.VerificationStatus = expired ? VerificationStatus.Expired : VerificationStatus.Mismatch;
                return response;
            }


            int userId = otps[0].UserID;

           

            // Ids below 1 cannot name a list item, so no update is attempted.
            if (userId < 1)
                return WebResponse.FAILURE_DEFAULT;


            

            // Only the encrypted form is sent. Each case builds the same one-field payload but
            // uses the entity type and list for its role.
            String encryptedPassword = PasswordUtils.getEncryptedPassword(password);
            System.Net.Http.HttpResponseMessage updateResponse = null;

            switch (request.Login_Roles)
            {

                case "Customer":
                    
                    {
                        var payload = new
                        {
                            Password = encryptedPassword
                        };

                        string data = JSONHelper.BuildListItem("Customer", payload);
                        


                        updateResponse = await SharePointClient.UpdateItem("Customer", userId.ToString(), data);
                    }

                    break;
                case "Distributor":
                    {
                        var payload = new
                        {
                            Password = encryptedPassword
                        };

                        string data = JSONHelper.BuildListItem("Distributors", payload);

                        

                        updateResponse = await SharePointClient.UpdateItem("Distributors", userId.ToString(), data);
                    }
                    
                    break;

                case "Service Engineer":
                    {
                        var payload = new
                        {
                            Password = encryptedPassword
                        };

                        string data = JSONHelper.BuildListItem("ServiceEngineer", payload);

                        updateResponse = await SharePointClient.UpdateItem("Service Engineer", userId.ToString(), data);
                    }
                   
                    break;

                case "Regional Service Engineer":
                    {
                        var payload = new
                        {
                            Password = encryptedPassword
                        };

                        string data = JSONHelper.BuildListItem("RSE", payload);

                        updateResponse = await SharePointClient.UpdateItem("RSE", userId.ToString(), data);
                    }

                    break;
                // Regional Service Manager accounts live in the Management list, the same grouping
                // PeopleQuery.Add uses.
                case "Regional Service Manager":
                case "Management":
                    {
                        var payload = new
                        {
                            Password = encryptedPassword
                        };

                        string data = JSONHelper.BuildListItem("Management", payload);

                        updateResponse = await SharePointClient.UpdateItem("Management", userId.ToString(), data);
                    }
                    break;
            }

            // A null updateResponse means the role matched no case, so nothing was updated.
            if (updateResponse == null || !updateResponse.IsSuccessStatusCode)
            {
                return WebResponse.FAILURE_DEFAULT;
            }

            //delete the already existing otps so that they cannot be reused
            foreach (Dorbelia.Model.OTPRequest r in otps)
            {
                // Every request returned by the query is removed, not just the matched one, so
                // older codes for this user also stop being reported as Expired.
                SharePointREST.Client.SharePointClient.DeleteItem("Password Reset Request", r.Id);
            }

            // The query response is returned, with Data still holding the list of requests read.
            return response;
        }

       

       
    }
}
