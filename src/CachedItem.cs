/*
 * Holds one folder's item list with an expiry ten minutes after creation, in local time.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace AzureStorageLight
{
    class CachedItem
    {
        public CachedItem(List<StorageItem> data)
        {
            Data = data;
            Expired = DateTime.Now.AddMinutes(10);
        }

        public DateTime Expired { get; set; }
        public List<StorageItem> Data { get; set; }
    }
}
