/*
 * Reads and writes complaint items and their attached documents in SharePoint lists, acting for
 * the signed-in user held in SessionManager.CurrentUser. Writes turn a model or anonymous object
 * into list-item JSON with JSONHelper, send it through SharePointClient, and map a null or
 * non-success HTTP reply onto WebResponse.CODE_FAILURE. Reads build an OData filter string,
 * usually scoped by the user's role and ID or region, wrap it in an SPQuery with ordering, page
 * size and lookup expansions, and hand it to GenericListAPI. The static expansions, the Random and
 * the page sizes are shared by every call. Uploading a document takes three requests in order: the
 * file, then its item metadata, then a flag on the complaint.
 */
using System;
using SharePointREST.List;
using SPQuery = SharePointREST.Client.SPQuery;
using System.Text;
using Dorbelia.Session;
using System.Collections.Generic;
using WebResponse = Dorbelia.Api.WebResponse;
using ComplaintStatus = Dorbelia.Api.ComplaintStatus;
using JObject = Newtonsoft.Json.Linq.JObject;
using System.Net.Http;
using JsonConvert = Newtonsoft.Json.JsonConvert;
using SharePointREST.Client;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SharePointRESTConsole.Utils;
using Dorbelia.Api;
using Dorbelia.Model;
using Dorbelia.Config;
using Dorbelia.Translations;
using UserRoles = Dorbelia.Api.UserRoles;
using System.Linq;

namespace DorbeLia.API
{	
	public static class ComplaintAPI
    {
		/// <summary>
		/// Expansion definitions for the four person lookups on a complaint, each naming the lookup
		/// field and the columns pulled from the linked item. They are built once and reused by
		/// GetComplaint, GetActiveComplaints and GetUnassignedComplaints.
		/// </summary>
		static SharePointREST.Client.ExpandableItem X_DISTRIBUTOR = new SharePointREST.Client.ExpandableItem("DistributorID").AddColumns(new string[] {"Id", "DistributorName", "ContactPersonFirstName", "ContactPersonLastName", "ContactNumber", "ProfilePicture"});
        static SharePointREST.Client.ExpandableItem X_CUSTOMER = new SharePointREST.Client.ExpandableItem("CustomerId").AddColumns(new string[] { "Id", "MobileNumber", "First_Name", "LastName", "ProfilePicture" });
        static SharePointREST.Client.ExpandableItem X_RSE = new SharePointREST.Client.ExpandableItem("RSEID").AddColumns(new string[] { "Id", "MobileNumber", "RSEName", "ProfilePicture", "First_Name", "LastName" });
        static SharePointREST.Client.ExpandableItem X_SE = new SharePointREST.Client.ExpandableItem("ServiceEngineerId").AddColumns(new string[] { "Id", "MobileNumber", "First_Name", "LastName", "ProfilePicture" });
        /// <summary>
        /// Shared generator used only to append a random number to stored upload names. Two uploads
        /// by one user within the same second then differ by that number.
        /// </summary>
        static Random Random = new Random();
        /// <summary>
        /// Page sizes passed as Top. The value 20 is used by history, search and most RSE and
        /// regional lists, 10 by distributor lists, and the other 10 by a customer's own list.
        /// </summary>
        private const int RSE_PAGINATION_SIZE = 20;
        private const int DIST_PAGINATION_SIZE = 10;
        private const int CUST_PAGINATION_SIZE = 10;


        /// <summary>
        /// Posts a fixed document item whose only field is Comments to the complaint documents list
        /// and logs the raw reply. It takes no input, returns nothing, and reports no failure to
        /// the caller.
        /// </summary>
        public static async Task CreateComplaintDoc()
        {
     
            var cJson = new StringBuilder();
            cJson.Append("{'__metadata':{'type':'SP.Data.ComplaintDocumentsListItem'},'Comments':'Merge request body'}");

            var cRes = await SharePointREST.Client.SharePointClient.Post(ListNames.CampaintDocs, cJson.ToString(), true);
            Utils.Logger.WriteLine("Result: " + cRes);
        }

