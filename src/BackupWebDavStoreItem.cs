/*
 * Shared base for backup WebDAV entries: it holds the blob or snapshot behind a document (null for
 * collections), builds a lazy per-instance storage manager, and turns snapshot blobs into distinct
 * file names.
 */
using Microsoft.WindowsAzure.Storage.Blob;
using System;
using WebDAVSharp.Server.Exceptions;
using WebDAVSharp.Server.Stores;
using WebDAVSharp.Server.Stores.BaseClasses;

namespace AzureStorageLight
{
    public class BackupWebDavStoreItem : WebDavStoreItemBase
    {
        private StorageItemManager _service;
        protected StorageItemManager Service
        {
            get
            {
                if (_service == null)
                {
                    _service = StorageItemManager.CreateStorageItemManager(StorageConfig.Instance);
                }
                return _service;
            }
        }
        public CloudBlockBlob Snapshot { get; private set; }

        public override string ItemPath
        {
            get { return Name; }
        }

        /// <summary>
        /// A trailing slash marks a folder; blob directory prefixes end that way.
        /// </summary>
        public bool IsCollection
        {
            get
            {
                return Name.EndsWith("/");
            }
        }

        public BackupWebDavStoreItem(BackupWebDavStoreCollection parentCollection, CloudBlockBlob snapshot, string path)
            : base(parentCollection, path)
        {
            Snapshot = snapshot;
        }

        internal static string MakeSnapshotName(CloudBlockBlob item)
        {
            if (item.IsSnapshot)
            {
                var ext = System.IO.Path.GetExtension(item.Name);
                // Inserts "_T" and a 17-digit yyyyMMddHHmmssfff snapshot stamp before the
                // extension, so "docs/a.txt" becomes "docs/a_T" + stamp + ".txt"; a name without
                // an extension gets the stamp at the end.
                return item.Name.Substring(0, item.Name.Length - ext.Length) + "_T" + item.SnapshotTime.Value.ToString("yyyyMMddHHmmssfff") + ext;
            }
            else
            {
                return item.Name;
            }
        }

    }
}
