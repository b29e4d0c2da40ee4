/*
 * Keeps the signed-in user's profile row in SharePoint lists, with the list chosen by the role of
 * SessionManager.CurrentUser and the row addressed by the user's ID. UploadImage stores a picture
 * in a library, tags that library item, then writes the picture URL onto the profile through
 * UpdateProfile. SwitchAvailability and UpdateProfilePlatform also write their fields through
 * UpdateProfile. ChangePassword looks up a row that matches the mobile number and the encrypted
 * old password before UpdatePassword writes the encrypted new one. MigrateProfile fills in a
 * missing role title and saves the session user, and every value put inside a filter string passes
 * through EscapeFilterValue.
 */
using System;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using SharePointREST.Client;
using SharePointREST.Auth;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using SharePointREST.List;
using Dorbelia.Model;
using System.IO;
using Dorbelia.Session;
using SharePointRESTConsole.Utils;
using Dorbelia.Utils;
using DorbeLia.Api;
using DorbeLia.API;

namespace Dorbelia.Api
{
    public static class ProfileAPI
    {
        /// <summary>
        /// Three calls run in sequence, and Code starts as failure. It ends as success only if the
        /// upload, the library item update and the profile update all succeed, and only then does
        /// Data hold the picture URL.
        /// </summary>
        public static async Task<WebResponse> UploadImage(Stream stream, string path)
        {

            var user = SessionManager.CurrentUser;
            var userId = user.ID;
            var webresponse = new WebResponse();
            webresponse.Code = WebResponse.CODE_FAILURE;
            // The extension comes from path, not from the stream. A customer with ID 12 uploading
            // "me.png" gets "cu12-" plus the UTC timestamp plus ".png".
            var fileName = GetProfileImageName(user) + System.IO.Path.GetExtension(path);
            var result = await SharePointClient.UploadFile("User Profile Pictures", fileName, stream); ;
            if (result != null && result.IsSuccessStatusCode)
            {
                string rs = await result.Content.ReadAsStringAsync();
                // The upload reply carries the new library item's id under ListItemAllFields.Id,
                // and the metadata update below needs that id.
                string gid = JObject.Parse(rs)["ListItemAllFields"]["Id"].ToString();
                string itemBuild = JSONHelper.BuildListItem("UserProfilePictures", new
                {
                    Role = UserRoles.MyRole(),
                    UserName = userId
                });
                // The picture's library item is tagged with the uploader's role and ID. The same
                // "*" last argument is passed on every UpdateItem call in this class.
                var response = await SharePointClient.UpdateItem("User Profile Pictures", gid, itemBuild, "*");
                webresponse.Code = (response != null && response.IsSuccessStatusCode) ? WebResponse.CODE_SUCCESS : WebResponse.CODE_FAILURE;
                if (webresponse.IsSuccess)
                {
                    var profileResponse = await UpdateProfile(new
                    {
                        ProfilePicture = EndPoints.ProfileImageRoot + fileName
                    });
                    // Code is overwritten at each stage, so its final value reflects the last step
                    // that was attempted.
                    webresponse.Code = profileResponse.IsSuccess ? WebResponse.CODE_SUCCESS : WebResponse.CODE_FAILURE;
                    if (profileResponse.IsSuccess)
                    {
                        // If the profile update fails, the file is already stored in the library,
                        // but the caller gets a failure code and no URL.
                        webresponse.Data = EndPoints.ProfileImageRoot + fileName;
                    }
                }
            }
            return webresponse;

        }
        /// <summary>
        /// delta is an anonymous object whose properties become the fields written to the user's
        /// row. Roles with no case here return failure without sending any request.
        /// </summary>
        public static async Task<WebResponse> UpdateProfile(object delta)
        {
            var response = new WebResponse();
            var user = SessionManager.CurrentUser;
            var userId = user.ID;

            string list = null;
            string itemJSON = null;
            switch (user.Role)
            {
                case Role.Customer:
                    list = "Customer";
                    itemJSON = SharePointRESTConsole.Utils.JSONHelper.BuildListItem(list, delta, null);
                    break;
                case Role.Distributor:
                case Role.ASP:
                    list = "Distributors";
                    itemJSON = SharePointRESTConsole.Utils.JSONHelper.BuildListItem(list, delta, null);
                    break;
                case Role.SE:
                    list = "Service Engineer";
                    // Service engineers use the list title "Service Engineer" for the request but
                    // "ServiceEngineer" for the item JSON. Every other role uses the same string
                    // for both.
                    itemJSON = SharePointRESTConsole.Utils.JSONHelper.BuildListItem("ServiceEngineer", delta, null);
                    break;
                case Role.RSE:
                    list = "RSE";
                    itemJSON = SharePointRESTConsole.Utils.JSONHelper.BuildListItem(list, delta, null);
                    break;
                case Role.Regional_Service_Manager:
                case Role.Management:
                case Role.Team_Support:
                    list = "Management";
                    itemJSON = SharePointRESTConsole.Utils.JSONHelper.BuildListItem(list, delta, null);
                    break;
                default:
                    response.Code = WebResponse.CODE_FAILURE;
                    return response;
            }

            // The row id is the session user's ID, so this only ever edits the current user's own
            // record.
            var result = await SharePointClient.UpdateItem(list, userId, itemJSON, "*");
            response.Code = (result != null && result.IsSuccessStatusCode) ? WebResponse.CODE_SUCCESS : WebResponse.CODE_FAILURE;
            return response;

        }

