/*
 * Builds the JSON bodies that SharePoint list writes use. For an item, this is the object's
 * non-null properties plus a __metadata block naming the item type; a string array is wrapped as
 * an Edm.String collection under "results".
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Utils;

namespace SharePointRESTConsole.Utils
{
	public class JSONHelper
	{
		/// <summary>
		/// Extra pairs are added after serialization; JObject.Add throws if a key already exists in
		/// the object.
		/// </summary>
		public static string BuildListItem(string listName, object obj, Dictionary<string, string> extra = null)
		{
			JObject content = BuildSPObject(listName, obj);
			if (extra != null)
			{
				foreach (var kvp in extra)
				{
					content.Add(kvp.Key, kvp.Value);
				}
			}

			string json = JsonConvert.SerializeObject(content);
			Logger.WriteLine(listName + " => \n" + json);
			return json;
		}

		public static JObject BuildSPObject(string listName, object obj)
		{
			JsonSerializer serializer = new JsonSerializer();
			serializer.NullValueHandling = NullValueHandling.Ignore;

			JObject content = JObject.FromObject(obj, serializer);

			JObject meta = new JObject();
			// The type name comes from the list name, e.g. "Customer" gives
			// "SP.Data.CustomerListItem".
			meta.Add("type", "SP.Data." + listName + "ListItem");

			content.Add("__metadata", meta);

			return content;
		}

		public static JObject SPStringCollection(string[] s)
		{
			JObject content = new JObject();

			JObject meta = new JObject();
			meta.Add("type", "Collection(Edm.String)");
			content.Add("__metadata", meta);

			JsonSerializer serializer = new JsonSerializer();
			serializer.NullValueHandling = NullValueHandling.Ignore;

			JArray results = JArray.FromObject(s, serializer);
			content.Add("results", results);

			return content;
		}
	}

}
