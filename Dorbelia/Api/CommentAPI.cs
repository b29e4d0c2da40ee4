/*
 * Reads and writes the comments attached to complaint items stored in SharePoint lists, and wraps
 * each outcome in a WebResponse. Adding a comment takes two calls in order: the complaint item is
 * updated with the latest comment fields, then an entry is posted to the "Comments Changes" list.
 * Reading queries the comment list by complaint and converts the raw items into Comment objects. A
 * second request through PeopleAPI then fills in each author's name and picture, while
 * SessionManager supplies the author of new comments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Dorbelia.Comments;
using DorbeLia.API;
using Newtonsoft.Json;
using SharePointREST.Client;
using SharePointRESTConsole.Utils;
using Dorbelia.Session;
using Dorbelia.ViewModel;
using SharePointREST.Config;
using SharePointREST.Attributes;

namespace Dorbelia.Api
{
    public static class CommentAPI
    {
        /// <summary>
        /// Table descriptors that supply both the list name and the item data type used when
        /// building list item JSON.
        /// </summary>
        static Table COMPLAINT_TABLE = Table.Complaint;
        static Table COMMENT_TABLE = Table.Comment;
        /// <summary>
        /// Succeeds only if both the complaint update and the change-log post succeed; Data then
        /// holds a Comment built locally, not one read back from the server.
        /// </summary>
        public static async Task<WebResponse> AddComment(int id, string message)
        {
            WebResponse response = new WebResponse();
            dynamic commentJson =
                new
                {
                    GF_Comments = message,
                    UpdatedPersonID = SessionManager.CurrentUser.ID,
                    CommentAddedTime = DateTime.UtcNow,
                    CommentsAddedBy = UserRoles.MyRole()
                };
            var json = JSONHelper.BuildListItem(COMPLAINT_TABLE.DataType, commentJson);

            HttpResponseMessage httpResponse = await SharePointClient.UpdateItem(COMPLAINT_TABLE.ListName, id.ToString(), json);

            // A null or non-success response stops here, so no change entry is written for a
            // complaint that was not updated.
            if (httpResponse == null || !httpResponse.IsSuccessStatusCode)
            {
                response.Code = WebResponse.CODE_FAILURE;
                return response;
            }


            //Add CommentsChanges List Entry
            dynamic commentChange = new
            {
                Comments = message,
                PostId = id,
                UpdatedPersonID = SessionManager.CurrentUser.ID,
                UpdatedPeronsRole = UserRoles.MyRole()
            };
            // The change-log entry is posted only after the complaint update succeeded; if this
            // post fails, the complaint already carries the new comment while the caller still
            // receives CODE_FAILURE.
            string jsonCommentChange = JSONHelper.BuildListItem("CommentsChanges", commentChange);

            var httpCommentChangeResponse = await SharePointClient.Post("Comments Changes", jsonCommentChange);

            if (httpCommentChangeResponse != null && httpCommentChangeResponse.IsSuccessStatusCode)
            {
                // Id is -1 because the new item's server id is not read from the response, and all
                // three timestamps are local UTC time rather than server values.
                var commentContainer = new Comment
                {
                    Message = message,
                    Id = -1,
                    SPCreatedTime = DateTime.UtcNow,
                    ComplaintId = id,
                    UserRole = UserRoles.MyRole(),
                    Time = DateTime.UtcNow,
                    CommentTime = DateTime.UtcNow,
                    SPointUserID = SessionManager.CurrentUser.ID,
                    UserName = SessionManager.CurrentUser.DisplayName(),
                    ProfileUrl = SessionManager.CurrentUser.ProfileUrl
                };
                response.Data = commentContainer;
            }
            else
            {
                response.Code = WebResponse.CODE_FAILURE;
            }

            return response;
        }

        /// <summary>
        /// Asks GetComments for at most two items ordered by Modified descending, so Data is a list
        /// of up to two comments, newest first.
        /// </summary>
        public static async Task<WebResponse> GetLastComment(int complaintSPID)
        {
            return await GetComments(complaintSPID, "Modified desc", 2);
        }

        /// <summary>
        /// Returns the comments for one complaint, optionally ordered and capped at top items
        /// (default 5000); when the list query fails, its response is returned unchanged.
        /// </summary>
        public static async Task<WebResponse> GetComments(int complaintSPID, string orderBy = null, int top = 5000)
        {
            var filter = String.Format("ComplaintItemIDId eq {0}", complaintSPID);
            var listName = COMMENT_TABLE.ListName;

            PeopleQuery peopleQuery;
            WebResponse response = await GenericListAPI.QueryList<Dorbelia.Comments.SPComment>(listName, new SPQuery { OrderBy = new string[] { orderBy }, Filter = filter, Top = top });
            peopleQuery = new PeopleQuery();
            //Get All user Ids and store to pass it up for people.
            if (response.IsSuccess && response.Data != null)
            {
                var spComments = response.Data as List<SPComment>;
                var comments = new List<Comment>();
                foreach (var spComment in spComments)
                {
                    // Items lacking a role or person id, or whose person id is not an integer, are
                    // dropped; UpdatedPersonID "17" with role "Distributor" is kept and queues
                    // (Distributor, 17) for the people lookup, while "abc" is skipped.
                    int userId = -1;
                    if (!string.IsNullOrEmpty(spComment.CommentsAddedBy)
                        && !string.IsNullOrEmpty(spComment.UpdatedPersonID)
                        && int.TryParse(spComment.UpdatedPersonID, out userId))
                    {
                        var comment = new Comment
                        {
                            Message = spComment.GF_Comments,
                            Id = spComment.Id,
                            SPCreatedTime = spComment.Created,
                            ComplaintId = spComment.ComplaintItemIDId,
                            UserRole = spComment.CommentsAddedBy,
                            Time = spComment.UpdatedTime,
                            CommentTime = spComment.Created,
                            SPointUserID = spComment.UpdatedPersonID,
                        };
                        comments.Add(comment);
                        peopleQuery.Add(spComment.CommentsAddedBy, userId);
                    }
                }

                // Data is replaced with the converted list before the people lookup, so if that
                // lookup fails, callers still get comments, just without UserName and ProfileUrl.
                response.Data = comments;


                var peopleResponse = await PeopleAPI.FetchPeople(peopleQuery);
                if (peopleResponse.IsSuccess && peopleResponse.Data != null)
                {
                    var people = peopleResponse.Data as List<Person>;
                    foreach (var comment in comments)
                    {
                        // A person matches on ID plus either Role or Title equal to the comment's
                        // role; if several match, the first one supplies the name and picture.
                        var filtered = people.Where(p => p.ID == comment.SPointUserID && (p.Role == comment.UserRole || p.Title == comment.UserRole));

                        if (filtered.Any())
                        {
                            var person = filtered.First();
                            comment.UserName = person.Name;
                            comment.ProfileUrl = person.ImageUrl;
                        }
                    }
                }
            }
            return response;
        }
    }
}