        /// <summary>
        /// Creates the complaint.
        /// </summary>
        /// <returns>The complaint.</returns>
        /// <param name="complaint">Complaint.</param>
        public static async Task<WebResponse> CreateComplaint(Complaint complaint, string distName)
        {
			WebResponse response = new WebResponse();


            // The complaint's region is taken from its RSE. A failed lookup keeps whatever
            // RegionIDId the caller set, but a successful reply whose Data is not an RSE sets it
            // to null.
            if (complaint.RSEIDId != null)
            {
                var rseResponse = await RSEAPI.GetByID((int)complaint.RSEIDId);
                if (rseResponse.IsSuccess && rseResponse.Data != null)
                {
                    var rse = rseResponse.Data as RSE;
                    complaint.RegionIDId = rse?.RegionIDId;
                }
            }

            // Without a region no complaint is posted, and the caller gets CODE_RETRY with no
            // message.
            if (complaint.RegionIDId == null)
            {
                response.Code = WebResponse.CODE_RETRY;
                return response;
            }
            
            // The caller's ComplaintID, status and updater fields are replaced before sending, so
            // a new complaint always starts as Assigned and is stamped with the current user, UTC
            // time and role.
            complaint.ComplaintID = string.Empty;
            complaint.CurrentStatus = ComplaintStatus.Assigned.Name;
            complaint.UpdatedPersonID = SessionManager.CurrentUser.ID;
            complaint.UpdatedDate = DateTime.UtcNow;
            complaint.UpdatedBy = UserRoles.MyRole();
            string cJson = JSONHelper.BuildListItem(ListNames.Camplaints, complaint);

           
            // A null reply means no HTTP answer was received, which is reported as an internal
            // error rather than as a status code.
            var postRes = await SharePointREST.Client.SharePointClient.Post(ListNames.Camplaints, cJson, true);
            if (postRes == null) {
                response.Code = WebResponse.CODE_FAILURE;
                response.Message = AppStrings.ResponseInternalError;
                return response;
            } 

            if (postRes.IsSuccessStatusCode)
            {
                var content = await postRes.Content.ReadAsStringAsync();
                // The new item's numeric Id is read from the JSON reply to log the creation in the
                // timeline along with distName. On success Code keeps whatever value new
                // WebResponse() gave it.
                TimeLineAPI.LogComplaintCreated(JObject.Parse(content)["Id"].Value<int>(), "", distName);
                response.Message = AppStrings.ResponseRequestCreated;
            }
            else {
                response.Code = WebResponse.CODE_FAILURE;
                // A non-success reply puts its HTTP status code into the message, for example
                // "Error Code: BadRequest".
                response.Message = "Error Code: "+ postRes.StatusCode;
            }
            
            return response;
        }

        public static async Task<WebResponse> GetComplaint(string complaintId)
        {
            // Single quotes are doubled to escape the OData string literal, so "AB'1" becomes
            // ComplaintID eq 'AB''1'. A null complaintId yields ComplaintID eq ''.
            string complaintQuery = "ComplaintID eq '" + complaintId?.Replace("'", "''") + "'";
            var query = new SPQuery()
            {
                Filter = complaintQuery,
                Top = 2
            }.AddExpansions(X_CUSTOMER, X_DISTRIBUTOR, X_RSE, X_SE);
            // The result is the matching complaint with its customer, distributor, RSE and service
            // engineer lookups expanded.
            return await GenericListAPI.GetOne<Complaint>(ListNames.Camplaints, query);
        }

        /// <summary>
        /// Returns the most recently modified complaint for one customer-product record, or null
        /// when the query fails or Data is not a Complaint.
        /// </summary>
        public static async Task<Complaint> GetLastComplaint(int cpId) {
            SPQuery query = new SPQuery()
            {
                Filter = $"CustomerAndProductIdId eq {cpId}",
                OrderBy = new[] { "Modified desc" },
                Top = 1

            };
            WebResponse response = await GenericListAPI.GetOne<Complaint>(ListNames.Camplaints, query);
            if (response.IsSuccess)
            {
                return response.Data as Complaint;
            }
            return null;
        }

