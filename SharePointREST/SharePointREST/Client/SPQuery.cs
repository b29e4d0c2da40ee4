/*
 * Describes one list read as OData query options. BuildQuery joins $filter, $select/$expand built
 * from lookup expansions, $orderby and $top with '&', with no leading '?'. When PageToken is set
 * and Batching is not None, the filter is further limited to an inclusive Id window that starts at
 * Pointer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SharePointREST.Client
{
    public enum BatchTraversal
    {
        None = 0,
        Automatic,
        Optimized,
        Force,
        BatchForward
    }

    public class ExpandableItem
    {
        /// <summary>
        /// Lookup column to expand; Columns are its fields to select, each emitted as
        /// LookupField/column.
        /// </summary>
        internal string LookupField;
        internal List<string> Columns = new List<string>();

        public ExpandableItem(string lookupField)
        {
            LookupField = lookupField;
        }

        public ExpandableItem AddColumns(params string[] columns)
        {
            Columns.AddRange(columns);
            return this;
        }
    }

    public class SPQuery
    {
        /// <summary>
        /// A getter, so every access builds a new instance and changes made to one never reach
        /// another.
        /// </summary>
        public static SPQuery FETCH_ALL => new SPQuery { Top = 5000 };

        public string Filter { get; set; }
        public string[] OrderBy { get; set; }
        public int Top { get; set; }
        public string NextQuery { get; set; }
        public BatchTraversal Batching { get; set; }
        public string PageToken { get; set; }
        public int Pointer { get; set; }

        List<ExpandableItem> Expansions = new List<ExpandableItem>();

        // No caller sets it: the app's batched queries (BatchForward, Force...) walk their windows forward.
        public bool Reverse { get; set; }

        public string BatchSegment
        {
            // Both bounds are inclusive. With Pointer 100 and Reverse false, this gives "Id ge 100
            // and Id le" 100 plus BATCH_OFFSET.
            get => Reverse ? $"Id le {Pointer} and Id ge {Pointer - BatchHelper.BATCH_OFFSET}"
                           : $"Id ge {Pointer} and Id le {Pointer + BatchHelper.BATCH_OFFSET}";
        }

        public SPQuery AddExpansions(params ExpandableItem[] items)
        {
            Expansions.AddRange(items);
            return this;
        }

        internal string BuildQuery()
        {
            var parts = new List<string>();
            var filter = Filter;
            // Only enrolled, batched queries are held to one Id window.
            if (PageToken != null && Batching != BatchTraversal.None)
            {
                // With Filter "Status eq 'Open'", the result is "(Status eq 'Open') and (Id ge …
                // and Id le …)". The parentheses keep an 'or' in Filter from escaping the window.
                filter = String.IsNullOrEmpty(filter) ? BatchSegment : $"({filter}) and ({BatchSegment})";
            }
            if (!String.IsNullOrEmpty(filter))
            {
                parts.Add("$filter=" + filter);
            }
            if (Expansions.Count > 0)
            {
                var columns = Expansions.SelectMany(x => x.Columns.Select(c => x.LookupField + "/" + c));
                // "*" keeps the item's own fields beside the lookup ones. An Author expansion with
                // Title gives $select=*,Author/Title&$expand=Author. Two expansions of the same
                // lookup add their columns but only one $expand entry.
                parts.Add("$select=" + String.Join(",", new[] { "*" }.Concat(columns)));
                parts.Add("$expand=" + String.Join(",", Expansions.Select(x => x.LookupField).Distinct()));
            }
            // Null or empty sort entries are dropped, and if none remain no $orderby is sent.
            var order = OrderBy?.Where(o => !String.IsNullOrEmpty(o)).ToArray();
            if (order != null && order.Length > 0)
            {
                parts.Add("$orderby=" + String.Join(",", order));
            }
            // A Top of 0 or below sends no $top.
            if (Top > 0)
            {
                parts.Add("$top=" + Top);
            }
            return String.Join("&", parts);
        }
    }
}
