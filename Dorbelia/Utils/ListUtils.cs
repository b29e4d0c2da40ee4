/*
 * Prepares complaint and distributor data for display: complaints are regrouped by escalation
 * state, and distributors are copied into SeletableDistributorItem collections for binding.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Dorbelia.Api;
using Dorbelia.Model;
using Dorbelia.Pages;
using Dorbelia.Utils.Extensions;

namespace Dorbelia.Utils
{
    public class ListUtils
    {
        /// <summary>
        /// Moves escalated complaints to top and then SLA completed
        /// </summary>
        /// <param name="complaints">Complaints to sort</param>
        /// <returns>Sorted List</returns>
        public static List<Complaint> SortComplaints(List<Complaint> complaints)
        {
            // Builds three groups in this order, each keeping the input's relative order. First
            // come complaints with Escalated == true. Next come the others whose Created time
            // passes CanEscalate, meaning at least ESCALATION_SPAN hours old, with the Sunday
            // rule. Last come the rest. A null Escalated counts as not escalated. Example: A
            // escalated, B created 5 hours ago and C created 1 hour ago, on a weekday, gives A, B,
            // C whatever the input order.
            List<Complaint> list = new List<Complaint>();
            list.InsertRange(0, complaints.Where(c => c.Escalated == true));
            list.AddRange(complaints.Where(c => c.Created.CanEscalate() && c.Escalated != true));
            list.AddRange(complaints.Where(c => !c.Created.CanEscalate() && c.Escalated != true));
            return list;
        }

        /// <summary>
        /// IsSelected is true only for the distributor whose Id equals selectedDistributorId; a
        /// null id selects none.
        /// </summary>
        public static ObservableCollection<SeletableDistributorItem> ConvertToSelectableItem(
            IEnumerable<Distributor> distributors, int? selectedDistributorId)
        {
            var objectCollection = new ObservableCollection<SeletableDistributorItem>();
            foreach (var distributor in distributors)
            {
                objectCollection.Add(
                    new SeletableDistributorItem
                    {
                        Id = distributor.Id,
                        LocationName = distributor.LocationName,
                        Name = distributor.DisplayName,
                        PhoneNumber = distributor.ContactNumber,
                        IsAvailable = !(distributor.IsAvailable == true),
                        IsSelected = (selectedDistributorId == distributor.Id)
                    });
            }
            return objectCollection;
        }

        /// <summary>
        /// This copy sets neither availability nor selection, so those item properties keep their
        /// defaults.
        /// </summary>
        public static ObservableCollection<SeletableDistributorItem> ConvertToSelectableItemDistributorListPage(
            IEnumerable<Distributor> distributors)
        {
            var objectCollection = new ObservableCollection<SeletableDistributorItem>();
            foreach (var distributor in distributors)
            {
                objectCollection.Add(
                    new SeletableDistributorItem
                    {
                        Id = distributor.Id,
                        LocationName = distributor.LocationName,
                        Name = distributor.DisplayName,
                        PhoneNumber = distributor.ContactNumber,
                    });
            }
            return objectCollection;
        }
    }
}
