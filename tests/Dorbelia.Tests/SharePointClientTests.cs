/*
 * Exercises the SharePointREST library directly against the in-process server, with no app
 * screens. The row classes below map to lists through SPMeta, and their fields are named after the
 * list columns that QueryList fills. Create builds the JSON item with its SP.Data metadata type
 * and returns the server's reply. Tag marks rows so each test filters to its own data on the
 * shared server. The tests cover OData filter, order and expand, nextLink paging, id-window
 * batching in both directions, etag checks, file upload and download, counts and cookie sign-in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Dorbelia.Tests.Support;
using Newtonsoft.Json.Linq;
using SharePointREST.Auth;
using SharePointREST.Client;
using SharePointREST.Config;
using SharePointREST.Helpers;
using SharePointREST.List;
using SharePointREST.Utils;
using Xunit;

namespace Dorbelia.Tests
{
    /// <summary>
    /// ProductIdId holds the lookup's id, while ProductId holds the expanded lookup object and is
    /// filled only when the query expands it.
    /// </summary>
    [SPMeta("Customer And Products")]
    public class OwnedProduct
    {
        public int Id;
        public string InvoiceNo;
        public string IdentificationNumber;
        public int? ProductIdId;
        public JObject ProductId;
    }

    [SPMeta("Products")]
    public class ProductRow
    {
        public int Id;
        public string ProductName;
        public string ProductCode;
    }

    [SPMeta("Password Reset Request")]
    public class ResetRow
    {
        public int Id;
        public string Email;
    }

    [Collection("SharePoint")]
    public class SharePointClientTests
    {
        readonly SharePointFixture fixture;

        public SharePointClientTests(SharePointFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// "t" plus 8 hex characters of a new Guid. It is stored in a column and then filtered on,
        /// so rows left by other tests are never read.
        /// </summary>
        static string Tag() => "t" + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// The entity name becomes the item's metadata type, for example "CustomerAndProducts"
        /// becomes "SP.Data.CustomerAndProductsListItem". The reply must be 201 Created, and its
        /// parsed body carries the Id and odata.etag that later tests use.
        /// </summary>
        static async Task<JObject> Create(string list, string entity, object fields)
        {
            var item = JObject.FromObject(fields);
            item["__metadata"] = new JObject { ["type"] = "SP.Data." + entity + "ListItem" };
            var res = await SharePointClient.Post(list, item.ToString(), true);
            Assert.Equal(HttpStatusCode.Created, res.StatusCode);
            return JObject.Parse(await res.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task FilteredOrderedExpandedQuery()
        {
            // The Products list needs at least three rows, or the indexing below throws.
            var products = (await SharePointBroker.QueryList<ProductRow>(SPQuery.FETCH_ALL)).Items;
            var tag = Tag();
            // Numbers are written out of order (A, C, B) with products 0, 1 and 2, so the ordering
            // asserted later comes from the query and not from insertion order.
            foreach (var (number, product) in new[] { ("A", products[0]), ("C", products[1]), ("B", products[2]) })
            {
                await Create("Customer And Products", "CustomerAndProducts", new { InvoiceNo = tag, IdentificationNumber = number, ProductIdId = product.Id });
            }

            // The filter drops C and descending order gives B then A. Top 10 exceeds the two rows,
            // so a single page comes back, and the expansion brings in each linked product's name
            // and code.
            var query = new SPQuery { Filter = $"InvoiceNo eq '{tag}' and IdentificationNumber ne 'C'", OrderBy = new[] { "IdentificationNumber desc" }, Top = 10 }
                .AddExpansions(new ExpandableItem("ProductId").AddColumns("ProductName", "ProductCode"));
            var rows = (await SharePointBroker.QueryList<OwnedProduct>(query)).Items;

            Assert.Equal(new[] { "B", "A" }, rows.Select(r => r.IdentificationNumber));
            Assert.Equal(products[2].Id, rows[0].ProductIdId);
            Assert.Equal(products[2].ProductName, (string)rows[0].ProductId["ProductName"]);
            Assert.Equal(products[0].ProductCode, (string)rows[1].ProductId["ProductCode"]);
        }

        [Fact]
        public async Task PagingFollowsNextLink()
        {
            // Five tagged rows read with Top 2 come back as pages of 2, 2 and 1. The last page has
            // no odata.nextLink, which ends the loop after 3 pages.
            var tag = Tag();
            for (int i = 0; i < 5; i++)
            {
                await Create("Customer And Products", "CustomerAndProducts", new { InvoiceNo = tag, IdentificationNumber = "N" + i });
            }

            var seen = new List<string>();
            var query = new SPQuery { Filter = $"InvoiceNo eq '{tag}'", OrderBy = new[] { "IdentificationNumber" }, Top = 2 };
            int pages = 0;
            while (query != null)
            {
                var body = JObject.Parse(await (await SharePointClient.Get("Customer And Products", query)).Content.ReadAsStringAsync());
                seen.AddRange(body["value"].Select(v => (string)v["IdentificationNumber"]));
                var next = body["odata.nextLink"];
                // The base address is stripped from the absolute nextLink before it is reused as
                // the next query's NextQuery.
                query = next == null ? null : new SPQuery { NextQuery = CommonUtils.StripBaseAddress(next.ToString()) };
                pages++;
            }

            Assert.Equal(3, pages);
            Assert.Equal(new[] { "N0", "N1", "N2", "N3", "N4" }, seen);
        }

        /// <summary>
        /// Enroll prepares the query for batching and may return a different query object. Pages
        /// that come back empty, meaning windows with no matching row, are not recorded.
        /// GetNextQuery on the page token yields null once the walk ends.
        /// </summary>
        static async Task<List<int[]>> Walk(SPQuery query)
        {
            var pages = new List<int[]>();
            query = await BatchHelper.Enroll<ResetRow>(query);
            while (query != null)
            {
                var res = await SharePointBroker.QueryList<ResetRow>(query);
                Assert.True(res.IsSuccess, res.Message);
                if (!res.IsEmpty)
                {
                    pages.Add(res.Items.Select(r => r.Id).ToArray());
                }
                query = BatchHelper.GetNextQuery(query.PageToken);
            }
            return pages;
        }

        [Fact]
        public async Task BatchWindowsForwardAndReverse()
        {
            var tag = Tag();
            var ids = new List<int>();
            for (int i = 0; i < 7; i++)
            {
                ids.Add((int)(await Create("Password Reset Request", "PasswordResetRequest", new { Email = tag }))["Id"]);
            }
            // The expected windows are computed from id arithmetic, so the seven ids must be
            // consecutive.
            Assert.Equal(Enumerable.Range(ids[0], 7), ids);
            // A forced refresh of the last id, so the reverse walk starts its windows from the
            // newest row.
            await BatchHelper.GetLastId("Password Reset Request", force: true);

            int size = BatchHelper.BATCH_SIZE, offset = BatchHelper.BATCH_OFFSET;
            BatchHelper.BATCH_SIZE = 3;
            BatchHelper.BATCH_OFFSET = 2;
            // Windows of 3 ids counted from id 1 going forward and from the list's last id going back, each read 2 rows a page.
            int[][] Windows(IEnumerable<int> order, Func<int, int> window) =>
                order.GroupBy(window).SelectMany(w => w.Select((id, i) => (id, i)).GroupBy(x => x.i / 2, x => x.id)).Select(p => p.ToArray()).ToArray();
            try
            {
                var forward = await Walk(new SPQuery { Filter = $"Email eq '{tag}'", Batching = BatchTraversal.Force, Top = 2 });
                var reverse = await Walk(new SPQuery { Filter = $"Email eq '{tag}'", Batching = BatchTraversal.BatchForward, OrderBy = new[] { "Id desc" }, Top = 2, Reverse = true });

                // Forward windows count from id 1. With ids 10 to 16, (id-1)/3 groups them as
                // {10,11,12}, {13,14,15} and {16}, read as pages [10,11], [12], [13,14], [15] and
                // [16].
                Assert.Equal(Windows(ids, id => (id - 1) / 3), forward);
                // Reverse windows count back from the last id. With ids 10 to 16, (16-id)/3 gives
                // pages [16,15], [14], [13,12], [11] and [10].
                Assert.Equal(Windows(Enumerable.Reverse(ids), id => (ids[6] - id) / 3), reverse);
            }
            finally
            {
                BatchHelper.BATCH_SIZE = size;
                BatchHelper.BATCH_OFFSET = offset;
            }
        }

        [Fact]
        public async Task CreateUpdateDeleteRefusesStaleEtag()
        {
            var created = await Create("Purchase Details", "PurchaseDetails", new { PurchaseApprovalStatus = "Pending" });
            string id = (string)created["Id"], etag = (string)created["odata.etag"];
            Assert.False(String.IsNullOrEmpty(etag));

            var update = "{\"__metadata\":{\"type\":\"SP.Data.PurchaseDetailsListItem\"},\"PurchaseApprovalStatus\":\"Approved\"}";
            // The fresh etag is accepted (204). Reusing that same etag after the update has
            // changed the item returns 412, and the item keeps "Approved".
            Assert.Equal(HttpStatusCode.NoContent, (await SharePointClient.UpdateItem("Purchase Details", id, update, etag)).StatusCode);
            Assert.Equal(HttpStatusCode.PreconditionFailed, (await SharePointClient.UpdateItem("Purchase Details", id, update.Replace("Approved", "Rejected"), etag)).StatusCode);

            var read = JObject.Parse(await (await SharePointClient.Get("Purchase Details", "Id eq " + id)).Content.ReadAsStringAsync());
            Assert.Equal("Approved", (string)read["value"][0]["PurchaseApprovalStatus"]);

            // "*" matches any etag, so the delete goes through whatever the current version is,
            // and a follow-up read finds no row.
            Assert.True((await SharePointClient.DeleteItem("Purchase Details", int.Parse(id), "*")).IsSuccessStatusCode);
            read = JObject.Parse(await (await SharePointClient.Get("Purchase Details", "Id eq " + id)).Content.ReadAsStringAsync());
            Assert.Empty(read["value"]);
        }

        [Fact]
        public async Task UploadThenDownload()
        {
            var bytes = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 250 };
            var name = Tag() + ".png";
            // The upload reply's ListItemAllFields carries the list item id, which the metadata
            // update below needs.
            var upload = await SharePointClient.UploadFile("Product Images", name, new MemoryStream(bytes));
            Assert.True(upload.IsSuccessStatusCode);
            var id = JObject.Parse(await upload.Content.ReadAsStringAsync())["ListItemAllFields"]["Id"].ToString();

            var meta = "{\"__metadata\":{\"type\":\"SP.Data.ProductImagesItem\"},\"FileName\":\"pump.png\"}";
            Assert.True((await SharePointClient.UpdateItem("Product Images", id, meta)).IsSuccessStatusCode);

            // The file is fetched by the name it was uploaded under and must return byte for byte
            // what was sent.
            var download = await SharePointClient.DownloadFile(Configuration.SiteUrl + "Lists/ProductImages/" + name);
            Assert.Equal(bytes, await download.Content.ReadAsByteArrayAsync());
        }

        [Fact]
        public async Task CountsMatchingItems()
        {
            var tag = Tag();
            for (int i = 0; i < 3; i++)
            {
                await Create("Comments Changes", "CommentsChanges", new { Comments = tag, PostId = i });
            }

            // PostId values 0, 1 and 2 with "ge 1" leave 2. The client-level GetCount returns the
            // bare count as its body text.
            Assert.Equal(2, await SharePointBroker.GetCount("Comments Changes", $"Comments eq '{tag}' and PostId ge 1"));
            Assert.Equal("3", await (await SharePointClient.GetCount("Comments Changes", $"Comments eq '{tag}'")).Content.ReadAsStringAsync());
            // A list that does not exist yields -1 rather than throwing.
            Assert.Equal(-1, await SharePointClient.GetIdCount("No Such List", $"Comments eq '{tag}'"));
        }

        [Fact]
        public async Task SignInRefusedForWrongPassword()
        {
            Assert.False(await CookieAuthHelper.Authenticate(fixture.Server.UserName, "wrong-password"));
            Assert.True(await CookieAuthHelper.Authenticate(fixture.Server.UserName, fixture.Server.Password));

            Configuration.SPDefaultPassword = "wrong-password";
            try
            {
                // Signing in with the wrong password leaves the stored cookie empty, and a request
                // made after that is refused with 403.
                await SharePointClient.InitializeCookie(true);
                Assert.Equal("", Settings.FedAuthCookie);
                Assert.True(String.IsNullOrEmpty(SharePointClient.FedAuth));
                Assert.Equal(HttpStatusCode.Forbidden, (await SharePointClient.Get("Products", SPQuery.FETCH_ALL)).StatusCode);
            }
            finally
            {
                // Restores the service account's configuration and signs in again, so later tests
                // in the collection start signed in.
                fixture.UseServiceAccount();
            }
            Assert.False(String.IsNullOrEmpty(Settings.FedAuthCookie));
            Assert.True((await SharePointClient.Get("Products", SPQuery.FETCH_ALL)).IsSuccessStatusCode);
        }
    }
}
