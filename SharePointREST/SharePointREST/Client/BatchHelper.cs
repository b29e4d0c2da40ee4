/*
 * Tracks paged reads of SharePoint lists in static, process-wide state. GetLastId caches each
 * list's highest item id for ten minutes. Enroll tags an SPQuery with a fresh token and registers
 * a CachedQuery whose pointer starts at id 1, or at the last id for reverse queries. After each
 * page, the caller reports the service's next link through UpdateNext. GetNextQuery then rebuilds
 * the query from that link or, once the link runs out, from a pointer moved by BATCH_SIZE, until
 * the pointer leaves 1..LastItemId.
 */
using Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using SharePointREST.List;

namespace SharePointREST.Client
{
    public class BatchHelper
    {
        public static int BATCH_SIZE = 5000;
        /// <summary>
        /// Computed once when the type is initialised, so later changes to BATCH_SIZE do not update
        /// it.
        /// </summary>
        public static int BATCH_OFFSET = BATCH_SIZE - 1;

        static HashSet<LastItemInfo> Cache = new HashSet<LastItemInfo>();
        static TimeSpan CACHE_TIME_OUT = TimeSpan.FromMinutes(10);

        public static async Task<int> GetLastId(string listName, bool force = false)
        {
            LastItemInfo cachedItem = Cache.Where(v => listName.Equals(v.ListName)).FirstOrDefault();

            // Expired or forced entries are dropped so the refetch below replaces them; with force
            // and no entry, Remove(null) simply returns false.
            if (force || (cachedItem != null && (DateTime.Now - cachedItem.UpdateTime) >= CACHE_TIME_OUT))
            {
                Cache.Remove(cachedItem);
                cachedItem = null;
            }

            if (cachedItem == null)
            {
                var res = await SharePointClient.GetLastItemId(listName, forceRefresh: true);
                cachedItem = new LastItemInfo
                {
                    ListName = listName,
                    LastItemId = res,
                    UpdateTime = DateTime.Now,
                };
                Cache.Add(cachedItem);
            }

            return cachedItem.LastItemId;
        }

        private static int counter = 1;
        private static HashSet<CachedQuery> QUERY_POOL = new HashSet<CachedQuery>();

        public static async Task<SPQuery> Enroll<T>(SPQuery query)
        {
            string listName = SPMeta.GetTableName(typeof(T));

            // Pre-increment means the first token handed out is "2".
            var token = "" + ++counter;

            var lastItemId = await GetLastId(listName);
            var p = query.Reverse ? lastItemId : 1;

            query.PageToken = token;
            query.Pointer = p;

            QUERY_POOL.Add(new CachedQuery
            {
                Token = token,
                Query = query,
                Pointer = p,
                LastItemId = lastItemId,
                Next = null
            });

            Logger.WriteLine(lastItemId + " $$ " + query.Pointer +" ## "+ query.BatchSegment);
            return query;
        }

        public static void UpdateNext(string token, string next)
        {
            var q = Find(token);
            if (q != null){
                q.Next = next;
                if (next == null)
                {
                    SPQuery query = q.Query;
                    // Example: with LastItemId 12000, a forward query moves 1, 5001, 10001, 15001;
                    // the last falls outside HaveNext's range, which ends the walk.
                    q.Pointer = query.Reverse ? q.Pointer - BATCH_SIZE : q.Pointer + BATCH_SIZE;
                }
            }
        }

        public static SPQuery GetNextQuery(string token) {
            var q = Find(token);
            if (q != null && q.HaveNext)
            {
                return q.BuildNextQuery();
            }
            return null;
        }

        public static void UpdatePointer(string token, string next)
        {
            // Unlike UpdateNext, this uses the Find result without a null check, so an unknown
            // token raises NullReferenceException.
            Find(token).Next = next;
        }

        static CachedQuery Find(string token)
        {
            return QUERY_POOL.Where(x => x.Token.Equals(token)).FirstOrDefault();
        }
    }

    class LastItemInfo
    {
        public string ListName;
        public int LastItemId;
        public DateTime UpdateTime;
    }
    class CachedQuery
    {
        public SPQuery Query;
        public int Pointer;
        public int LastItemId;
        public string Token;
        public string Next;

        public bool HaveNext => Pointer >= 1 && Pointer <= LastItemId;

        public SPQuery BuildNextQuery()
        {
            Query.NextQuery = Next;
            Query.Pointer = Pointer;

            return Query;
        }
    }
}