        /// <summary>
        /// Uploads the complaint file.
        /// </summary>
        /// <returns>The complaint file.</returns>
        /// <param name="complaint">Complaint.</param>
        /// <param name="comment">Comment.</param>
        /// <param name="stream">File content.</param>
        /// <param name="path">File path.</param>
        public static async Task<WebResponse> UploadComplaintFile(Complaint complaint, string comment, System.IO.Stream stream, string path)
        {
            // Step 1 uploads the stream under a generated name. The user's original file name is
            // kept only in the UploadedFileName metadata.
            WebResponse response = new WebResponse();
            var user = SessionManager.CurrentUser;
            var ext = System.IO.Path.GetExtension(path);
            var fileName = System.IO.Path.GetFileName(path);
            var now = DateTime.UtcNow;
            // Name layout: user ID 17 and extension ".jpg" give "file17-" plus the UTC stamp in
            // yyyyMMdd_HH_mm_ss_ form, then the random number, then ".jpg".
            var dFile = "file" + user.ID + "-" + now.ToString("yyyyMMdd_HH_mm_ss_") + Random.Next().ToString() + ext;

            var uploadRes = await SharePointREST.Client.SharePointClient.UploadFile(ListNames.CampaintDocs,dFile,stream);

                    
			if (uploadRes != null && uploadRes.IsSuccessStatusCode)
			{
                var respString = await uploadRes.Content.ReadAsStringAsync();
                var respJson = JObject.Parse(respString);
                // The uploaded file's list item Id comes from ListItemAllFields in the upload
                // reply. Step 2 patches that item rather than creating a new one.
                var id = respJson["ListItemAllFields"]["Id"].ToString();
                JObject docJson = new JObject();
                docJson.Add("ComplaintItemIDId", complaint.Id);
                docJson.Add("GF_Comments", comment);
                // The uploader is linked through the lookup that matches their role. Any other
                // role sets no person lookup. int.Parse throws if the user ID is not numeric.
                if (user.Role == Role.SE)
                {
                    docJson.Add("ServiceEngineerIdId", int.Parse(user.ID));
                }
                else if (user.Role == Role.Customer)
                {
                    docJson.Add("CustomerIdId", int.Parse(user.ID));
				}
				else if (user.Role == Role.ASP || user.Role == Role.Distributor)
				{
					docJson.Add("DistributorIdId", int.Parse(user.ID));
				}
                docJson.Add("UploadedTime", DateTime.UtcNow);
                docJson.Add("UploadedFileName", fileName);
                docJson.Add("UpdatedPersonID",user.ID);
                docJson.Add("UploadedPersonName",user.DisplayName());
                docJson.Add("UploadedPersonRole", UserRoles.MyRole());
                var cJson = JSONHelper.BuildListItem("ComplaintDocuments",docJson);

                // Step 2 writes the metadata onto the document item, tying it to the complaint
                // through ComplaintItemIDId.
                var patchRes = await SharePointREST.Client.SharePointClient.UpdateItem(ListNames.CampaintDocs, id ,cJson);
				Utils.Logger.WriteLine("Upload result : " + patchRes?.StatusCode);
				// A null result is treated as a failed update.
				if (patchRes != null && patchRes.IsSuccessStatusCode)
				{
                    // Step 3: flag the complaint as having documents. A failed flag update sets
                    // Code 400.
                    var dJson = new
                    {
                        IsDocumentUploaded=true,
                        UpdatedPersonID = SessionManager.CurrentUser.ID,
                        UpdatedDate = DateTime.UtcNow,
                        UpdatedBy = UserRoles.MyRole()
					};
                    var ajson = JSONHelper.BuildListItem(ListNames.Camplaints, dJson);
                    var flagRes = await SharePointREST.Client.SharePointClient.UpdateItem(ListNames.Camplaints, (complaint.Id).ToString(), ajson);
                    if (flagRes == null || !flagRes.IsSuccessStatusCode)
                    {
                        response.Code = WebResponse.CODE_FAILURE;
                    }
				}
				else
				{
					response.Code = WebResponse.CODE_FAILURE;
				}

			}
			else {
                // An upload failure sets Code 400.
                response.Code = WebResponse.CODE_FAILURE;
                // On upload failure only the reply and its reason are logged. The metadata and
                // flag steps are not attempted.
                Utils.Logger.WriteLine("Addres status "+uploadRes);
                Utils.Logger.WriteLine("Addres reason "+uploadRes?.ReasonPhrase);
			}

			return response;
        }

        /// <summary>
        /// Gets the active complaints.
        /// </summary>
        /// <returns>The active complaints.</returns>
        public static async Task<WebResponse> GetActiveComplaints()
        {
			// The filter depends on role. For Distributor and ASP users the query object carries
			// the expansions and a page size of 10. For SE users it has neither.
			string complaintQuery = "";


			SPQuery query = null;
            var user = SessionManager.CurrentUser;
            {
                // Distributor and ASP users see their open complaints that already have a service
                // engineer and are currently with either the engineer or the distributor.
                if (user.Role == Role.Distributor || user.Role == Role.ASP)
                {
                    
                    complaintQuery = "(DistributorIDId eq " + user.ID + ") and ServiceEngineerIdId ne null "+
                        " and (CurrentStatus ne 'Resolved' and CurrentStatus ne 'Closed') and (AssignedToRole eq 'Service Engineer' or AssignedToRole eq 'Distributor')";
                    query = new SPQuery()
                    {
                        Filter = complaintQuery,
                        OrderBy = new[] { "Created desc" },
                        Top = DIST_PAGINATION_SIZE
                    }.AddExpansions(X_CUSTOMER, X_DISTRIBUTOR, X_RSE, X_SE);
                }
                else if (user.Role == Role.SE)
                {
                    // A service engineer sees open complaints naming them that are currently
                    // assigned to the Service Engineer role.
                    complaintQuery = "ServiceEngineerIdId eq " + SessionManager.CurrentUser.ID + " and AssignedToRole eq 'Service Engineer' " +
									 " and CurrentStatus ne 'Resolved' and CurrentStatus ne 'Closed'";
                    query = new SPQuery()
                    {
                        Filter = complaintQuery,
                        OrderBy = new[] { "Created desc" }
                    };
                }
            }
            // For any other role complaintQuery stays empty and query stays null, and that null is
            // what is handed to QueryList.
            Utils.Logger.WriteLine("Complaint list query " + complaintQuery);
            return await GenericListAPI.QueryList<Complaint>(ListNames.Camplaints, query);
        }

        public static async Task<WebResponse> GetUnassignedComplaints()
        {
            string complaintQuery = "";
            SPQuery query = null;
            var user = SessionManager.CurrentUser;
			// Only the Distributor role is served here. ASP users and every other role get
			// CODE_FAILURE without a request being made.
			if (user.Role != Role.Distributor)
			{
                return new WebResponse() { Code = WebResponse.CODE_FAILURE };
			}
			
			// Complaints still with the distributor, excluding closed or resolved ones and items
			// whose ComplaintID is null or empty.
			complaintQuery = "DistributorIDId eq " + user.ID + " and AssignedToRole eq 'Distributor'" +
				" and CurrentStatus ne 'Resolved' and CurrentStatus ne 'Closed' and ComplaintID ne null and ComplaintID ne ''";
			query = new SPQuery()
			{
				Filter = complaintQuery,
				OrderBy = new[] { "Created desc" },
                Top = DIST_PAGINATION_SIZE
            }.AddExpansions(X_CUSTOMER, X_DISTRIBUTOR, X_RSE, X_SE);
            return await GenericListAPI.QueryList<Complaint>(ListNames.Camplaints, query);

        }

