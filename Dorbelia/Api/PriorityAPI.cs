/*
 * Marks a complaint as high priority by adding one item to the "HighPriority" list, recording the
 * complaint and who escalated it from the current session. An existing entry for the complaint is
 * returned instead of adding another.
 */
using System;
using System.Threading.Tasks;
using Dorbelia.Model;
using Dorbelia.Session;
using DorbeLia.API;
using SharePointREST.Client;
using SharePointRESTConsole.Utils;

namespace Dorbelia.Api
{
    public static class PriorityApi
    {
        /// <summary>
        /// Returns the lookup response if an entry exists, the new entry with CODE_SUCCESS after a
        /// successful post, and FAILURE_DEFAULT otherwise. The session user's ID must parse as an
        /// integer.
        /// </summary>
        public static async Task<WebResponse> CreatePriorityEntry(Complaint complaint)
        {
            // Top = 1 limits the existence check to a single item.
            WebResponse response = await GenericListAPI.GetOne<ComplaintPriority>("HighPriority", new SPQuery {
                 Filter = string.Format("ComplaintItemIDId eq {0}", complaint.Id),
                 Top = 1
            });

            if (response.IsSuccess)
            {
                //priority already created
                return response;
            }

            var priorityEntry = new ComplaintPriority
            {
                ComplaintItemIDId = complaint.Id,
                ComplaintID = complaint.ComplaintID,
                HighPriority = true,
                HighPriorityEscalatedById = int.Parse(SessionManager.CurrentUser.ID),
                HighPriorityEscalatedByName = SessionManager.CurrentUser.DisplayName(),
                HighPriorityEscalatedByRole = UserRoles.MyRole(),
            };

            String json = JSONHelper.BuildListItem("HighPriority", priorityEntry);
        

            var result = await SharePointClient.Post("HighPriority", json);

            if (result.IsSuccessStatusCode)
            {
                return new WebResponse
                {
                    Code = WebResponse.CODE_SUCCESS,
                    Data = priorityEntry
                };
            }

            return WebResponse.FAILURE_DEFAULT;
        }
    }
}
