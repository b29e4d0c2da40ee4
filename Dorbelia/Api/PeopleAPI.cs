/*
 * Resolves sets of user ids from several roles into display Person records. Callers fill a
 * PeopleQuery through Add, which takes users already in PersonCache from the cache and sorts the
 * rest into one id set per role. FetchPeople then sends one "Id eq … or …" query per non-empty set
 * to that role's API. It maps each returned item to a Person with a fixed Role string and adds it
 * to PersonCache, so later lookups are served from the cache. Results are concatenated with cached
 * users first; a failed role query adds nothing instead of failing the whole call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SharePointREST.Client;
using DorbeLia.Api;
using Dorbelia.ViewModel;
using Dorbelia.Session;
using Dorbelia.Utils;

namespace Dorbelia.Api
{
    public static class PeopleAPI {
        /// <summary>
        /// Result order is cached users, then RSEs, customers, distributors, service engineers and
        /// management users. Code is never set here, so the response keeps whatever WebResponse
        /// starts with.
        /// </summary>
        public static async Task<WebResponse> FetchPeople(PeopleQuery query)
        {
            WebResponse result = new WebResponse();
            List<Person> personnel = new List<Person>();

            if (query.KnownUsers.Count > 0)
                personnel.AddRange(query.KnownUsers);

            string rseFilter = BuildFilter(query.RSEs);
            if(!String.IsNullOrEmpty(rseFilter))
            {
                List<Person> people = await FetchRSEs(rseFilter);
                if(people != null)
                    personnel.AddRange(people);
            }

            string customerFilter = BuildFilter(query.Customers);
            if (!String.IsNullOrEmpty(customerFilter))
            {
                List<Person> people = await FetchCustomer(customerFilter);
                if (people != null)
                    personnel.AddRange(people);
            }

            string distributorFilter = BuildFilter(query.Distributors);
            if (!String.IsNullOrEmpty(distributorFilter))
            {
                List<Person> people =await FetchDistributors(distributorFilter);
                if (people != null)
                    personnel.AddRange(people);
            }

            string seFilter = BuildFilter(query.SEs);
            if (!String.IsNullOrEmpty(seFilter))
            {
                List<Person> people = await FetchSEs(seFilter);
                if (people != null)
                    personnel.AddRange(people);
            }


            string managerFilter = BuildFilter(query.ManagementUsers);
            if (!String.IsNullOrEmpty(managerFilter))
            {
                List<Person> people = await FetchManagers(managerFilter);
                if (people != null)
                    personnel.AddRange(people);
            }

            
            result.Data = personnel;

            return result;
        }

        /// <summary>
        /// Joins first and last name and trims the result so a missing part leaves no stray space;
        /// "Ana" and null give "Ana". Returns null when the query fails, and an empty list when
        /// Data is not a customer list.
        /// </summary>
        public static async Task<List<Person>> FetchCustomer(string query)
        {
            WebResponse response = await CustomerAPI.QueryList(query);

            if (!response.IsSuccess)
                return null;

            List<Customer> list = response.Data as List<Customer>;
            List<Person> result = new List<Person>();
            if(list != null)
            {
                foreach (Customer item in list)
                {
                    Person p = new Person
                    {
                        ID = item.Id.ToString(),
                        ImageUrl = item.ProfilePicture,
                        MobileNumber = item.MobileNumber,
                        Name = (item.First_Name + " " + item.LastName).Trim(),
                        Role = "Customer"
                    };

                    // Caching here lets PeopleQuery.Add answer later lookups for this customer
                    // without another query.
                    PersonCache.Add(p);

                    result.Add(p);
                }
            }

            return result;
        }

        /// <summary>
        /// Distributors use ContactNumber and DistributorName in place of a mobile number and split
        /// names.
        /// </summary>
        public static async Task<List<Person>> FetchDistributors(string query)
        {
            WebResponse response = await DistributorAPI.QueryList(query);

            if (!response.IsSuccess)
                return null;

            List<Dorbelia.Model.Distributor> list = response.Data as List<Dorbelia.Model.Distributor>;
            List<Person> result = new List<Person>();
            foreach(Dorbelia.Model.Distributor item in list)
            {
                Person p = new Person
                {
                    ID = item.Id.ToString(),
                    ImageUrl = item.ProfilePicture,
                    MobileNumber = item.ContactNumber,
                    Name = item.DistributorName,
                    Role = "Distributor"
                };

                PersonCache.Add(p);

                result.Add(p);
            }

            return result;
        }

        /// <summary>
        /// Regional service engineers take their single RSEName as the display name.
        /// </summary>
        public static async Task<List<Person>> FetchRSEs(string query)
        {
            WebResponse response = await RSEAPI.QueryList(query);

            if (!response.IsSuccess)
                return null;

            List<Dorbelia.Model.RSE> list = response.Data as List<Dorbelia.Model.RSE>;
            List<Person> result = new List<Person>();
            foreach (Dorbelia.Model.RSE item in list)
            {
                Person p = new Person
                {
                    ID = item.Id.ToString(),
                    ImageUrl = item.ProfilePicture,
                    MobileNumber = item.MobileNumber,
                    Name = item.RSEName,
                    Role = "Regional Service Engineer"
                };

                PersonCache.Add(p);

                result.Add(p);
            }

            return result;
        }

        /// <summary>
        /// Service engineer ids are already strings, so ID is copied as it is.
        /// </summary>
        public static async Task<List<Person>> FetchSEs(string query)
        {
            WebResponse response = await EngineerAPI.QueryEnginnerList(query);

            if (!response.IsSuccess)
                return null;

            List<ServiceEngineer> list = response.Data as List<ServiceEngineer>;
            List<Person> result = new List<Person>();
            foreach (ServiceEngineer item in list)
            {
                Person p = new Person
                {
                    ID = item.Id,
                    ImageUrl = item.ProfilePicture,
                    MobileNumber = item.MobileNumber,
                    Name = (item.First_Name + " " + item.LastName).Trim(),
                    Role = "Service Engineer"
                };

                PersonCache.Add(p);

                result.Add(p);
            }

            return result;
        }

        /// <summary>
        /// Title keeps User_Role, while Role is always "Management", whichever role string was
        /// passed to PeopleQuery.Add.
        /// </summary>
        public static async Task<List<Person>> FetchManagers(string query)
        {
            WebResponse response = await ManagementAPI.FetchUsers(query);

            if (!response.IsSuccess)
                return null;

            List<Dorbelia.Model.Management> list = response.Data as List<Dorbelia.Model.Management>;
            List<Person> result = new List<Person>();
            foreach (Dorbelia.Model.Management item in list)
            {
                Person p = new Person
                {
                    ID = item.Id.ToString(),
                    ImageUrl = item.ProfilePicture,
                    MobileNumber = item.MobileNumber,
                    Name = (item.First_Name +" " + item.LastName).Trim(),
                    Title = item.User_Role,
                    Role = "Management"
                };

                PersonCache.Add(p);

                result.Add(p);
            }

            return result;
        }

        /// <summary>
        /// Joins ids into an OR filter; for example {3, 7} gives "Id eq 3 or Id eq 7", in HashSet
        /// enumeration order. An empty set returns null, so the caller skips that role.
        /// </summary>
        private static String BuildFilter(HashSet<int> ids)
        {
            if (ids.Count == 0)
                return null;

            
            string filter = "";
            using (var iter = ids.GetEnumerator())
            {
                // This first MoveNext always finds an element because the set was checked
                // non-empty. The do-while then writes " or " only between ids.
                iter.MoveNext();
                bool hasNext;
                do
                {
                    filter += "Id eq "+iter.Current.ToString();
                    hasNext = iter.MoveNext();
                    if (hasNext)
                    {
                        filter += " or ";
                    }
                } while (hasNext);
            }

            global::Utils.Logger.WriteLine("Person Query > " + filter);

            return filter;
        }
    }

    /// <summary>
    /// Collects ids to look up, one set per role. Sets drop duplicate ids, so each person is
    /// queried once.
    /// </summary>
    public class PeopleQuery
    {
        public HashSet<int> Distributors = new HashSet<int>();
        public HashSet<int> SEs = new HashSet<int>();
        public HashSet<int> RSEs = new HashSet<int>();
        public HashSet<int> Customers = new HashSet<int>();
        public HashSet<int> ManagementUsers = new HashSet<int>();

        public List<Person> KnownUsers = new List<Person>();

        /// <summary>
        /// Puts the user in KnownUsers when PersonCache already holds that role and id, otherwise
        /// puts the id in the role's set. Unknown roles are ignored, and "Management" and "Regional
        /// Service Manager" share one set.
        /// </summary>
        public void Add(String role, int id)
        {
            global::Utils.Logger.WriteLine("Lookup person > " + role + "  > > " + id.ToString());
            
            Person person = PersonCache.Get(role, id.ToString());
            if(person != null)
            {
                KnownUsers.Add(person);
                return;
            }

            switch (role)
            {
                case "Distributor":
                    Distributors.Add(id);
                    break;

                case "Service Engineer":
                    SEs.Add(id);
                    break;

                case "Regional Service Engineer":
                    RSEs.Add(id);
                    break;

                case "Customer":
                    Customers.Add(id);
                    break;

                case "Management": 
                case "Regional Service Manager":
                    ManagementUsers.Add(id);
                    break;
            }
        }
    }
}
