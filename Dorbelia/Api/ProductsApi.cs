/*
 * Reads and writes the Products and Customer And Products SharePoint lists, uploads files to the
 * Product Images library, and wraps each outcome in a WebResponse. Queries are built as OData
 * filter text, and single quotes in user text are doubled before it goes inside a string literal.
 * ProductQueries supplies reusable paged SPQuery objects, and the Execute...Reqest methods run a
 * next-page query string against the same list. Write methods first turn a model into a list item
 * with JSONHelper.BuildListItem, then post or update it, mapping null responses and error statuses
 * to CODE_FAILURE.
 */
using SharePointREST.Client;
using SharePointREST.List;
using SharePointRESTConsole.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Utils;
using Dorbelia.Session;
using Newtonsoft.Json;
using Dorbelia.Translations;
using Newtonsoft.Json.Linq;
using DorbeLia.API;
using SharePointREST.Utils;

namespace Dorbelia.Api
{
	internal class ProductQueries
	{
		public static SPQuery BatchedProductsQuery()
		{
			return new SPQuery()
			{
				Batching = BatchTraversal.Automatic,
				Top = 20,
			};
		}

		public static SPQuery BatchedSearchByProductCodeQuery(string SearchText)
		{
			// Trims the text and doubles each single quote, so O'Neil becomes O''Neil inside the
			// quoted literal. SearchText must not be null.
			SearchText = SearchText.Trim().Replace("'", "''");
			var filter = $"substringof('{SearchText}', ProductCode)";

			return new SPQuery()
			{
				Batching = BatchTraversal.Automatic,
				Filter = filter,
				Top = 20,
			};
		}

		public static SPQuery BatchedSearchByProductNameQuery(string SearchText)
		{
			SearchText = SearchText.Trim().Replace("'", "''");
			var filter = $"substringof('{SearchText}', ProductName)";

			return new SPQuery()
			{
				Batching = BatchTraversal.Automatic,
				Filter = filter,
				Top = 20
			};
		}
	}

	public static class ProductsApi
	{
		static Random Random = new Random();
		/// <summary>
		/// Expands the ProductId lookup with its ProductName and ProductCode columns, the same keys
		/// the ProductName and ProductCodes getters read. GetCustomerProducts adds it to its query.
		/// </summary>
		private static ExpandableItem X_PRODUCT = new ExpandableItem("ProductId").AddColumns("ProductName", "ProductCode");

		public static async Task<WebResponse> UploadProductImage(Stream stream, string path)
		{
			var response = new WebResponse();
			var user = SessionManager.CurrentUser;


			var extension = Path.GetExtension(path);

			var originalFileName = System.IO.Path.GetFileName(path);
			var datetime = DateTime.UtcNow;
			// Combines user id, UTC time to the second and a random number, keeping the original
			// extension. For user 7 and a .jpg file the name reads
			// file7-<yyyyMMdd_HH_mm_ss_><number>.jpg.
			var fileName = "file" + user.ID + "-" + datetime.ToString("yyyyMMdd_HH_mm_ss_") + Random.Next().ToString() + extension;
			// Rewinds the stream so the upload sends it from its first byte even if it was read
			// before.
			stream.Position = 0;
			HttpResponseMessage uploadResponse = await SharePointClient.UploadFile("Product Images", fileName, stream);

			if (uploadResponse != null && uploadResponse.IsSuccessStatusCode)
			{
				var responseMessage = await uploadResponse.Content.ReadAsStringAsync();
				var json = JObject.Parse(responseMessage);
				// The id of the list item behind the uploaded file, used to attach the uploader's
				// details to it.
				var ListItemAllFields = json["ListItemAllFields"];
				var id = ListItemAllFields["Id"].ToString();

				dynamic model = new { FileName = originalFileName, UploaderId = user.ID, UploaderName = user.DisplayName(), Role = UserRoles.MyRole(), Timestamp = DateTime.UtcNow };
				var itemToUpdate = JSONHelper.BuildListItem("ProductImages", model);

				SharePointClient.UpdateItem("Product Images", id, itemToUpdate);
				// On success, Data is the file's path under ProductImagesRoot, built from the
				// generated name rather than the original one.
				response.Data = EndPoints.ProductImagesRoot + fileName;
			}
			else
			{
				response.Code = WebResponse.CODE_FAILURE;
			}

			return response;
		}

