/*
 * Holds the query, item template and empty-list message for a complaint list; the message defaults
 * to the no-requests text.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Dorbelia.UI;

using Dorbelia.Api;
using SharePointREST.Client;
using SharePointREST.List;
using Dorbelia.Utils;

using Dorbelia.Translations;
using SharePointOffline;

namespace Dorbelia.Pages.Fragment
{
	public class ComplaintListController
	{
		public SPQuery Query;
		public DataTemplate ItemTemplate;
		public string EmptyMessage = AppStrings.NoRequestsFound;
	}
}
