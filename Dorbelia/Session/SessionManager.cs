/*
 * Keeps the signed-in user's profile and the push-device record as JSON in persistent settings,
 * each with a static in-memory copy that is filled lazily on first read. Each StoreProfile
 * overload maps one server account model to a User and passes it to UpdateUserProfile, which
 * writes the JSON, reloads the cached copy from it and broadcasts ProfileUpdated. The ReadAs
 * methods go the other way, building account models back from CurrentUser. GeneratePNSTag creates
 * a device tag once and persists it in the profile, and RegisterPNS hands that tag to the platform
 * notification manager. Logout clears the cached and the stored profile.
 */
using Dorbelia.Api;
using Dorbelia.APNS;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SharePointREST.Helpers;
using Dorbelia.Model;
using System;
using Dorbelia.Translations;
using Xamarin.Forms;
using Utils;

namespace Dorbelia.Session
{
    /// <summary>
    /// All state is static. The only instance this class creates is the sender object for the
    /// ProfileUpdated message.
    /// </summary>
    public class SessionManager
    {
        /// <summary>
        /// A null value here means CurrentUser will reparse the stored Profile JSON on its next
        /// read.
        /// </summary>
        private static User _user;
        /// <summary>
        /// A null value here means AzureDevice will reparse the stored DeviceProfile JSON on its
        /// next read.
        /// </summary>
        private static AzureDevice _installation;
        /// <summary>
        /// The settings keys under which the profile JSON, the device JSON and the remember-me flag
        /// are stored.
        /// </summary>
        private const string ProfileKey = "Profile";
        private const string DeviceProfileKey = "DeviceProfile";
        private const string RememberMeKey = "RememberMe";
        
        /// <summary>
        /// Converts the role text from a management record into a Role. Unknown text, and null,
        /// fall to the default branch and map to Management, the same as the "Management" case.
        /// </summary>
        public static Role GetManagementRole(string spRole)
        {
            switch (spRole)
            {
                case "Management":
                    return Role.Management;
                case "Team Support":
                    return Role.Team_Support;
                case "Regional Service Manager":
                    return Role.Regional_Service_Manager;
                default:
                    return Role.Management;
            }
        }

        /// <summary>
        /// Dereferences CurrentUser without a check, so it needs a signed-in user. Roles not listed
        /// here, such as Customer or SE, take their text from UserRoles.MyRole().
        /// </summary>
        public static string GetRoleName()
        {
            string roleName = null;
            switch (CurrentUser.Role)
            {
                case Session.Role.RSE:
                    roleName = AppStrings.Role_Dorbelia_Engineer;
                    break;
                case Session.Role.Regional_Service_Manager:
                    roleName = AppStrings.Role_regional_service_manager;
                    break;
                case Session.Role.Team_Support:
                    roleName = AppStrings.TeamSupport;
                    break;
                case Session.Role.Management:
                    roleName = AppStrings.Role_Management;
                    break;
                case Session.Role.Distributor:
                    roleName = AppStrings.ServicePartner;
                    break;
                default:
                    roleName = UserRoles.MyRole();
                    break;
            }
            return roleName;
        }

