/*
 * Signs a user in by matching mobile number, country and password against one of five SharePoint
 * lists, one per role, and stores the matched record in SessionManager. Login first asks
 * ResolveLoginType for the role remembered for that mobile and country and tries that role alone;
 * if that gives no user, it walks LOGIN_QUEUE in order until one matches. Each successful login is
 * recorded in a JSON array of recent logins kept in settings, which GetRole reads on later
 * attempts to pick the role directly. A record that is found but flagged inactive throws
 * DeactivatedAccountException, which ends the search.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Dorbelia.Api
{
    public static class LoginAPI
    {


        /// <summary>
        /// Settings key for the recent-logins JSON array; it is read and written only through
        /// LoginCollection.
        /// </summary>
        const string RecentLoginsKey = "RecentLogins";

        /// <summary>
        /// Doubles each single quote so the value stays inside the quoted literal of a filter, e.g.
        /// O'Hara becomes O''Hara; a null input returns null.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            return value?.Replace("'", "''");
        }

        private static async Task<Session.User> LoginCustomer(string country, string mobile, string password)
        {
            // The filter needs mobile, country and password all to match in the Customer list.
            var iResult = await DorbeLia.API.GenericListAPI.GetOne<DorbeLia.Api.Customer>("Customer", new SharePointREST.Client.SPQuery { Filter = "MobileNumber eq '" + EscapeFilterValue(mobile) + "' and CountryName eq '" + EscapeFilterValue(country) + "' and Password eq '" + EscapeFilterValue(password) + "'" });
            // An unsuccessful lookup returns null, which lets Login move on to the next role.
            if (iResult.IsSuccess)
            {
                // If the cast yields null, the comparison is false and no exception is thrown;
                // only an explicit false deactivates.
                if((iResult.Data as DorbeLia.Api.Customer)?.Is_Active == false)
                {
                    throw new DeactivatedAccountException();
                }
                Session.SessionManager.StoreProfile(iResult.Data as DorbeLia.Api.Customer);
                return Session.SessionManager.CurrentUser;
            }
            
            return null;
        }
        private static async Task<Session.User> LoginDistributor(string country, string mobile, string password)
        {
           var iResult = await DorbeLia.API.GenericListAPI.GetOne<Dorbelia.Model.Distributor>("Distributors", new SharePointREST.Client.SPQuery { Filter = "MobileNumber eq '" + EscapeFilterValue(mobile) + "' and CountryName eq '" + EscapeFilterValue(country) + "' and Password eq '" + EscapeFilterValue(password) + "'" });
            if (iResult.IsSuccess)
            {
                Model.Distributor distributor = iResult.Data as Model.Distributor;
                if (distributor?.Is_Active == false)
                {
                    throw new DeactivatedAccountException();
                }
                // engineers and seID stay null unless the distributor also acts as a service
                // engineer.
                System.Collections.Generic.List<DorbeLia.Api.ServiceEngineer> engineers = null;
                string seID = null;
                if (distributor.ISSE.GetValueOrDefault())
                {
                    // Looks for a service engineer record with the same mobile and country that is
                    // linked to this distributor by its Id.
                    var engineersResult = await DorbeLia.API.GenericListAPI.QueryList<DorbeLia.Api.ServiceEngineer>("Service Engineer", new SharePointREST.Client.SPQuery { Filter =
                        $"MobileNumber eq '{EscapeFilterValue(mobile)}' and CountryName eq '{EscapeFilterValue(country)}' and DistributorIDId eq {distributor.Id}" });
                    if (engineersResult.IsSuccess)
                    {
                        engineers = engineersResult.Data as System.Collections.Generic.List<DorbeLia.Api.ServiceEngineer>;
                        if (engineers == null || engineers.Count == 0)
                        {
                            // With no linked engineer, one is created from the distributor's own
                            // contact and address details, not available by default, with the
                            // login password plus ".SE" (e.g. "abc" becomes "abc.SE").
                            var newSEReponse = await DorbeLia.Api.EngineerAPI.Create(new DorbeLia.Api.ServiceEngineer
                            {
                                MobileNumber = distributor.MobileNumber,
                                First_Name = distributor.ContactPersonFirstName,
                                LastName = distributor.ContactPersonLastName,
                                Is_Active = true,
                                AddressLine1 = distributor.AddressLine1,
                                AddressLine2 = distributor.AddressLine2,
                                IsAvailable = false,
                                Pincode = distributor.Pincode,
                                State = distributor.State,
                                Email = distributor.Email,
                                City = distributor.City,
                                CountryName = distributor.CountryName,
                                DistributorIDId = distributor.Id
                            },password + ".SE");

                            if(newSEReponse?.IsSuccess==true)
                            {
                                // The create response's Data is taken as the new engineer's Id.
                                seID = (string)newSEReponse.Data;
                            }
                            else
                            {
                                // A failed create turns off the flag on the local distributor
                                // object before it is stored, so the session profile no longer
                                // claims the engineer role.
                                distributor.ISSE = false;
                            }
                        }
                        else
                        {
                            // With several matching engineers, the first one returned is used.
                            seID = engineers.FirstOrDefault().Id;
                        }
                    }
                }
                // seID is null if the engineer query failed or the flag was off.
                Session.SessionManager.StoreProfile(distributor,seID);
                return Session.SessionManager.CurrentUser;
            }

            return null;
        }
        private static async Task<Session.User> LoginSE(string country, string mobile, string password)
        {
            var iResult = await DorbeLia.API.GenericListAPI.GetOne<DorbeLia.Api.ServiceEngineer>("Service Engineer", new SharePointREST.Client.SPQuery { Filter = "MobileNumber eq '" + EscapeFilterValue(mobile) + "' and CountryName eq '" + EscapeFilterValue(country) + "' and Password eq '" + EscapeFilterValue(password) + "'" });
            if (iResult.IsSuccess)
            {
                if ((iResult.Data as DorbeLia.Api.ServiceEngineer)?.Is_Active==false)
                {
                    throw new DeactivatedAccountException();
                }
                Session.SessionManager.StoreProfile(iResult.Data as DorbeLia.Api.ServiceEngineer);
                return Session.SessionManager.CurrentUser;
            }

            return null;
        }
        private static async Task<Session.User> LoginRSE(string country, string mobile, string password)
        {
            var iResult = await DorbeLia.API.GenericListAPI.GetOne<Dorbelia.Model.RSE>("RSE", new SharePointREST.Client.SPQuery { Filter = "MobileNumber eq '" + EscapeFilterValue(mobile) + "' and CountryName eq '" + EscapeFilterValue(country) + "' and Password eq '" + EscapeFilterValue(password) + "'" });
            if (iResult.IsSuccess)
            {
                if ((iResult.Data as Dorbelia.Model.RSE)?.Is_Active == false)
                {
                    throw new DeactivatedAccountException();
                }
                Session.SessionManager.StoreProfile(iResult.Data as Dorbelia.Model.RSE);
                return Session.SessionManager.CurrentUser;
            }

            return null;
        }
        private static async Task<Session.User> LoginManagement(string country, string mobile, string password)
        {
            var iResult = await DorbeLia.API.GenericListAPI.GetOne<Dorbelia.Model.Management>("Management", new SharePointREST.Client.SPQuery { Filter = "MobileNumber eq '" + EscapeFilterValue(mobile) + "' and CountryName eq '" + EscapeFilterValue(country) + "' and Password eq '" + EscapeFilterValue(password) + "'" });
            if (iResult.IsSuccess)
            {
                if ((iResult.Data as Dorbelia.Model.Management)?.Is_Active == false)
                {
                    throw new DeactivatedAccountException();
                }
                Session.SessionManager.StoreProfile(iResult.Data as Dorbelia.Model.Management);
                return Session.SessionManager.CurrentUser;
            }

            return null;
        }

        /// <summary>
        /// DeactivatedAccountException from any role method is not caught here and reaches the
        /// caller. Example: a mobile remembered as RSE is tried with LoginRSE first; if that
        /// returns null, all five roles are tried in order, including RSE again.
        /// </summary>
        public static async Task<Session.User> Login(string country, string mobile, string password)
        {
            Session.User result = null;
            var loginFunc = ResolveLoginType(country, mobile);
            if (loginFunc!=null)
            {
                result = await loginFunc(country, mobile, password);
            }
            if (result == null)
            {
                // Stops at the first role whose lookup returns a user, so list order decides the
                // role when a mobile matches several lists.
                foreach (var checkLoginType in LOGIN_QUEUE)
                {
                    result = await checkLoginType(country, mobile, password);
                    if (result != null)
                        break;
                }
            }
            // Only successful logins are recorded, using the user just stored in SessionManager.
            if(result!=null)
            AddToRecents();

            return result;
        }


        /// <summary>
        /// Fallback order used by Login when no remembered role gives a user.
        /// </summary>
        static System.Collections.Generic.List<Func<string, string, string, Task<Session.User>>> LOGIN_QUEUE = 
            new System.Collections.Generic.List<Func<string, string, string, Task<Session.User>>>
            {
                LoginCustomer,
                LoginDistributor,
                LoginSE,
                LoginRSE,
            LoginManagement
            };

        /// <summary>
        /// Raw JSON text of the recent-logins array; an empty or null value means no recents have
        /// been recorded.
        /// </summary>
        public static string LoginCollection
        {
            get => SharePointREST.Helpers.Settings.Read(RecentLoginsKey);
            set => SharePointREST.Helpers.Settings.Write(RecentLoginsKey,value);
        }
        /// <summary>
        /// Adds the current user to the recent-logins array only when its mobile is not already
        /// there, so an existing entry keeps the country and role it was first recorded with.
        /// </summary>
        public static void AddToRecents()
        {
            var mobile = Session.SessionManager.CurrentUser.MobileNumber;
            Newtonsoft.Json.Linq.JArray collection=null;
            if (string.IsNullOrEmpty(LoginCollection))
            {
                collection = new Newtonsoft.Json.Linq.JArray();
            }
            else
            {
                collection = Newtonsoft.Json.Linq.JArray.Parse(LoginCollection);
            }

            // Matching here is by mobile only, while GetRole also compares country.
            var item = collection.FirstOrDefault((o) => o.Value<string>("mobile").Equals(mobile));
            if (item == null)
            {
                collection.Add(Newtonsoft.Json.Linq.JObject.FromObject(
                    new
                    {
                        mobile = mobile,
                        country = Session.SessionManager.CurrentUser.CountryName,
                        role = Session.SessionManager.CurrentUser.Role.ToString()
                    }));
                // The whole array is serialized and written back; nothing is written when the
                // mobile was already present.
                LoginCollection = Newtonsoft.Json.JsonConvert.SerializeObject(collection);
            }
        }
        /// <summary>
        /// Returns the recorded role name for an entry whose mobile and country both match, or null
        /// when there are no recents or no match.
        /// </summary>
        public static string GetRole(string country,string mobile)
        {
            if (string.IsNullOrEmpty(LoginCollection))
            {
                return null;
            }
            else
            {
                
               // Entries without a country never match.
               var item= Newtonsoft.Json.Linq.JArray.Parse(LoginCollection).FirstOrDefault((o) => o.Value<string>("mobile").Equals(mobile) && o.Value<string>("country") != null&&o.Value<string>("country").Equals(country));
                if (item != null)
                {
                    return item.Value<string>("role");
                }
            }
            return null;
        }

        /// <summary>
        /// Maps the remembered role for this mobile and country to the matching login method, or
        /// returns null so Login falls back to LOGIN_QUEUE.
        /// </summary>
        public static Func<string, string, string, Task<Session.User>> ResolveLoginType(string country,string mobile)
        {

            var role = GetRole(country,mobile);
            if (role == null)
                return null;

            // Parsing ignores case; a stored name that is not a Role value makes Enum.Parse throw.
            Session.Role eRole = (Session.Role)Enum.Parse(typeof(Session.Role), role, true);
            switch (eRole)
            {
                case Session.Role.Customer:
                    return LoginCustomer;

                // ASP and Distributor users share the Distributors list.
                case Session.Role.ASP:
                case Session.Role.Distributor:
                    return LoginDistributor;

                case Session.Role.SE:
                    return LoginSE;

                case Session.Role.RSE:
                    return LoginRSE;
                // These three roles all sign in against the Management list.
                case Session.Role.Regional_Service_Manager:
                case Session.Role.Team_Support:
                case Session.Role.Management:
                    return LoginManagement;

                // Any other role gets no direct method and Login tries every role in turn.
                default:
                    return null;
            }
        }


    }

    /// <summary>
    /// Thrown by each role login when the matched record's Is_Active is false.
    /// </summary>
    public class DeactivatedAccountException:Exception
    {
        public DeactivatedAccountException():base()
        {

        }
    }
}