        /// <summary>
        /// Gets the complaints history.
        /// </summary>
        /// <returns>The complaints history.</returns>
        public static async Task<WebResponse> GetComplaintsHistory()
        {
			string complaintQuery = "";
			
			var user = SessionManager.CurrentUser;
            SPQuery query;
            {
                // Resolved or Closed complaints are shown for distributors, ASPs, engineers and
                // regional managers, but only Closed ones for an RSE. Any other role leaves the
                // filter empty while Top and ordering still apply.
                switch (user.Role)
                {
					case Role.Distributor:
					case Role.ASP:
                        complaintQuery = "DistributorIDId eq " + user.ID + " and (CurrentStatus eq '"+ComplaintStatus.Resolved.Name
                            + "' or CurrentStatus eq '"+ComplaintStatus.Closed.Name+"')";
						break;
					case Role.SE:
						complaintQuery = "ServiceEngineerIdId eq " + user.ID + " and (CurrentStatus eq '" + ComplaintStatus.Resolved.Name
							+ "' or CurrentStatus eq '" + ComplaintStatus.Closed.Name + "')";
						break;
					case Role.RSE:
						complaintQuery = "RSEIDId eq " + user.ID + " and CurrentStatus eq '" + ComplaintStatus.Closed.Name + "'";
						break;
                    case Role.Regional_Service_Manager:
						// Regional managers are scoped by RegionID rather than by their user ID.
						complaintQuery = string.Format("RegionIDId eq {0} and (CurrentStatus eq '{1}' or CurrentStatus eq '{2}')",
						                               user.RegionID, 
                                                       ComplaintStatus.Resolved.Name, ComplaintStatus.Closed.Name);
						break;
				}
                query = new SPQuery()
                {
                    Filter = complaintQuery,
                    Top = RSE_PAGINATION_SIZE,
                    OrderBy = new[] { "Created desc" }
                };
            }
            Utils.Logger.WriteLine("Complaint list query " + complaintQuery);
            return await GenericListAPI.QueryList<Complaint>(ListNames.Camplaints,query);
        }

        /// <summary>
        /// Lists the signed-in customer's complaints, newest first and 10 per page, with no status
        /// filter and no expansions.
        /// </summary>
        public static async Task<WebResponse> GetComplaintsRaisedByUser() {
            var user = SessionManager.CurrentUser;
			string complaintQuery = "CustomerIdId eq "+user.ID;
            SPQuery query = new SPQuery()
			{
				Filter = complaintQuery,
				Top = CUST_PAGINATION_SIZE,
				OrderBy = new[] { "Created desc" }
			};

            return await GenericListAPI.QueryList<Complaint>(ListNames.Camplaints,query);
        }

        public static async Task<WebResponse> GetComplaintDocuments(int complaintId)
        {
            var user = SessionManager.CurrentUser;
            // The filter string also carries a $select clause that adds LinkFilename to all
            // columns, so it is passed to QueryList as raw text rather than as an SPQuery.
            string complaintQuery = "ComplaintItemIDId eq " + complaintId.ToString();
			complaintQuery += "&$select=LinkFilename,*";
             Utils.Logger.WriteLine("Complaint file list query " + complaintQuery);
            return await GenericListAPI.QueryList<ComplaintDocument>(ListNames.CampaintDocs, complaintQuery);
        }


        public static async Task<WebResponse> SearchRequests(string searchingText) {
            // A null searchingText throws here. Surrounding spaces are removed before matching.
            string searchText = searchingText.Trim();

            string complaintQuery = "";

            var uid = SessionManager.CurrentUser.ID;
            var role = SessionManager.CurrentUser.Role;
            // Each role prefix ends in " and " so the substring clause can be appended. Roles not
            // listed, such as Management, get no prefix and search every complaint.
            switch(role) {
                case Role.Customer:
				complaintQuery = "CustomerIdId eq "+uid+" and ";
				break;
				case Role.ASP:
				case Role.Distributor:
				// Distributors and engineers do not see complaints with status Not-Accepted.
				// Engineers also do not see complaints currently assigned back to the Distributor.
				complaintQuery = "DistributorIDId eq "+uid+" and CurrentStatus ne 'Not-Accepted' and ";
				break;
                case Role.SE:
                complaintQuery = "ServiceEngineerIdId eq "+uid+" and CurrentStatus ne 'Not-Accepted' and AssignedToRole ne 'Distributor' and ";
                break;
				case Role.RSE:
                complaintQuery = "RSEIDId eq "+uid+" and ";
                break;
				case Role.Regional_Service_Manager:
                complaintQuery = "RegionIDId eq " + SessionManager.CurrentUser.RegionID + " and ";
                break;
			}

			// Matches any ComplaintID containing the text, with quotes doubled. For example, AB'1
			// becomes substringof('AB''1',ComplaintID).
			complaintQuery += "substringof('" + searchText.Replace("'", "''") + "',ComplaintID)";
            var query = new SPQuery()
            {
                Filter = complaintQuery,
				Top = RSE_PAGINATION_SIZE,
	            OrderBy = new[] { "Created desc" }
            };
            
			// This method and GetRSESelfIssues query ListNames.Camplaints ("Complaint"), the same
			// list as the other complaint queries here, passing it through a local listTitle.
			var listTitle = ListNames.Camplaints;
            return await GenericListAPI.QueryList<Complaint>(listTitle,query);
        }