        public static void StoreProfile(Dorbelia.Model.Management management)
        {
            var user = new User();
            // Concatenating with an empty string gives the id's text form, because User.ID is a
            // string.
            user.ID = management.Id + "";
            user.Regions = management.RegionIDId;
            // Regions keeps the whole array, while RegionID takes only its first entry, or null
            // when the array is null or empty. For example, [7, 12] gives RegionID 7.
            user.RegionID = management.RegionIDId?.Length > 0 ? management.RegionIDId[0] : (int?)null;
            user.FirstName = management.First_Name;
            user.LastName = management.LastName;
            user.MobileNumber = management.MobileNumber;
            user.CountryName = management.CountryName;
            // Role gets the mapped enum value, while RoleTitle further down keeps the raw role
            // text unchanged.
            user.Role = GetManagementRole(management.User_Role);
            user.AddressLine1 = management.AddressLine1;
            user.AddressLine2 = management.AddressLine2;
            user.City = management.City;
            user.State = management.State;
            user.PinCode = management.Pincode;
            user.ISSE = false;
            user.Latitude = management.Latitude;
            user.Longitude = management.Longitude;
            user.RoleTitle = management.User_Role;
            user.ProfileUrl = management.ProfilePicture;
            user.Email = management.Email;
            UpdateUserProfile(user);
        }
        /// <summary>
        /// The role is fixed to Customer, and RoleTitle is that enum's name. Customers are the only
        /// overload that sets IsAMCActive, taken from Amc.
        /// </summary>
        public static void StoreProfile(DorbeLia.Api.Customer customer)
        {
            var user = new User();
            user.ID = customer.Id + "";
            user.FirstName = customer.First_Name;
            user.LastName = customer.LastName;
            user.MobileNumber = customer.MobileNumber;
            user.CountryName = customer.CountryName;
            user.Role = Role.Customer;
            user.AddressLine1 = customer.AddressLine1;
            user.AddressLine2 = customer.AddressLine2;
            user.City = customer.City;
            user.State = customer.State;
            user.PinCode = customer.Pincode;
            user.ISSE = false;
            user.Latitude = customer.Latitude;
            user.Longitude = customer.Longitude;
            user.ProfileUrl = customer.ProfilePicture;
            user.Email = customer.Email;
            user.LocationName = customer.LocationName;
            user.CompanyName = customer.CompanyName;
            user.IsAMCActive = customer.Amc;
            user.RoleTitle = Role.Customer.ToString();
            UpdateUserProfile(user);
        }

        /// <summary>
        /// Writes the JSON first, then replaces the cache with a fresh deserialization of that
        /// JSON. The cached User is therefore a different object from the argument and mirrors
        /// exactly what was stored. Because the new User never carries a DeviceID, any tag made
        /// earlier by GeneratePNSTag is dropped, and the next call creates a new one.
        /// ProfileUpdated subscribers are notified only after both steps.
        /// </summary>
        private static void UpdateUserProfile(User user)
        {
            Profile = JsonConvert.SerializeObject(user);
            _user = JObject.Parse(Profile).ToObject<User>();
            MessagingCenter.Send<SessionManager>(new SessionManager(), "ProfileUpdated");
        }

        /// <summary>
        /// Assumes a signed-in user whose ID is an integer string; int.Parse throws on anything
        /// else, such as an empty ID.
        /// </summary>
        public static DorbeLia.Api.Customer ReadAsCustomer()
        {
            return new DorbeLia.Api.Customer
            {
                Id = int.Parse(CurrentUser.ID),
                First_Name = CurrentUser.FirstName,
                LastName = CurrentUser.LastName,
                ProfilePicture = CurrentUser.ProfileUrl,
                Email = CurrentUser.Email,
                MobileNumber = CurrentUser.MobileNumber,
                AddressLine1 = CurrentUser.AddressLine1,
                AddressLine2 = CurrentUser.AddressLine2,
                City = CurrentUser.City,
                State = CurrentUser.State,
                Pincode = CurrentUser.PinCode,
                LocationName = CurrentUser.LocationName,
                CompanyName = CurrentUser.CompanyName,
                CountryName = CurrentUser.CountryName,
        };
        }

        /// <summary>
        /// Logs the cached device record, then registers a single tag. When no INotificationManager
        /// is registered, nothing is sent. When no user is signed in, GeneratePNSTag returns null
        /// and the array holds one null entry.
        /// </summary>
        public static void RegisterPNS()
        {
            Logger.WriteLine("PNS data " + AzureDevice);
            var manager = DependencyService.Get<INotificationManager>();
            if (manager != null)
            {
                manager.RegisterTags(new string[] { GeneratePNSTag() });
            }
        }

        /// <summary>
        /// Returns null with no user. Otherwise the tag is made once: the mobile number followed by
        /// the UTC time in the pattern _yyyyMMdd_HH_mm_ss. Later calls reuse the stored DeviceID,
        /// and a whitespace-only DeviceID counts as missing.
        /// </summary>
        public static string GeneratePNSTag()
        {
            if (CurrentUser == null)
                return null;

            string tag;

            if (string.IsNullOrWhiteSpace(CurrentUser.DeviceID))
            {
                tag = CurrentUser.MobileNumber + DateTime.UtcNow.ToString("_yyyyMMdd_HH_mm_ss");
                CurrentUser.DeviceID = tag;
                // Persists the new DeviceID right away, so the same tag survives an app restart.
                SaveCurrentUser();
            }
            else
            {
                tag = CurrentUser.DeviceID;
            }

            return tag;
        }