        /// <summary>
        /// Roles without a case, such as management roles, keep the "usr" prefix. An RSE with ID 7
        /// gets "rse7-" followed by a yyyyMMdd_HH_mm_ss UTC stamp, so two uploads in the same
        /// second produce the same name.
        /// </summary>
        public static string GetProfileImageName(User user)
        {
            string prefix = "usr";
            switch (user.Role)
            {
                case Role.Customer:
                    prefix = "cu";
                    break;
                case Role.Distributor: //pa
                case Role.ASP:
                    prefix = "pa";
                    break;
                case Role.SE:  //se
                    prefix = "se";
                    break;
                case Role.RSE:  //rse
                    prefix = "rse";
                    break;
            }
            return prefix + user.ID + "-" + DateTime.UtcNow.ToString("yyyyMMdd_HH_mm_ss");
        }

        /// <summary>
        /// The result is exactly what UpdateProfile returns for a single IsAvailable field.
        /// </summary>
        public static async Task<WebResponse> SwitchAvailability(bool isAvailable)
        {
            var response = new WebResponse();
            //Do save availability
            response = await UpdateProfile(new
            {
                IsAvailable = isAvailable
            });
            return response;
        }

        /// <summary>
        /// Because this method is async void, callers cannot await it, and exceptions thrown after
        /// an await do not reach them.
        /// </summary>
        public static async void MigrateProfile()
        {
            var user = SessionManager.CurrentUser;
            if (user == null)
            {
                return;
            }
            // Distributors are mapped to management on every call, even when they already have a
            // role title.
            if (user.Role == Role.Distributor)
            {
                await DistributorAPI.MapServicePartnerToManagement();
            }
            if (user.RoleTitle == null)
            {
                // Four roles get a fixed title. Every other role reads User_Role from its
                // Management row, looked up by the user's ID.
                switch (user.Role)
                {
                    case Role.Distributor:
                        SessionManager.CurrentUser.RoleTitle = "Distributor";
                        break;
                    case Role.RSE:
                        SessionManager.CurrentUser.RoleTitle = "Regional Service Engineer";
                        break;
                    case Role.Customer:
                        SessionManager.CurrentUser.RoleTitle = "Customer";
                        break;
                    case Role.SE:
                        SessionManager.CurrentUser.RoleTitle = "Service Engineer";
                        break;
                    default:
                        //Role required for management and support roles only
                        var mgmt = await SharePointBroker.FetchOne<Management>("Id eq '" + EscapeFilterValue(user.ID) + "'");
                        SessionManager.CurrentUser.RoleTitle = mgmt.User_Role;
                        break;
                }
                // The session user is saved only when a title was filled in, so the title stays
                // set on later runs.
                SessionManager.SaveCurrentUser();
            }
        }


        /// <summary>
        /// The profile is written only when a non-empty PNS tag is produced. Because this method is
        /// async void, callers cannot see the outcome of UpdateProfile.
        /// </summary>
        public static async void UpdateProfilePlatform()
        {
            var platform = SessionManager.GeneratePNSTag();
            if (!string.IsNullOrEmpty(platform))
            {
                await UpdateProfile(new
                {
                    Platform = DataMap.GetCurrentPlatform(),
                    PNSTag = platform
                });
            }
        }

