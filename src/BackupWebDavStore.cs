/*
 * Serves backups read-only over WebDAV through one root collection at "/", created once and
 * reused.
 */
using WebDAVSharp.Server.Stores;

namespace AzureStorageLight
{
    public class BackupWebDavStore : IWebDavStore
    {
        private IWebDavStoreCollection _root;

        public BackupWebDavStore()
        {
            _root = new BackupWebDavStoreCollection(null, "/");
        }

        public IWebDavStoreCollection Root => _root;
    }
}