        public static async Task<WebResponse> ExecuteNextReqest(string nextQuery)
        {
            // Fetches a further page by passing the next-page query text given by an earlier
            // QueryList reply, with no filter of its own.
            var query = new SPQuery()
            {
                NextQuery = nextQuery
			};

			return await GenericListAPI.QueryList<Complaint>(ListNames.Camplaints, query);
        }

        /// <summary>
        /// Writes a rating and marks RatingGiven, then may close the complaint. The close step runs
        /// only after a successful write.
        /// </summary>
        public static async Task<WebResponse> UpdateCustomerRating(string complaintId, int rating, string comments, bool isCustomerLogin, string oldStatus )
        {
            WebResponse response = new WebResponse();
            string bJson = null;
            // A customer's score goes to ServiceEngineerRating, anyone else's to CustomerRating, each
            // with its own comments field.
            if (isCustomerLogin)
            {
                var cr = new
                {
                    ServiceEngineerRating = rating,
                    ServiceEngineerRatingComments = comments,
                    RatingGiven = true,
                    UpdatedPersonID = SessionManager.CurrentUser.ID,
                    UpdatedDate = DateTime.UtcNow,
                    UpdatedBy = UserRoles.MyRole()
                };
                bJson = JSONHelper.BuildListItem(ListNames.Camplaints, cr);
            }
            else {
                var cr = new
                {
                    CustomerRating = rating,
                    CustomerRatingComments = comments,
                    RatingGiven = true,
                    UpdatedPersonID = SessionManager.CurrentUser.ID,
                    UpdatedDate = DateTime.UtcNow,
                    UpdatedBy = UserRoles.MyRole()
                };
				bJson = JSONHelper.BuildListItem(ListNames.Camplaints, cr);
            }
            
			var res = await SharePointREST.Client.SharePointClient.UpdateItem(ListNames.Camplaints,complaintId,bJson);
			if(res == null || !res.IsSuccessStatusCode) {
                response.Code = WebResponse.CODE_FAILURE;
            } else if(isCustomerLogin && rating>DorbeliaConfiguration.LOW_RATING_THRESHOLD) {
                // complaintId must be numeric here, or int.Parse throws. oldStatus is passed on to
                // the workflow as the complaint's status before closing.
                await Dorbelia.Api.WorkFlowAPI.CloseComplaint(int.Parse(complaintId), oldStatus, null);
            }
            return response;
		}

        public static async Task<WebResponse> AddCustomerProductRelation(int complaintId, int customerProductId, int productId)
        {
            // Links the complaint to a customer-product record and a product model and stamps who
            // changed it. Success or failure is judged only by the HTTP reply.
            var bJson = new {
                CustomerAndProductIdId = customerProductId,
                ProductModelIdId = productId,
                UpdatedPersonID = SessionManager.CurrentUser.ID,
                UpdatedDate = DateTime.UtcNow,
                UpdatedBy = UserRoles.MyRole()
            };
            string uJson = JSONHelper.BuildListItem(ListNames.Camplaints, bJson);
            Utils.Logger.WriteLine("Delta => " + uJson);
				
            var res = await SharePointREST.Client.SharePointClient.UpdateItem(ListNames.Camplaints,complaintId.ToString(),uJson);
            return new WebResponse() { Code = (res != null && res.IsSuccessStatusCode) ? WebResponse.CODE_SUCCESS : WebResponse.CODE_FAILURE };
        }

		/// <summary>
		/// Updates the POD status for service from Distributor
		/// </summary>
		/// <returns>The POD status.</returns>
		/// <param name="id">Complaint identifier.</param>
		/// <param name="pod">POD status Value</param>
        public static async Task<WebResponse> UpdatePODStatus(int id, string pod)
        {
			// Only PODStatus and the updater stamps are sent, so the complaint's other fields are
			// left untouched.
			var docs = new
				    {
					    PODStatus = pod,
					    UpdatedPersonID = SessionManager.CurrentUser.ID,
					    UpdatedDate = DateTime.UtcNow,
					    UpdatedBy = UserRoles.MyRole()
				    };
            string uJson = JSONHelper.BuildListItem(ListNames.Camplaints, docs);
            var res = await SharePointREST.Client.SharePointClient.UpdateItem(ListNames.Camplaints,id.ToString(),uJson);
            return new WebResponse() { Code = (res != null && res.IsSuccessStatusCode) ? WebResponse.CODE_SUCCESS : WebResponse.CODE_FAILURE };
        }