        /// <summary>
        /// SEID comes from the caller and may be null, while ISSE is copied from the distributor
        /// record. ReadAsDistributorProfile later rebuilds ISSE from SEID alone.
        /// </summary>
        public static void StoreProfile(Dorbelia.Model.Distributor distributor, string SEID = null)
        {
            var user = new User();
            user.ID = distributor.Id + "";
            user.FirstName = distributor.ContactPersonFirstName;
            user.LastName = distributor.ContactPersonLastName;
            user.MobileNumber = distributor.MobileNumber;
            user.Role = Role.Distributor;
            user.AddressLine1 = distributor.AddressLine1;
            user.AddressLine2 = distributor.AddressLine2;
            user.City = distributor.City;
            user.State = distributor.State;
            user.PinCode = distributor.Pincode;
            user.ISSE = distributor.ISSE;
            user.SEID = SEID;
            user.CompanyName = distributor.DistributorName;
            user.Latitude = distributor.Latitude;
            user.Longitude = distributor.Longitude;
            // The two foreign keys are kept so the profile records the linked RSE and reporting
            // contact.
            user.RSEFK = distributor.RSEIDId;
            user.ReportingFK = distributor.ReportingToId;
            user.ProfileUrl = distributor.ProfilePicture;
            user.Email = distributor.Email;
            user.LocationName = distributor.LocationName;
            user.isAvailable = distributor.IsAvailable;
            user.CountryName = distributor.CountryName;
            user.RoleTitle = Role.Distributor.ToString();
            UpdateUserProfile(user);
        }

        /// <summary>
        /// Like ReadAsCustomer, this needs a signed-in user with an integer ID. ISSE is true
        /// exactly when an SEID was stored, whatever the stored ISSE flag says.
        /// </summary>
        public static Dorbelia.Model.Distributor ReadAsDistributorProfile()
        {
            return new Dorbelia.Model.Distributor
            {
                Id = int.Parse(CurrentUser.ID),
                ContactPersonFirstName = CurrentUser.FirstName,
                ContactPersonLastName = CurrentUser.LastName,
                DistributorName = CurrentUser.CompanyName,
                AddressLine1 = CurrentUser.AddressLine1,
                AddressLine2 = CurrentUser.AddressLine2,
                City = CurrentUser.City,
                State = CurrentUser.State,
                Pincode = CurrentUser.PinCode,
                MobileNumber = CurrentUser.MobileNumber,
                CountryName = CurrentUser.CountryName,
                Email = CurrentUser.Email,
                Latitude = CurrentUser.Latitude,
                Longitude = CurrentUser.Longitude,
                LocationName = CurrentUser.LocationName,
                ISSE = CurrentUser.SEID != null,
            };
        }

        /// <summary>
        /// The full name goes into FirstName with an empty LastName, so DisplayName and ContactName
        /// yield just that name. Only RegionID is set, and Regions stays null.
        /// </summary>
        public static void StoreProfile(Dorbelia.Model.RSE rse)
        {
            var user = new User();
            user.ID = rse.Id + "";
            user.FirstName = rse.RSEName;
            user.LastName = "";
            user.MobileNumber = rse.MobileNumber;
            user.CountryName = rse.CountryName;
            user.Email = rse.Email;
            user.Role = Role.RSE;
            user.AddressLine1 = rse.AddressLine1;
            user.AddressLine2 = rse.AddressLine2;
            user.City = rse.City;
            user.State = rse.State;
            user.PinCode = rse.Pincode;
            user.Latitude = rse.Latitude;
            user.Longitude = rse.Longitude;
            user.ProfileUrl = rse.ProfilePicture;
            user.RegionID = rse.RegionIDId;
            user.isAvailable = rse.IsAvailable;
            user.RoleTitle = "Regional Service Engineer";
            UpdateUserProfile(user);
        }


        /// <summary>
        /// Persists in-memory edits made to CurrentUser without broadcasting ProfileUpdated.
        /// Nothing is written when there is no user.
        /// </summary>
        public static void SaveProfile()
        {
            if (CurrentUser != null)
            {
                Profile = JsonConvert.SerializeObject(CurrentUser);
            }
        }

