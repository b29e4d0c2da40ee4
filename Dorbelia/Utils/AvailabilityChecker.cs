/*
 * Decides whether an email address or mobile number is free by querying the distributor, customer
 * and engineer back ends in turn. Two static caches live for the whole process and are shared by
 * all callers: emails a back end reported as not verified, and users whose mobile numbers came
 * back from a lookup. A cache hit answers without any network call, and the first back end
 * reporting a match stops the remaining queries.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DorbeLia.Api;
using Dorbelia.Api;
using Dorbelia.Model;
using Dorbelia.Session;

namespace Dorbelia.Utils
{

    public sealed class AvailabilityChecker
    {
        private static HashSet<MUser> CachedUsers = new HashSet<MUser>();
        private static HashSet<string> UnAvailableEmails = new HashSet<string>();
        /// <summary>
        /// The private constructor means the class is used only through its static members.
        /// </summary>
        AvailabilityChecker() { }

        public static async Task<VerificationStatus> IsEmailAvailable(string email)
        {
            // Lower-casing first makes both the cache and the back-end queries case-insensitive; a
            // null email throws here.
            email = email.ToLower();
            if (UnAvailableEmails.Where(e => email.Equals(e)).Count() > 0)
            {
                return VerificationStatus.NotVerified;
            }
            var status = VerificationStatus.ServerError;
            var response = await DistributorAPI.QueryEmailOnSAP(email);
            if (response.IsNotVerified)
            {
                UnAvailableEmails.Add(email);
                return VerificationStatus.NotVerified;
            }
            status = response.VerificationStatus;
            response = await CustomerAPI.QueryEmail(email);
            if (response.IsNotVerified)
            {
                UnAvailableEmails.Add(email);
                return VerificationStatus.NotVerified;
            }
            // The first back end's status is kept, and a later response replaces it only while it
            // is still NotSent. Example: if the distributor returns NotSent and the customer
            // returns some other status, the customer's status stands whatever the engineer
            // returns.
            if (status == VerificationStatus.NotSent)
            {
                status = response.VerificationStatus;
            }
            response = await EngineerAPI.QueryEmail(email);
            if (response.IsNotVerified)
            {
                UnAvailableEmails.Add(email);
                return VerificationStatus.NotVerified;
            }
            if (status == VerificationStatus.NotSent)
            {
                status = response.VerificationStatus;
            }
            return status;
        }

        public static void AddUser(MUser user)
        {
            CachedUsers.Add(user);
        }

        /// <summary>
        /// Each returned user is cached by mobile number with a role, so later checks on the same
        /// number skip the network.
        /// </summary>
        public static void AddUsers(IEnumerable<ServiceEngineer> users) {
            foreach (var user in users) {
               CachedUsers.Add(new MUser() { MobileNumber = user.MobileNumber,Role = Session.Role.SE });
            }
        }
        private static void AddUsers(IEnumerable<SAPEntry> users)
        {
            foreach (var user in users)
            {
                CachedUsers.Add(new MUser() { MobileNumber = user.MobileNumber, Role = Session.Role.Distributor });
            }
        }
        private static void AddUsers(IEnumerable<Customer> users)
        {
            foreach (var user in users)
            {
                CachedUsers.Add(new MUser() { MobileNumber = user.MobileNumber, Role = Session.Role.Distributor });
            }
        }

        public static async Task<bool> IsAvailable(string mobile)
        {
            // A linear scan by MobileNumber. MUser does not override equality, so the set itself
            // holds one entry per instance, not per number.
            if (CachedUsers.Where(u => mobile.Equals(u.MobileNumber)).Count() != 0)
            {
                return false;
            }
            //query all dbs
            //engineer first
            var response = await EngineerAPI.QueryMobileNumber(mobile);
            // A response that is not verified means the number is unavailable; when the call
            // itself succeeded, its data is cached first.
            if (!response.IsVerified)
            {
                if (response.IsSuccess)
                    AddUsers(response.Data as List<ServiceEngineer>);
                return false;
            }
            //distributor
            response = await DistributorAPI.QueryMobileOnSAP(mobile);
            if (!response.IsVerified)
            {
                if (response.IsSuccess)
                    AddUsers(response.Data as List<SAPEntry>);
                return false;
            }
            //customer
            response = await CustomerAPI.QueryMobileNumber(mobile);
            if (!response.IsVerified)
            {
                if (response.IsSuccess)
                    AddUsers(response.Data as List<Customer>);
                return false;
            }
            // Reached only when all three back ends report verified.
            return true;
        }

    }

    public class MUser
    {
        public string MobileNumber;
        public Session.Role Role;
    }
}