        /// <summary>
        /// Stamps the updater fields on the caller's object, which the caller will see changed, and
        /// then writes the whole complaint back.
        /// </summary>
        public static async Task<WebResponse> UpdateComplaint(Complaint complaint)
        {
            WebResponse response = new WebResponse();
            var user = SessionManager.CurrentUser;
			complaint.UpdatedPersonID = user.ID;
            complaint.UpdatedDate = DateTime.UtcNow;
            complaint.UpdatedBy = UserRoles.MyRole();
            // Id, Created and the expanded lookups are stripped because SharePoint rejects writes
            // to them. Every other serialised property is sent, so unset properties overwrite
            // stored values.
            var jprop = JSONHelper.BuildSPObject(ListNames.Camplaints, complaint);
            jprop.Remove("Id");
            jprop.Remove("Created");
            jprop.Remove("RSEID");
            jprop.Remove("CustomerId");
            jprop.Remove("DistributorID");
            jprop.Remove("ServiceEngineerId");
            var json = JsonConvert.SerializeObject(jprop);
            Utils.Logger.WriteLine("Delta => " + json);
			// A null or non-success reply gives CODE_FAILURE. Otherwise Code keeps its default.
			var pres = await SharePointREST.Client.SharePointClient.UpdateItem(ListNames.Camplaints,complaint.Id.ToString(),json);
            if(pres == null || !pres.IsSuccessStatusCode) {
                response.Code = WebResponse.CODE_FAILURE;
            }
			return response;
       }
        /// <summary>
        /// Generic editing of complaint for attributes
        /// </summary>
        /// <returns>The complaint details.</returns>
        /// <param name="complaintId">Complaint identifier.</param>
        /// <param name="complaintDelta">Complaint delta with att and val</param>
        public static async Task<WebResponse> EditComplaintDetails(int complaintId, object complaintDelta, Dictionary<string, string> extra)
        {
            WebResponse response = new WebResponse();
            // Only the properties of complaintDelta, together with the extra name/value pairs, go
            // into the body. This makes it a partial update, unlike UpdateComplaint.
            string bJson = JSONHelper.BuildListItem(ListNames.Camplaints, complaintDelta,extra);
			// The "*" argument is the same one DeleteComplaintFile passes to DeleteItem.
			var pres = await SharePointREST.Client.SharePointClient.UpdateItem(ListNames.Camplaints, complaintId.ToString(), bJson, "*");
            if(pres == null || !pres.IsSuccessStatusCode) {
                response.Code = WebResponse.CODE_FAILURE;
            }
	
			return response;
		}

        /// <summary>
        /// Gets the rs external issues.
        /// </summary>
        /// <returns>The rs external issues.</returns>
        public static async Task<WebResponse> GetRSESelfIssues() 
        {
			// Open complaints of the signed-in RSE that are currently assigned to the Regional
			// Service Engineer role. Here the RSE ID is compared as a quoted string.
			string complaintQuery = "RSEIDId eq '"+SessionManager.CurrentUser.ID+"'"+" and AssignedToRole eq 'Regional Service Engineer'" +
				" and CurrentStatus ne 'Resolved' and CurrentStatus ne 'Closed'";
            SPQuery query = new SPQuery()
			{
				Filter = complaintQuery,
				Top = RSE_PAGINATION_SIZE,
                OrderBy = new[] { "Created desc" }
			};
			var listTitle = ListNames.Camplaints;
            return await GenericListAPI.QueryList<Complaint>(listTitle, query);
		}
		
		public static async Task<WebResponse> GetDistributorIssues()
		{
			var user = SessionManager.CurrentUser;
            string complaintQuery = "";
			// RSE users see their own open complaints that are with a distributor or engineer.
			// Regional managers see their region's and also include ones with an RSE. Management
			// and any other role see all open complaints in those three assignments.
			switch (user.Role)
			{
				case Role.RSE:
                    complaintQuery = "RSEIDId eq '" + user.ID + "' and (AssignedToRole eq 'Distributor' or AssignedToRole eq 'Service Engineer') and CurrentStatus ne 'Resolved' and CurrentStatus ne 'Closed' and ComplaintID ne null and ComplaintID ne ''";
					break;
                case Role.Regional_Service_Manager:
                    // Every branch also drops complaints whose ComplaintID is null or empty.
                    complaintQuery = string.Format("RegionIDId eq '{0}'",user.RegionID) + " and (AssignedToRole eq 'Distributor' or AssignedToRole eq 'Service Engineer' or AssignedToRole eq 'Regional Service Engineer') and CurrentStatus ne 'Resolved' and CurrentStatus ne 'Closed' and ComplaintID ne null and ComplaintID ne ''";
					break;
                case Role.Management:
				default:
					complaintQuery = "(AssignedToRole eq 'Distributor' or AssignedToRole eq 'Service Engineer' or AssignedToRole eq 'Regional Service Engineer')"+
                                     " and CurrentStatus ne 'Resolved' and CurrentStatus ne 'Closed' and ComplaintID ne null and ComplaintID ne ''";
					break;
			}

			SPQuery query = new SPQuery()
			{
				Filter = complaintQuery,
				OrderBy = new[] { "Created desc" },
                Top = RSE_PAGINATION_SIZE
			};

            return await GenericListAPI.QueryList<Complaint>(ListNames.Camplaints,query);
		}