        /// <summary>
        /// Id is copied as is, with no conversion, and ReadAsEngineer copies it straight back. ISSE
        /// is always true for this role.
        /// </summary>
        internal static void StoreProfile(DorbeLia.Api.ServiceEngineer se)
        {
            UpdateUserProfile(new User
            {
                ID = se.Id,
                FirstName = se.First_Name,
                LastName = se.LastName,
                MobileNumber = se.MobileNumber,
                CountryName = se.CountryName,
                ISSE = true,
                Role = Role.SE,
                DistributorFK = se.DistributorIDId,
                isAvailable = se.IsAvailable,
                Email = se.Email,
                Latitude = se.Latitude,
                Longitude = se.Longitude,
                ProfileUrl = se.ProfilePicture,
                AddressLine1 = se.AddressLine1,
                AddressLine2 = se.AddressLine2,
                City = se.City,
                State = se.State,
                PinCode = se.Pincode,
                RoleTitle = "Service Engineer"
        });
        }

        /// <summary>
        /// Unlike SaveProfile, this writes even when CurrentUser is null, and Json.NET then
        /// produces the text null. Like SaveProfile, it does not broadcast ProfileUpdated.
        /// </summary>
        public static void SaveCurrentUser()
        {
            Profile = JsonConvert.SerializeObject(CurrentUser);
        }

        /// <summary>
        /// An empty Profile makes CurrentUser return null from then on. The device record and
        /// RememberMe are left untouched.
        /// </summary>
        public static void Logout()
        {
            _user = null;
            Profile = "";
        }

        /// <summary>
        /// Reads lazily from settings on first access and returns null when nothing is stored.
        /// </summary>
        public static User CurrentUser
        {
            get
            {
                if (_user == null)
                {
                    if (!string.IsNullOrEmpty(Profile))
                    {
                        _user = JObject.Parse(Profile).ToObject<User>();
                    }
                }

                return _user;
            }
            // Only replaces the cached copy; call SaveCurrentUser or SaveProfile to persist the
            // change.
            set
            {
                _user = value;
            }
        }

        /// <summary>
        /// Updates the cached device record and its stored JSON together, so both stay in step.
        /// </summary>
        public static void SaveDevice(AzureDevice device)
        {
            AzureDevice = device;
            DeviceProfile = JsonConvert.SerializeObject(device);
        }

        /// <summary>
        /// Maps a narrower set of fields than the other ReadAs methods: mobile number, coordinates
        /// and picture are not carried back.
        /// </summary>
        public static DorbeLia.Api.ServiceEngineer ReadAsEngineer()
        {
            return new DorbeLia.Api.ServiceEngineer
            {
                Id = CurrentUser.ID,
                Email = CurrentUser.Email,
                First_Name = CurrentUser.FirstName,
                CountryName = CurrentUser.CountryName,
                LastName = CurrentUser.LastName,
                AddressLine1 = CurrentUser.AddressLine1,
                AddressLine2 = CurrentUser.AddressLine2,
                City = CurrentUser.City,
                State = CurrentUser.State,
                Pincode = CurrentUser.PinCode,
            };
        }

        /// <summary>
        /// Loads lazily from DeviceProfile and returns null when no device has been saved. The
        /// setter only changes the cached copy, whereas SaveDevice also persists it.
        /// </summary>
        public static AzureDevice AzureDevice
        {
            get
            {
                if (_installation == null)
                {
                    if (!string.IsNullOrEmpty(DeviceProfile))
                    {
                        _installation = JObject.Parse(DeviceProfile).ToObject<AzureDevice>();
                    }
                }
                return _installation;
            }
            set
            {
                _installation = value;
            }
        }

        /// <summary>
        /// Each get and set goes straight to Settings, which is why CurrentUser caches the parsed
        /// result instead of reading this property repeatedly.
        /// </summary>
        public static string Profile
        {
            get { return Settings.Read(ProfileKey); }
            set { Settings.Write(ProfileKey, value); }
        }

        public static string DeviceProfile
        {
            get { return Settings.Read(DeviceProfileKey); }
            set { Settings.Write(DeviceProfileKey, value); }
        }

        public static bool RememberMe
        {
            get { return Settings.ReadBool(RememberMeKey); }
            set { Settings.Write(RememberMeKey, value); }
        }
    }
}
