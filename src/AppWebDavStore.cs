/*
 * Serves the live WebDAV store; each Root read builds a new "/" collection.
 */
using WebDAVSharp.Server.Stores;

namespace AzureStorageLight
{
    public class AppWebDavStore : IWebDavStore
    {
        public AppWebDavStore()
        {
        }

        public IWebDavStoreCollection Root => new AppWebDavStoreCollection(null, "/");
    }
}
