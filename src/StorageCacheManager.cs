/*
 * Caches folder listings in memory by folder id, each expiring ten minutes after it was stored.
 * Expired entries are ignored on read and purged only when new data is set. Add and Remove update
 * a folder's cached list in place, so a cached folder reflects single-item changes without a
 * reload.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace AzureStorageLight
{
    class StorageCacheManager
    {
        ConcurrentDictionary<string, CachedItem> CachedRepository = new ConcurrentDictionary<string, CachedItem>();

        /// <summary>
        /// Get cached items of specified folder id if items not expired.
        /// </summary>
        public List<StorageItem> GetCachedData(string id)
        {
            // check cached
            CachedItem data;
            // An expired entry stays in the dictionary and yields null, the same as a missing one.
            if (CachedRepository.TryGetValue(id, out data))
            {
                // return cached items
                if (data.Expired > DateTime.Now)
                {
                    return data.Data;
                }
            }

            return null;
        }

        public StorageItem FindCachedItem(string id)
        {
            // Linear scan over every unexpired list; returns the first item with a matching Id, or
            // null.
            foreach (var list in CachedRepository)
            {
                if (list.Value.Expired > DateTime.Now)
                {
                    foreach (var item in list.Value.Data)
                    {
                        if (item.Id == id) return item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Add or Replace cached items
        /// </summary>
        public void SetCachedData(string id, List<StorageItem> data)
        {
            // The sweep iterates over a ToList snapshot so that entries can be removed while
            // looping.
            CachedRepository[id] = new CachedItem(data);

            // clear expired cache
            foreach (var x in CachedRepository.ToList())
            {
                if (x.Value.Expired < DateTime.Now)
                {
                    CachedItem item;
                    CachedRepository.TryRemove(x.Key, out item);
                }
            }
        }

        public void ClearCachedData(string id)
        {
            CachedItem item;
            CachedRepository.TryRemove(id, out item);
        }

        public void AddCachedData(StorageItem item)
        {
            // add cache if cache exist
            var list = GetCachedData(item.FolderId);
            // Only an existing, unexpired list is changed; otherwise the call does nothing.
            if (list != null)
            {
                list.Add(item);
            }
        }

        public void RemoveCachedData(StorageItem item)
        {
            // remove cache if cache exist
            var list = GetCachedData(item.FolderId);
            if (list != null)
            {
                list.Remove(item);
            }
        }
    }
}