        public static async Task<WebResponse> ChangePassword(string oldPassword, string newPassword)
        {
            var user = SessionManager.CurrentUser;
            WebResponse verified = null;
            // The old password is encrypted before the lookup, because the filter compares this
            // encrypted form against the Password column.
            oldPassword = PasswordUtils.getEncryptedPassword(oldPassword);
            switch (user.Role)
            {
                case Role.Customer:
                    string list = "Customer";
                    verified = await GenericListAPI.GetOne<Customer>(list, new SPQuery
                    {
                        Filter = "MobileNumber eq '" + EscapeFilterValue(user.MobileNumber) + "' and Password eq '" + EscapeFilterValue(oldPassword) + "'"
                    });
                    break;
                case Role.Distributor:
                case Role.ASP:
                    verified = await GenericListAPI.GetOne<Distributor>("Distributors", new SPQuery
                    {
                        Filter = "MobileNumber eq '" + EscapeFilterValue(user.MobileNumber) + "' and Password eq '" + EscapeFilterValue(oldPassword) + "'"
                    });
                    break;
                case Role.SE:
                    verified = await GenericListAPI.GetOne<ServiceEngineer>("Service Engineer", new SPQuery
                    {
                        Filter = "MobileNumber eq '" + EscapeFilterValue(user.MobileNumber) + "' and Password eq '" + EscapeFilterValue(oldPassword) + "'"
                    });
                    break;
                case Role.RSE:
                    verified = await GenericListAPI.GetOne<RSE>("RSE", new SPQuery
                    {
                        Filter = "MobileNumber eq '" + EscapeFilterValue(user.MobileNumber) + "' and Password eq '" + EscapeFilterValue(oldPassword) + "'"
                    });
                    break;
                case Role.Regional_Service_Manager:
                case Role.Management:
                case Role.Team_Support:
                    verified = await GenericListAPI.GetOne<Management>("Management", new SPQuery
                    {
                        Filter = "MobileNumber eq '" + EscapeFilterValue(user.MobileNumber) + "' and Password eq '" + EscapeFilterValue(oldPassword) + "'"
                    });
                    break;
                default:
                    verified = WebResponse.FAILURE_DEFAULT;
                    break;
            }
            // A missing or failed lookup becomes a failure response marked NotVerified, and the
            // new password is never written in that case.
            if (verified == null || !verified.IsSuccess)
            {
                verified = verified ?? new WebResponse { Code = WebResponse.CODE_FAILURE };
                verified.VerificationStatus = VerificationStatus.NotVerified;
                return verified;
            }
            // UpdatePassword reads the session user and encrypts the new password itself, so the
            // plain text is passed here.
            return await UpdatePassword(newPassword);
        }

        /// <summary>
        /// Roles with no case leave result null, which returns FAILURE_DEFAULT. Success returns a
        /// freshly constructed WebResponse rather than one with Code set explicitly.
        /// </summary>
        public static async Task<WebResponse> UpdatePassword(string newPassword)
        {
            var user = SessionManager.CurrentUser;
            newPassword = PasswordUtils.getEncryptedPassword(newPassword);
            HttpResponseMessage result = null;
            switch (user.Role)
            {
                case Role.Customer:
                    string itemBuild = JSONHelper.BuildListItem("Customer", new
                    {
                        Password = newPassword
                    });
                    result = await SharePointClient.UpdateItem("Customer", user.ID, itemBuild, "*");
                    break;
                case Role.Distributor:
                case Role.ASP:
                    string itemBuild3 = JSONHelper.BuildListItem("Distributors", new
                    {
                        Password = newPassword
                    });
                    result = await SharePointClient.UpdateItem("Distributors", user.ID, itemBuild3, "*");
                    break;
                case Role.SE:
                    // As in UpdateProfile, service engineers use "ServiceEngineer" for the item
                    // JSON but "Service Engineer" for the list.
                    string itemBuild1 = JSONHelper.BuildListItem("ServiceEngineer", new
                    {
                        Password = newPassword
                    });
                    result = await SharePointClient.UpdateItem("Service Engineer", user.ID, itemBuild1, "*");
                    break;
                case Role.Regional_Service_Manager:
                case Role.Management:
                case Role.Team_Support:
                    string itemBuild2 = JSONHelper.BuildListItem("Management", new
                    {
                        Password = newPassword
                    });
                    result = await SharePointClient.UpdateItem("Management", user.ID, itemBuild2, "*");
                    break;
                case Role.RSE:
                    string itemBuild5 = JSONHelper.BuildListItem("RSE", new
                    {
                        Password = newPassword
                    });
                    result = await SharePointClient.UpdateItem("RSE", user.ID, itemBuild5, "*");
                    break;
            }
            if (result == null || !result.IsSuccessStatusCode)
            {
                return WebResponse.FAILURE_DEFAULT;
            }
            return new WebResponse();
        }

        /// <summary>
        /// Doubling each single quote keeps the value inside its quoted OData literal, so "O'Neil"
        /// becomes "O''Neil". A null value returns null, which string concatenation treats as
        /// empty.
        /// </summary>
        private static string EscapeFilterValue(object value)
        {
            return value?.ToString().Replace("'", "''");
        }
    }
}
