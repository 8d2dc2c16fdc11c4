/*
 * Base WebDAV item for the live store; it resolves its table entry lazily from the listing of its
 * parent folder. Reading Item runs EnsureItem and blocks on it; a found entry is cached, but a
 * miss leaves it null so the next read searches again.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using WebDAVSharp.Server.Stores;
using WebDAVSharp.Server.Stores.BaseClasses;

namespace AzureStorageLight
{
    public class AppWebDavStoreItem : WebDavStoreItemBase
    {
        private StorageItemManager _service;
        private StorageItem _item;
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

        internal StorageItem Item
        {
            get
            {
                if (_item == null) EnsureItem().Wait();
                return _item;
            }
        }

        public async Task EnsureItem()
        {
            if (_item == null)
            {
                // Takes the first entry, ordered by Type then Name, whose Name equals
                // StorageItemUtil.GetFileName of ItemPath.
                string parent = StorageItemUtil.GetParent(ItemPath);
                var datalist = Service.GetFiles(parent, false);
                var data = datalist.OrderBy(x => x.Type).ThenBy(x => x.Name).ToList();
                _item = data.FirstOrDefault(x => x.Name == StorageItemUtil.GetFileName(ItemPath));
            }
            // This task is already complete, so the method runs synchronously and Item's Wait
            // returns at once.
            await Task.Delay(0);
        }

        public override string ItemPath
        {
            get { return Name; }
        }
        public bool IsCollection
        {
            get
            {
                return Name.EndsWith("/");
            }
        }

        public AppWebDavStoreItem(AppWebDavStoreCollection parentCollection, string path)
            : base(parentCollection, path)
        {
        }
    }
}
