/*
 * Maps a storage folder onto WebDAV collection operations by handing paths to Service and blocking
 * on each asynchronous call with Wait, so the interface stays synchronous. Child paths are built
 * by appending a name to this folder's ItemPath, and a trailing "/" marks a folder. No child
 * objects are kept: the children are listed again from storage on every access to Items, and
 * lookups, copies and moves make fresh item objects from paths. A folder copy works recursively
 * through CopyItemHere on the new collection.
 */
using System.Collections.Generic;
using System.Linq;
using WebDAVSharp.Server.Stores;

namespace AzureStorageLight
{
    public class AppWebDavStoreCollection : AppWebDavStoreItem, IWebDavStoreCollection
    {
        public AppWebDavStoreCollection(AppWebDavStoreCollection parentCollection, string path)
            : base(parentCollection, path)
        {
        }

        public IEnumerable<IWebDavStoreItem> Items
        {
            get
            {
                // Each read lists the folder in storage and builds new objects. For example,
                // ItemPath "/up/" and a folder entry "sub" give "/up/sub/", which CreateItem turns
                // into a collection.
                return Service.GetFiles(ItemPath)
                    .Select(x => CreateItem(ItemPath + x.Name + (x.IsFile ? "" : "/")))
                    .ToList();
            }
        }

        // a path that ends with "/" is a folder, as IsCollection reads it
        AppWebDavStoreItem CreateItem(string path)
        {
            if (path.EndsWith("/"))
            {
                return new AppWebDavStoreCollection(this, path);
            }
            return new AppWebDavStoreDocument(this, path);
        }

        public IWebDavStoreItem CopyItemHere(IWebDavStoreItem source, string destinationName, bool includeContent)
        {
            // A document is copied in storage by path, and the returned object is built from the
            // target path, not read back.
            if (!source.IsCollection)
            {
                Service.CopyAsync(source.ItemPath, ItemPath + destinationName).Wait();
                return CreateItem(ItemPath + destinationName);
            }

            // A folder copy makes the target folder first. When includeContent is set, each child
            // is copied into the new folder, and child folders recurse the same way. Otherwise
            // only an empty folder results.
            var collection = CreateCollection(destinationName);
            if (includeContent)
            {
                foreach (var item in ((IWebDavStoreCollection)source).Items)
                {
                    // GetFileName reduces the child's Name to the part that is appended under the
                    // new folder.
                    collection.CopyItemHere(item, StorageItemUtil.GetFileName(item.Name), true);
                }
            }
            return collection;
        }

        public IWebDavStoreCollection CreateCollection(string name)
        {
            // The folder is created in storage before the object is returned. For example, "sub"
            // under "/up/" is stored as "/up/sub/".
            Service.EnsureItem(ItemPath + name + "/").Wait();
            return new AppWebDavStoreCollection(this, ItemPath + name + "/");
        }

        /// <summary>
        /// Until then GetItemByName does not find it, since Items reads storage.
        /// </summary>
        public IWebDavStoreDocument CreateDocument(string name)
        {
            // stored when its write stream is closed
            return new AppWebDavStoreDocument(this, ItemPath + name);
        }

        public void Delete(IWebDavStoreItem item)
        {
            // Errors from storage surface as the AggregateException thrown by Wait.
            Service.DeleteAsync(item.ItemPath).Wait();
        }

        public IWebDavStoreItem GetItemByName(string name)
        {
            // Each lookup costs a full listing of the folder. The name is compared exactly against
            // each child's last segment, and the first match or null is returned.
            return Items.FirstOrDefault(x => StorageItemUtil.GetFileName(x.Name) == name);
        }

        public IWebDavStoreItem MoveItemHere(IWebDavStoreItem source, string destinationName)
        {
            // The "/" is added back for a folder so that CreateItem returns a collection. For
            // example, folder "b" moved into "/x/" targets "/x/b/".
            var targetPath = ItemPath + destinationName + (source.IsCollection ? "/" : "");
            Service.MoveAsync(source.ItemPath, targetPath).Wait();
            return CreateItem(targetPath);
        }

        /// <summary>
        /// Routes the interface property to the inherited IsCollection.
        /// </summary>
        bool IWebDavStoreItem.IsCollection => IsCollection;
    }
}