		public static async Task<WebResponse> AddCustomerAndProducts(CustomerAndProducts customerProduct)
		{
			var response = new WebResponse();

			var data_obj = JSONHelper.BuildListItem("CustomerAndProducts", customerProduct);

			var postResponse = await SharePointClient.Post("Customer And Products", data_obj);

			if (postResponse == null)
			{
				response.Code = WebResponse.CODE_FAILURE;
				response.Message = AppStrings.ResponseInternalError;
				return response;
			}

			if (postResponse.IsSuccessStatusCode)
			{
				response.Message = "Customer And Products created successfully";
				var responseStr = await postResponse.Content.ReadAsStringAsync();
				var json = JObject.Parse(responseStr);
				var jsonToken = (JToken)json;
				// The whole response body is read back into a CustomerAndProducts, so Data carries
				// the values the server returned.
				var custAndProd = jsonToken.ToObject<CustomerAndProducts>();

				response.Data = custAndProd;
			}
			else
			{
				response.Code = WebResponse.CODE_FAILURE;
				response.Message = "Error Code: " + postResponse.StatusCode.ToString();
			}

			return response;
		}

		public static async Task<WebResponse> GetCustomerAndProducts(int Id)
		{
			string query = "";
			query = "Id eq " + Id.ToString();

			// Requests the lookup's name and code so the result's ProductName and ProductCodes can
			// fall back to them.
			string expand = ("&$select=*,ProductId/ProductName,ProductId/ProductCode&$expand=ProductId");
			Logger.WriteLine("Complaint file list query " + query);
			return await GenericListAPI.QueryList<CustomerAndProducts>("Customer And Products", query, expand);
		}

		public static async Task<WebResponse> GetCustomerAndProducts(int customerId, int productId)
		{
			string query = "";
			query = "CustomerIdId eq " + customerId.ToString() + " and ProductIdId eq " + productId.ToString();

			Logger.WriteLine("Complaint file list query " + query);
			// The lookup's name and code are not requested here, so those getters only return
			// explicitly set values.
			return await GenericListAPI.QueryList<CustomerAndProducts>("Customer And Products", query, null);
		}


		public static async Task<WebResponse> ExecuteNextProductReqest(string nextQuery)
		{

			return await GenericListAPI.QueryList<Product>("Products", new SPQuery()
			{
				NextQuery = nextQuery
			});
		}
		public static async Task<WebResponse> GetAllProducts(string searchText)
		{

			SPQuery query = new SPQuery()
			{
				OrderBy = new[] { "Title asc" },
				Top = 10

			};
			if (!string.IsNullOrEmpty(searchText))
			{
				// Unlike the other searches, this text is not trimmed, and only Title is matched.
				query.Filter = $"substringof('{searchText.Replace("'", "''")}',Title)";
			}
			return await GenericListAPI.QueryList<Product>("Products", query);
		}

		public static async Task<WebResponse> ExecuteNextReqest(string nextQuery)
		{

			return await GenericListAPI.QueryList<CustomerAndProducts>("Customer And Products", new SPQuery()
			{
				NextQuery = nextQuery
			});
		}

		public static async Task<WebResponse> GetCustomerProducts(string customerId, string searchText)
		{

			searchText = searchText?.Trim().Replace("'", "''");

			// customerId goes in unquoted, as a number comparison on the lookup id.
			string filter = $"CustomerIdId eq {customerId}";

			if (!string.IsNullOrEmpty(searchText))
			{
				// A match in product title, identification number, invoice number or product code
				// keeps the item. All four conditions sit in one parenthesised group, so the
				// customer condition applies to each.
				filter += $" and (substringof('{searchText}',ProductId/Title) or substringof('{searchText}',IdentificationNumber) or substringof('{searchText}',InvoiceNo) or substringof('{searchText}', ProductId/ProductCode))";
			}

			var query = new SPQuery()
			{
				Filter = filter,
				OrderBy = new[] { "Created desc" },
				Top = 10

			}.AddExpansions(X_PRODUCT);

			return await GenericListAPI.QueryList<CustomerAndProducts>("Customer And Products", query);

		}

