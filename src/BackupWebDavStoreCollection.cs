/*
 * Read-only WebDAV folder over the backup container. The first read of Items lists the backup
 * blobs under ItemPath once and caches them: block blobs become documents and blob directories
 * become child collections keyed by their prefix. Name lookups scan that cached list, and every
 * operation that would change the store throws WebDavUnauthorizedException.
 */
using Microsoft.WindowsAzure.Storage.Blob;
using System.Collections.Generic;
using System.Linq;
using WebDAVSharp.Server.Exceptions;
using WebDAVSharp.Server.Stores;
using WebDAVSharp.Server.Stores.BaseClasses;

namespace AzureStorageLight
{
    public class BackupWebDavStoreCollection : BackupWebDavStoreItem, IWebDavStoreCollection
    {
        public BackupWebDavStoreCollection(BackupWebDavStoreCollection parentCollection, string path)
            : base(parentCollection, null, path)
        {
        }

        private List<BackupWebDavStoreItem> _items;
        private List<IListBlobItem> _blobs;

        public IEnumerable<IWebDavStoreItem> Items
        {
            get
            {
                EnsureItems();
                return _items;
            }
        }

        void EnsureItems()
        {
            if (_items == null)
            {
                _items = new List<BackupWebDavStoreItem>();

                // Listed once per instance, so later changes to the container are not seen; blob
                // kinds other than block blobs and directories are skipped by the OfType filters.
                _blobs = Service.ListBackup(ItemPath, true);
                foreach (var blob in _blobs.OfType<CloudBlockBlob>())
                {
                    _items.Add(new BackupWebDavStoreDocument(this, blob));
                }

                foreach (var dir in _blobs.OfType<CloudBlobDirectory>())
                {
                    _items.Add(new BackupWebDavStoreCollection(this, dir.Prefix));
                }
            }
        }

        public IWebDavStoreItem CopyItemHere(IWebDavStoreItem source, string destinationName, bool includeContent)
        {
            throw new WebDavUnauthorizedException();
        }

        public IWebDavStoreCollection CreateCollection(string name)
        {
            throw new WebDavUnauthorizedException();
        }

        public IWebDavStoreDocument CreateDocument(string name)
        {
            throw new WebDavUnauthorizedException();
        }

        public void Delete(IWebDavStoreItem item)
        {
            throw new WebDavUnauthorizedException();
        }

        /// <summary>
        /// Compares name against StorageItemUtil.GetFileName of each item's Name and returns the
        /// first match, or null when none matches.
        /// </summary>
        public IWebDavStoreItem GetItemByName(string name)
        {
            foreach (var item in Items)
            {
                if (StorageItemUtil.GetFileName(item.Name) == name)
                {
                    return item;
                }
            }
            return null;
        }

        public IWebDavStoreItem MoveItemHere(IWebDavStoreItem source, string destinationName)
        {
            throw new WebDavUnauthorizedException();
        }

        /// <summary>
        /// Routes the interface's IsCollection to the trailing-slash check in
        /// BackupWebDavStoreItem.
        /// </summary>
        bool IWebDavStoreItem.IsCollection => IsCollection;
    }
}