        /// <summary>
        /// Gets the count of requests for the given query
        /// </summary>
        /// <returns>The count.</returns>
        /// <param name="query">Filter query.</param>
        public static async Task<WebResponse> GetCount(string query)
        {
			// The query text is passed through unchanged as the count filter, and the result comes
			// back wrapped in a WebResponse. GetCount2 returns a bare int from SharePointBroker
			// instead.
			return await GenericListAPI.GetCount(ListNames.Camplaints, query);
        }

        public static async Task<WebResponse> GetFOCIssues()
        {
            var user = SessionManager.CurrentUser;
            // The base filter is open complaints with FOC requested. RSE users and regional
            // managers get a scoping clause put in front, and all other roles see every match. For
            // example, RSE 17 gives RSEIDId eq '17' and FOCRequested eq 1 and ...
            string complaintQuery = "FOCRequested eq 1"+ " and CurrentStatus ne 'Closed' and CurrentStatus ne 'Resolved'";
            switch (user.Role)
			{
				case Role.RSE:
                    complaintQuery = "RSEIDId eq '" + user.ID + "'"+" and "+ complaintQuery;
					break;
				case Role.Regional_Service_Manager:
                    complaintQuery = string.Format("RegionIDId eq '{0}'", user.RegionID) + " and " + complaintQuery;
					break;
			}

			SPQuery query = new SPQuery()
			{
				Filter = complaintQuery,
				OrderBy = new[] { "Created desc" },
                Top = RSE_PAGINATION_SIZE
			};

            return await GenericListAPI.QueryList<Complaint>(ListNames.Camplaints,query);
		}

        public static async Task<WebResponse> GetResolvedIssues()
		{
			var user = SessionManager.CurrentUser;
			// Resolved complaints, scoped in the same way. Closed ones are not shown at all.
			string complaintQuery = "CurrentStatus eq 'Resolved'";
			switch (user.Role)
			{
				case Role.RSE:
                    complaintQuery = "RSEIDId eq '" + user.ID + "'" + " and " + complaintQuery;
					break;
				case Role.Regional_Service_Manager:
                    complaintQuery = string.Format("RegionIDId eq '{0}'",user.RegionID) + " and " + complaintQuery;
					break;
			}

			SPQuery query = new SPQuery()
			{
				Filter = complaintQuery,
				OrderBy = new[] { "Created desc" },
                Top = RSE_PAGINATION_SIZE
			};

            return await GenericListAPI.QueryList<Complaint>(ListNames.Camplaints,query);
		}

        public static async Task<WebResponse> GetSpareOnHoldIssues()
        {
            var user = SessionManager.CurrentUser;
         
            // Open complaints held for spares, with the same RSE and regional scoping and unscoped
            // for other roles.
            string complaintQuery = "OnHoldForSpares eq 1"+ " and CurrentStatus ne 'Closed' and CurrentStatus ne 'Resolved'";
            switch (user.Role)
			{
				case Role.RSE:
                    complaintQuery = "RSEIDId eq '" + user.ID + "'" + " and " + complaintQuery;
					break;
				case Role.Regional_Service_Manager:
                    complaintQuery = string.Format("RegionIDId eq '{0}'",user.RegionID) + " and " + complaintQuery;
					break;
			}

			SPQuery query = new SPQuery()
			{
				Filter = complaintQuery,
				OrderBy = new[] { "Created desc" },
                Top = RSE_PAGINATION_SIZE
			};

            return await GenericListAPI.QueryList<Complaint>(ListNames.Camplaints,query);
		}

        public static async Task<WebResponse> GetHighPriorityIssues()
        {
            var user = SessionManager.CurrentUser;
            // Open high-priority complaints, with the same prefix scoping as the FOC and spares
            // lists.
            string complaintQuery = "HighPriority eq 1"+ " and CurrentStatus ne 'Closed' and CurrentStatus ne 'Resolved'";
            switch (user.Role)
			{
				case Role.RSE:
                    complaintQuery = "RSEIDId eq '" + user.ID + "'" + " and " + complaintQuery;
					break;
				case Role.Regional_Service_Manager:
                    complaintQuery = string.Format("RegionIDId eq '{0}'",user.RegionID) + " and " + complaintQuery;
					break;
			}

			SPQuery query = new SPQuery()
			{
				Filter = complaintQuery,
				OrderBy = new[] { "Created desc" },
                Top = RSE_PAGINATION_SIZE
			};

            return await GenericListAPI.QueryList<Complaint>(ListNames.Camplaints,query);
		}


        public static async Task<int> GetCount2(string query)
        {
			// The same count as GetCount, but taken through SharePointBroker and returned as a
			// plain number.
			return await SharePointBroker.GetCount(ListNames.Camplaints, query);
        }