		public static async Task<WebResponse> GetProduct(string productName)
		{
			// Matches the argument against ProductCode. A null productName yields ProductCode eq
			// '' because concatenating null adds nothing.
			string query = "ProductCode eq " + "'" + productName?.Replace("'", "''") + "'";

			Logger.WriteLine("Complaint file list query " + query);
			return await GenericListAPI.QueryList<Product>("Products", query, null);
		}
		public static async Task<WebResponse> GetProductById(int id)
		{
			string query = "Id eq " + id.ToString();

			Logger.WriteLine("Complaint file list query " + query);
			return await GenericListAPI.QueryList<Product>("Products", query, null);
		}
		public static async Task<ListResponse<Product>> GetProductById2(int id)
		{
			string query = "Id eq " + id.ToString();

			// Goes through SharePointBroker with no list name and returns its typed ListResponse
			// instead of a WebResponse.
			return await SharePointBroker.QueryList<Product>(new SPQuery
			{
				Filter = query,
			});

		}

		public static async Task<WebResponse> AddNewProduct(Product product)
		{
			var response = new WebResponse();
			var itemToUpdate = JSONHelper.BuildListItem("Products", product);

			var insertResponse = await SharePointClient.Post("Products", itemToUpdate);

			if (insertResponse == null)
			{
				response.Code = WebResponse.CODE_FAILURE;
				response.Message = AppStrings.ResponseInternalError;
				return response;
			}

			if (insertResponse.IsSuccessStatusCode)
			{

				var responseMessage = await insertResponse.Content.ReadAsStringAsync();
				var json = JObject.Parse(responseMessage);
				// Data is only the new item's Id, read from the response JSON and cast to int.
				var productId = (int)json["Id"];
				response.Message = AppStrings.NewProductCreated;
				response.Data = productId;
			}
			else
			{
				response.Code = WebResponse.CODE_FAILURE;
				response.Message = "Error Code: " + insertResponse.StatusCode.ToString();
			}

			return response;
		}

		public static async Task<WebResponse> UpdateProduct(Product product)
		{
			var response = new WebResponse();
			var itemToUpdate = JSONHelper.BuildListItem("Products", product);

			// A null Id becomes an empty string here, whereas UpdateModelInfo sends 0.
			var res = await SharePointClient.UpdateItem("Products", product.Id.ToString(), itemToUpdate, "*");

			if (res == null)
			{
				response.Code = WebResponse.CODE_FAILURE;
				response.Message = AppStrings.ResponseInternalError;
				return response;
			}

			if (res.IsSuccessStatusCode)
			{
				var responseMessage = await res.Content.ReadAsStringAsync();
				response.Message = AppStrings.ProductDetailsUpdated;
			}
			else
			{
				response.Code = WebResponse.CODE_FAILURE;
				response.Message = "Error Code: " + res.StatusCode.ToString();
			}


			return response;
		}

		public static async Task<WebResponse> UpdateModelInfo(CustomerAndProducts product)
		{
			var response = new WebResponse();

			// Sends only these fields, so Id, Created, ProductCode and ProductStatID are not part
			// of the update. ProductName goes through its getter and may come from the expanded
			// lookup.
			dynamic j = new { CustomerIdId = product.CustomerIdId, ProductIdId = product.ProductIdId, IdentificationType = product.IdentificationType, IdentificationNumber = product.IdentificationNumber, Latitude = product.Latitude, Longitude = product.Longitude, DateOfPurchase = product.DateOfPurchase, InvoiceNo = product.InvoiceNo,
				PurchasedFrom = product.PurchasedFrom, ImagePath = product.ImagePath, ProductName = product.ProductName, PurchasedFromServicePartnerIDId = product.PurchasedFromServicePartnerIDId};
			var itemToUpdate = JSONHelper.BuildListItem("CustomerAndProducts", j);

			global::Utils.Logger.WriteLine("Delta => " + itemToUpdate);


			// A missing Id becomes 0 through GetValueOrDefault.
			HttpResponseMessage res = await SharePointClient.UpdateItem("Customer And Products", product.Id.GetValueOrDefault().ToString(), itemToUpdate);


			// A null response, like an error status, yields code 400.
			if (res == null || !res.IsSuccessStatusCode)
			{
				// No Message is set on failure, unlike the other write methods.
				response.Code = WebResponse.CODE_FAILURE;
			}

			return response;
		}
	}
}
