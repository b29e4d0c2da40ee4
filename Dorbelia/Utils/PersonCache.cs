/*
 * Shared in-memory list of Person records looked up by role and ID.
 */
using Dorbelia.ViewModel;
using SharePointREST.Lists;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Dorbelia.Utils.Extensions;
using Dorbelia.Session;
namespace Dorbelia.Utils
{
    public static class PersonCache
    {

        private static List<Person> Cache = new List<Person>();
        public static Person Get(string role, string id)
        {
            // This overload also accepts a match on Title, while the Role overload matches Role
            // only, after AsSPRole conversion.
            return Cache.FirstOrDefault(p => (p.Role == role || p.Title == role) && p.ID == id);

        }

        public static Person Get(Role role, string id)
        {
            string p_role = role.AsSPRole();
            return Cache.FirstOrDefault(p => p.Role == p_role && p.ID == id); ;
        }

        public static void Add(Person person)
        {
            // Any entry with the same Role and ID is removed first, so each pair appears once and
            // the newest entry wins.
            Cache.RemoveAll(p => p.Role == person.Role && p.ID == person.ID);
            Cache.Add(person);
        }
    }
}