        public static async Task<WebResponse> GetLowRatedIssues() 
        {
			var user = SessionManager.CurrentUser;
			string complaintQuery = "";
            // Low-rated means a service engineer rating at or below LOW_RATING_THRESHOLD. Only
            // Closed complaints are left out, so Resolved ones still appear.
            switch (user.Role)
			{
				case Role.RSE:
                    complaintQuery = string.Format("RSEIDId eq '{0}' and ServiceEngineerRating le '{1}' and CurrentStatus ne 'Closed'",user.ID,DorbeliaConfiguration.LOW_RATING_THRESHOLD);
					break;
				case Role.Regional_Service_Manager:
                    complaintQuery = string.Format("RegionIDId eq '{0}' and ServiceEngineerRating le '{1}' and CurrentStatus ne 'Closed'", user.RegionID, DorbeliaConfiguration.LOW_RATING_THRESHOLD);
					break;
                case Role.Management:
				default:
                    complaintQuery = string.Format("ServiceEngineerRating le '{0}' and CurrentStatus ne 'Closed'", DorbeliaConfiguration.LOW_RATING_THRESHOLD);
					break;
			}

			SPQuery query = new SPQuery()
			{
				Filter = complaintQuery,
				OrderBy = new[] { "Created desc" },
                Top = RSE_PAGINATION_SIZE
			};

            return await GenericListAPI.QueryList<Complaint>(ListNames.Camplaints,query);
        }


        public static async Task<WebResponse> GetIssuesByCustomerOrDistributor(int id, bool isCustomer)
        {
            var uid = SessionManager.CurrentUser.ID;
            // The caller chooses whether id names a customer or a distributor. The result is
            // always narrowed to complaints whose RSE is the signed-in user, whatever their role.
            var complaintQuery = isCustomer ? $"CustomerIdId eq {id}" : $"DistributorIDId eq {id}";

            SPQuery query = new SPQuery()
            {
                Filter = complaintQuery + " and RSEIDId eq "+uid + " and ComplaintID ne null and ComplaintID ne ''",
                OrderBy = new[] { "Created desc" }
                            ,
                Top = RSE_PAGINATION_SIZE
            };

            return await GenericListAPI.QueryList<Complaint>(ListNames.Camplaints, query);
        }

        public static async Task<WebResponse> GetRSEEscalatedIssues()
        {
            string complaintQuery = null;
            var user = SessionManager.CurrentUser;

			// Open escalated complaints, scoped to the RSE or the region. Management and every
			// other role get the same unscoped filter.
			switch (user.Role)
			{
				case Role.RSE:
                    complaintQuery = "RSEIDId eq '" + user.ID + "' and Escalated eq 1  and CurrentStatus ne 'Resolved' and CurrentStatus ne 'Closed'";
					break;
				case Role.Regional_Service_Manager:
                    complaintQuery = string.Format("RegionIDId eq '{0}' and Escalated eq 1  and CurrentStatus ne 'Resolved'"+
                    " and CurrentStatus ne 'Closed'",user.RegionID);
					break;
				case Role.Management:
                    complaintQuery = "Escalated eq 1  and  CurrentStatus ne 'Resolved' and CurrentStatus ne 'Closed'";
					break;
				default:
                    complaintQuery = "Escalated eq 1  and  CurrentStatus ne 'Resolved' and CurrentStatus ne 'Closed'";
					break;
			}

			SPQuery query = new SPQuery()
			{
				Filter = complaintQuery,
				OrderBy = new[] { "Created desc" },
                Top = RSE_PAGINATION_SIZE
			};

            return await GenericListAPI.QueryList<Complaint>(ListNames.Camplaints,query);
        }

        public static async Task<WebResponse> DeleteComplaintFile(int? DocumentId)
        {
            WebResponse response = new WebResponse();
			// The response starts as a failure and becomes a success only on a successful delete
			// reply. A null DocumentId throws InvalidOperationException at the cast before any
			// request is made.
			response.Code = WebResponse.CODE_FAILURE;
            HttpResponseMessage delRes = await SharePointREST.Client.SharePointClient.DeleteItem(ListNames.CampaintDocs, (int)DocumentId,"*");
			if (delRes != null && delRes.IsSuccessStatusCode)
			{
				response.Code = WebResponse.CODE_SUCCESS;
			}
            return response;
        }

		public static async Task<bool> IsVisited(string complaintId)
		{
			// Looks the complaint up by its ComplaintID text, not by its item Id. A failed lookup
			// counts as not visited.
			var res = await GetComplaint(complaintId);
			if (!res.IsSuccess)
			{
				return false;
			}
			var complaint = res.Data as Complaint;
			// A visit counts only when both the latitude and longitude strings are non-empty. One
			// coordinate alone returns false.
			return (!string.IsNullOrEmpty(complaint.MyVisitLatitude)) && (!string.IsNullOrEmpty(complaint.MyVisitLongitude));
		}

        public static async Task<bool> IsFoc(string complaintId)
        {
            // A failed lookup is reported as not FOC, the same answer as an explicit false.
            var res = await GetComplaint(complaintId);
            if (!res.IsSuccess)
            {
                return false;
            }
            var complaint = res.Data as Complaint;
            // Only a stored true value counts as FOC requested.
            return (complaint.FOCRequested == true);
        }
    }
}
