/*
 * Builds SharePoint queries for spares, either searching by spare code or listing the rows tied to
 * one FOC, and maps "Spares FOC Used" rows to RequestedSpareItem with computed prices.
 */
using Dorbelia.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharePointREST.Client;
using SharePointREST.Item;
using SharePointREST.List;
using SharePointRESTConsole.Utils;
using System;
using System.Net.Http;

namespace Dorbelia.Api
{
	internal class SpareQueries
	{
		public static SPQuery BatchedSearchBySpareCodeQuery(string SearchText)
		{
			SearchText = SearchText.Trim();
			// Single quotes are doubled for the string literal, so O'Ring becomes 'O''Ring'.
			var query = "substringof('" + SearchText.Replace("'", "''") + "', SpareCode)";

			return new SPQuery { Batching = BatchTraversal.Optimized, Filter = query, Top = 20 };
		}

		public static SPQuery BatchedSpareQuery(int FocId)
		{
			var query = $"FOCIdId eq {FocId}";


			return new SPQuery { Batching = BatchTraversal.Optimized, Filter = query, Top = 20 }
			.AddExpansions(FOCApi.X_SPARE);
		}

	}

	[SPMeta("Spares FOC Used")]
	public class RequestedSpareItem
	{
		public int ComplaintId;
		public FOC FOCId;
		public SpareItem SpareId;
		public int Quantity;
		[JsonIgnore]
		public float UnitPrice => SpareId?.Price??0;
		[JsonIgnore]
		public float SubTotal => UnitPrice * Quantity;


	}
}
