/*
 * Keeps a folder tree of files in Azure Storage. Each file or folder is a table entity partitioned
 * by its parent folder's id, and each file's content is a blob in the file container named by the
 * entity's id. Callers pass slash paths, which GetItem resolves by walking folder listings from
 * the top; the other operations then work on the table, the blob container and a local file cache.
 * Folder listings and items live in one static cache shared by all instances. Local file copies
 * sit under ApplicationFolder, stamped with the item's LastModified to tell whether they are
 * current. Access comes either from a connection string or from a ticket of SAS tokens that
 * CreateTicket builds and CreateStorageItemManager reads back, and BackupAsync copies changed
 * files into a backup container and snapshots them, which PurgeBackupAsync later thins.
 */
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AzureStorageLight
{
    public class StorageItemManager
    {
        /// <summary>
        /// One entity per file or folder; PartitionKey holds the parent folder id and RowKey the
        /// item id, which the queries in GetItemsByFolderId and FindItemById rely on.
        /// </summary>
        CloudTable itemsTable;
        /// <summary>
        /// Holds each file's content as a block blob named by the item id (see IdToRelativePath),
        /// so renames and moves do not touch the blob.
        /// </summary>
        CloudBlobContainer fileContainer;
        /// <summary>
        /// Null unless a backup container name is given; BackupAsync, ListBackup and
        /// PurgeBackupAsync use it directly, so they need an instance built with one.
        /// </summary>
        CloudBlobContainer backupContainer;
        /// <summary>
        /// RowKey of the root folder's entity, which sits in the partition with the empty folder
        /// id.
        /// </summary>
        string rootId = "0000000000000000";

        /// <summary>
        /// Builds the manager from an account connection string and creates the table and
        /// containers if they do not exist yet, so constructing it makes requests to the service.
        /// </summary>
        public StorageItemManager(string connectionString, string tableName, string containerName, string backupContainerName)
        {
            var cloudAccount = CloudStorageAccount.Parse(connectionString);
            var tableClient = cloudAccount.CreateCloudTableClient();
            this.itemsTable = tableClient.GetTableReference(tableName);

            var blobClient = cloudAccount.CreateCloudBlobClient();
            this.fileContainer = blobClient.GetContainerReference(containerName);
            if (backupContainerName != null) this.backupContainer = blobClient.GetContainerReference(backupContainerName);

            itemsTable.CreateIfNotExists();
            fileContainer.CreateIfNotExists();
            if (this.backupContainer != null) this.backupContainer.CreateIfNotExists();
        }

        /// <summary>
        /// Builds the manager from SAS tokens alone, as read back from a ticket; it creates
        /// nothing, so the table and containers must already exist, as CreateSAS makes sure.
        /// </summary>
        public StorageItemManager(string accountname, string tableName, string tableSas, string fileContainerName, string fileSas, 
            string backupContainerName = null, string backupSas = null)
        {
            var tableCredentials = new StorageCredentials(tableSas);
            var tableUri = new Uri(string.Format(ConfigurationManager.AppSettings["TableEndpoint"] ?? "https://{0}.table.core.windows.net/{1}", accountname, tableName));
            this.itemsTable = new CloudTable(tableUri, tableCredentials);

            var containerCredentials = new StorageCredentials(fileSas);
            var containerUri = new Uri(string.Format(ConfigurationManager.AppSettings["BlobEndpoint"] ?? "https://{0}.blob.core.windows.net/{1}", accountname, fileContainerName));
            this.fileContainer = new CloudBlobContainer(containerUri, containerCredentials);

            // An empty backup name, which a ticket carries when CreateTicket was given none,
            // leaves backupContainer null.
            if (!string.IsNullOrEmpty(backupContainerName))
            {
                var backupCredentials = new StorageCredentials(backupSas);
                var backupUri = new Uri(string.Format(ConfigurationManager.AppSettings["BlobEndpoint"] ?? "https://{0}.blob.core.windows.net/{1}", accountname, backupContainerName));
                this.backupContainer = new CloudBlobContainer(backupUri, backupCredentials);
            }
        }

        // cache
        static StorageCacheManager cache = new StorageCacheManager();

        // async task manager
        static List<Task> asyncTasks = new List<Task>();

        /// <summary>
        /// Folder under the user's local application data that holds cached file copies, one per
        /// item id (see GetCachedFilePath).
        /// </summary>
        public static string ApplicationFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "azurestoragelight"); }
        }

        /// <summary>
        /// The account name read from the parsed connection string becomes the first ticket field.
        /// </summary>
        static string GetAccountName(string connectionString)
        {
            var cloudAccount = CloudStorageAccount.Parse(connectionString);
            return cloudAccount.Credentials.AccountName;
        }


        // Create SAS

        public static string CreateTicket(string connectionString, string tableName, string containerName, string backupContainerName,
            DateTime expired, string password)
        {
            var accountname = GetAccountName(connectionString);
            var sas = CreateSAS(connectionString, tableName, containerName, backupContainerName, expired);
            // Seven slash-separated fields in the order CreateStorageItemManager reads them:
            // account, table, table SAS, file container, its SAS, backup container, its SAS; a
            // null backup name and SAS become empty fields.
            var data = string.Join("/", accountname, tableName, sas[0], containerName, sas[1], backupContainerName, sas[2]);
            // With a password the whole string goes through CryptUtil.EncryptStringAES; without
            // one the SAS tokens are returned as readable text.
            if (password != null)
            {
                data = CryptUtil.EncryptStringAES(data, password);
            }
            return data;
        }

        public static StorageItemManager CreateStorageItemManager(StorageConfig config)
        {
            // With no connection string the ticket is split on '/' into the seven fields
            // CreateTicket joined, so it must be the form before password encryption and hold at
            // least seven fields.
            if (config.ConnectionString == null)
            {
                var tokens = config.Ticket.Split('/');
                return new StorageItemManager(tokens[0], tokens[1], tokens[2], tokens[3], tokens[4], tokens[5], tokens[6]);
            }
            else
            {
                return new StorageItemManager(config.ConnectionString, config.ItemTableName, config.FileBlobContainer, config.BackupBlobContainer);
            }
        }

        /// <summary>
        /// Needs a connection string with the account key, since the signatures are computed from
        /// it, and creates the table and containers if missing; returns the table, file-container
        /// and backup-container tokens in that order, the last null without a backup container.
        /// </summary>
        public static string[] CreateSAS(string connectionString, string tableName, string containerName, string backupContainerName,
            DateTime expired)
        {
            var cloudAccount = CloudStorageAccount.Parse(connectionString);

            var tableClient = cloudAccount.CreateCloudTableClient();
            var table = tableClient.GetTableReference(tableName);

            var blobClient = cloudAccount.CreateCloudBlobClient();
            var container = blobClient.GetContainerReference(containerName);
            var backupContainer = backupContainerName != null ? blobClient.GetContainerReference(backupContainerName) : null;

            table.CreateIfNotExists();
            container.CreateIfNotExists();
            if (backupContainer != null) backupContainer.CreateIfNotExists();

            // Names the stored policy by the current time, so tickets made at different times add
            // separate policies; a second call with the same time text overwrites the first
            // through the indexer below.
            var policyName = "GCAccessPolicy" + DateTime.UtcNow.ToString();
            // 権限はすべて許可。
            var accessPolicy = new SharedAccessTablePolicy()
            {
                SharedAccessExpiryTime = expired,
                Permissions = SharedAccessTablePermissions.Add | SharedAccessTablePermissions.Delete | SharedAccessTablePermissions.Query | SharedAccessTablePermissions.Update,
            };
            // keep the policies of earlier tickets; a table holds 5 at most, so those that expire first make room
            var permission = table.GetPermissions();
            // Keeps the four policies that expire last and removes the rest: with five stored, the
            // one expiring soonest goes and the new policy makes five again.
            foreach (var oldPolicy in permission.SharedAccessPolicies.OrderByDescending(x => x.Value.SharedAccessExpiryTime).Skip(4).ToList())
                permission.SharedAccessPolicies.Remove(oldPolicy.Key);
            permission.SharedAccessPolicies[policyName] = accessPolicy;
            table.SetPermissions(permission);
            // The table SAS refers to the stored policy and carries no expiry or permissions of
            // its own, so changing or removing that policy on the table affects tickets already
            // issued.
            var tableSas = table.GetSharedAccessSignature(new SharedAccessTablePolicy(), policyName);

            var containerPolicy = new SharedAccessBlobPolicy()
            {
                SharedAccessExpiryTime = expired,
                Permissions = SharedAccessBlobPermissions.Delete
                                    | SharedAccessBlobPermissions.List | SharedAccessBlobPermissions.Read | SharedAccessBlobPermissions.Write,
            };
            // The blob tokens are ad hoc: expiry and permissions are in the token itself, not tied
            // to a stored policy on the container.
            var containerSas = container.GetSharedAccessSignature(containerPolicy);

            var backupPolicy = new SharedAccessBlobPolicy()
            {
                SharedAccessExpiryTime = expired,
                Permissions = SharedAccessBlobPermissions.Delete
                                    | SharedAccessBlobPermissions.List | SharedAccessBlobPermissions.Read | SharedAccessBlobPermissions.Write,
            };
            var backupSas = backupContainer != null ? backupContainer.GetSharedAccessSignature(backupPolicy) : null;

            return new string[] { tableSas, containerSas, backupSas };
        }

        /// <summary>
        /// Local copy of an item's content, named by its id directly under ApplicationFolder.
        /// </summary>
        string GetCachedFilePath(string id)
        {
            return Path.Combine(StorageItemManager.ApplicationFolder, id);
        }

        /// <summary>
        /// Returns a folder's children, all entities whose PartitionKey is the folder id, from the
        /// shared cache when present, otherwise from one table query whose result is then cached.
        /// </summary>
        List<StorageItem> GetItemsByFolderId(string id)
        {
            var items = cache.GetCachedData(id);
            if (items != null)
                return items;

            System.Diagnostics.Debug.WriteLine("*** Loading(folder id) " + id);
            var filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, id);
            var query = new TableQuery<StorageItem>();
            var result = itemsTable.ExecuteQuery(query.Where(filter)).ToList();

            cache.SetCachedData(id, result);

            return result;
        }

        /// <summary>
        /// Looks an item up by id, from the cache or by a RowKey query across all partitions; the
        /// found item's whole folder is then loaded so its siblings are cached too. Returns null
        /// when no entity has that id.
        /// </summary>
        StorageItem FindItemById(string id)
        {
            var data = cache.FindCachedItem(id);
            if (data != null)
                return data;

            System.Diagnostics.Debug.WriteLine("*** Loading(id) " + id);
            var filter = TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, id);
            var query = new TableQuery<StorageItem>();
            var resultItem = itemsTable.ExecuteQuery(query.Where(filter)).ToList();
            var parentItem = resultItem.FirstOrDefault();
            if (parentItem != null)
                GetItemsByFolderId(parentItem.FolderId);

            return parentItem;
        }

        /// <summary>
        /// Lists the folder and matches in memory; the first child with that id wins.
        /// </summary>
        StorageItem GetItemById(string id, string childId)
        {
            var files = GetItemsByFolderId(id);
            return files.Where(x => x.Id == childId).FirstOrDefault();
        }

        /// <summary>
        /// Names compare case-sensitively, and if two children share a name the first one listed is
        /// returned.
        /// </summary>
        StorageItem GetItemByName(string id, string name)
        {
            var files = GetItemsByFolderId(id);
            return files.Where(x => x.Name == name).FirstOrDefault();
        }

        /// <summary>
        /// Resolves the parent path recursively first, then looks the last name up among that
        /// parent's children, so a path N levels deep costs up to N folder listings, cached after
        /// the first; a missing ancestor yields null rather than an exception.
        /// </summary>
        public StorageItem GetItem(string path)
        {
            if (string.IsNullOrEmpty(path) || path == "/")
            {
                return GetItemById("", rootId);
            }

            var dir = StorageItemUtil.GetParent(path);
            var fileName = StorageItemUtil.GetFileName(path);
            if (dir != null)
            {
                var parentItem = GetItem(dir);
                if (parentItem == null)
                    return null;

                return GetItemByName(parentItem.Id, fileName);
            }
            else
            {
                // A path with no parent is looked up in the empty-id partition, the one that also
                // holds the root entity.
                return GetItemByName("", fileName);
            }
        }

        /// <summary>
        /// Throws ApplicationException "NotFound" for an unknown path; reload drops only this
        /// folder's cached listing before querying again.
        /// </summary>
        public List<StorageItem> GetFiles(string path, bool reload = false)
        {
            var item = GetItem(path);
            if (item == null)
                throw CreateNotFoundException(path);

            if (reload)
                cache.ClearCachedData(item.Id);

            return GetItemsByFolderId(item.Id);
        }

        /// <summary>
        /// Returns the existing item at path or inserts a new one: the root gets rootId, others a
        /// fresh 32-hex-digit GUID under the parent's id. The parent must exist or "NotFound" is
        /// thrown, so nested folders must be ensured from the top down.
        /// </summary>
        public async Task<StorageItem> EnsureItem(string path, bool isHide = false)
        {
            System.Diagnostics.Debug.WriteLine("*** EnsureItem " + path);
            var sw = System.Diagnostics.Stopwatch.StartNew();

            var fileName = StorageItemUtil.GetFileName(path);
            var parent = StorageItemUtil.GetParent(path);
            StorageItem newItem;
            if (string.IsNullOrEmpty(path) || path == "/")
            {
                // root
                var item = GetItemById("", rootId);
                if (item != null)
                    return item;

                newItem = new StorageItem("", rootId);
            }
            else
            {
                var parentItem = GetItem(parent);
                if (parentItem == null)
                    throw CreateNotFoundException(parent);

                var item = GetItemByName(parentItem.Id, fileName);
                if (item != null)
                    return item;

                newItem = new StorageItem(parentItem.Id, Guid.NewGuid().ToString("N"));
            }

            newItem.Name = fileName;
            newItem.Size = 0;
            newItem.Created = DateTime.UtcNow;
            newItem.LastModified = DateTime.UtcNow;
            newItem.Owner = GetCurrentUser();
            newItem.Type = GetDataType(path);
            newItem.IsHide = isHide;

            var operation = TableOperation.Insert(newItem);
            // Insert, unlike InsertOrReplace, fails if an entity with the same keys already
            // exists, e.g. when another client created the item after the lookup above.
            await itemsTable.ExecuteAsync(operation);

            // The cache is changed only after the insert succeeded, so a failed insert leaves it
            // untouched.
            cache.AddCachedData(newItem);

            System.Diagnostics.Debug.WriteLine("### Ensure " + sw.Elapsed);
            return newItem;
        }

        /// <summary>
        /// Climbs FolderId links through FindItemById until a folder lookup finds nothing, which
        /// gives an empty prefix; for file "b" in folder "a" under the root, the root yields "" and
        /// the result is "/a/b". A null item gives "".
        /// </summary>
        public string GetPath(StorageItem item)
        {
            if (item == null)
                return "";

            var directory = FindItemById(item.FolderId);
            if (directory == null)
                return "";

            return GetPath(directory) + "/" + item.Name;
        }

        /// <summary>
        /// Backup blob names use this form, e.g. "/a/b" becomes "a/b".
        /// </summary>
        public string GetRelativePath(StorageItem item)
        {
            // Container に対する相対パス
            return GetPath(item).TrimStart('/');
        }

        /// <summary>
        /// A trailing '/' marks a directory; any other path is a file.
        /// </summary>
        private string GetDataType(string path)
        {
            return path.EndsWith("/") ? "Directory" : "File";
        }

        /// <summary>
        /// アップロードする。
        /// </summary>
        /// <param name="path">アップロード先Path</param>
        /// <param name="filePath">アップロードするファイルのPath</param>
        /// <returns></returns>
        public async Task UploadAsync(string path, string filePath)
        {
            System.Diagnostics.Debug.WriteLine("*** Uplaod " + path);
            var sw = System.Diagnostics.Stopwatch.StartNew();

            // Creates the entity first if needed, so the parent folder must exist; the entity then
            // takes the local file's size and write time.
            var item = await EnsureItem(path);
            var fi = new FileInfo(filePath);
            item.Size = fi.Length;
            item.LastModified = fi.LastWriteTimeUtc;
            item.Owner = GetCurrentUser();
            // Clearing HasBackup makes the next BackupAsync copy this file again.
            item.HasBackup = false;

            // The entity is written before the blob upload, so if the upload fails the table
            // already shows the new size and time.
            var operation = TableOperation.InsertOrReplace(item);
            await itemsTable.ExecuteAsync(operation);

            await UploadAsyncById(item.Id, filePath);

            // Copying the upload into the local cache with the item's LastModified as its write
            // time lets DownloadAsync serve it later without a blob request.
            var cachedPath = GetCachedFilePath(item.Id);
            File.Copy(filePath, cachedPath, true);
            File.SetLastWriteTimeUtc(cachedPath, item.LastModified);

            System.Diagnostics.Debug.WriteLine("### Uplaod " + sw.Elapsed);
        }

        /// <summary>
        /// Moves or renames an item and returns the source entity with the entity at the target; a
        /// different item already at the target is deleted first, and for a non-empty folder that
        /// throws "NotEmptyDirectory" before anything changes.
        /// </summary>
        public async Task<Tuple<StorageItem, StorageItem>> MoveAsync(string sourcePath, string targetPath)
        {
            System.Diagnostics.Debug.WriteLine("*** Move " + sourcePath + " " + targetPath);
            var sourceItem = GetItem(sourcePath);
            if (sourceItem == null)
                throw CreateNotFoundException(sourcePath);

            var targetItem = GetItem(targetPath);

            var targetDirectory = StorageItemUtil.GetParent(targetPath);
            var targetFileName = StorageItemUtil.GetFileName(targetPath);
            var directory = GetItem(targetDirectory);
            if (directory == null)
                throw CreateNotFoundException(targetDirectory);
            // The id check keeps a move onto the item's own path from deleting the item itself.
            if (targetItem != null && targetItem.Id != sourceItem.Id)
                await DeleteAsync(targetPath);

            var sourceDirectory = StorageItemUtil.GetParent(sourcePath);
            // Same parent: only Name changes, so the entity keeps its keys and is updated in
            // place.
            if (targetDirectory == sourceDirectory)
            {
                // In Place Rename
                sourceItem.Name = targetFileName;

                var updateOperation = TableOperation.Replace(sourceItem);
                itemsTable.Execute(updateOperation);
            }
            else
            {
                // Move
                targetItem = new StorageItem(directory.Id, sourceItem.Id);
                targetItem.Name = targetFileName;
                targetItem.Size = sourceItem.Size;
                targetItem.Created = sourceItem.Created;
                targetItem.LastModified = sourceItem.LastModified;
                targetItem.Owner = sourceItem.Owner;
                // Type comes from the target path, so its trailing '/' decides whether the moved
                // item is a directory.
                targetItem.Type = GetDataType(targetPath);

                cache.AddCachedData(targetItem);
                cache.RemoveCachedData(sourceItem);

                // A new parent means a new PartitionKey, which cannot be changed in place, so an
                // entity with the same id is written under the target folder and the old one
                // deleted; keeping the id keeps the blob, named by id, valid.
                var addOperation = TableOperation.InsertOrReplace(targetItem);
                await itemsTable.ExecuteAsync(addOperation);

                var deleteOperation = TableOperation.Delete(sourceItem);
                await itemsTable.ExecuteAsync(deleteOperation);
            }
            return Tuple.Create(sourceItem, targetItem);
        }

        /// <summary>
        /// Copies an item to a new id under the target folder after deleting any other item there;
        /// the blob copy is started on the server and may still be running when the task completes.
        /// </summary>
        public async Task<StorageItem> CopyAsync(string sourcePath, string targetPath)
        {
            System.Diagnostics.Debug.WriteLine("*** Copy " + sourcePath + " " + targetPath);
            var sourceItem = GetItem(sourcePath);
            if (sourceItem == null)
                throw CreateNotFoundException(sourcePath);

            var targetItem = GetItem(targetPath);

            var targetDirectory = StorageItemUtil.GetParent(targetPath);
            var targetFileName = StorageItemUtil.GetFileName(targetPath);
            var directory = GetItem(targetDirectory);
            if (directory == null)
                throw CreateNotFoundException(targetDirectory);
            if (targetItem != null && targetItem.Id != sourceItem.Id)
                await DeleteAsync(targetPath);

            // A new id gives the copy its own blob, so later changes to either item leave the
            // other alone.
            targetItem = new StorageItem(directory.Id, Guid.NewGuid().ToString("N"));
            targetItem.Name = targetFileName;
            targetItem.Size = sourceItem.Size;
            targetItem.Created = sourceItem.Created;
            targetItem.LastModified = sourceItem.LastModified;
            targetItem.Owner = sourceItem.Owner;
            targetItem.Type = GetDataType(targetPath);

            var addOperation = TableOperation.InsertOrReplace(targetItem);
            itemsTable.Execute(addOperation);

            CloudBlockBlob source = fileContainer.GetBlockBlobReference(IdToRelativePath(sourceItem.Id));
            CloudBlockBlob target = fileContainer.GetBlockBlobReference(IdToRelativePath(targetItem.Id));

            await target.StartCopyAsync(source);

            cache.AddCachedData(targetItem);

            return targetItem;
        }

        /// <summary>
        /// Removes a file's entity, blob and local copy, or an empty folder's entity and its cached
        /// listing; a folder with children throws "NotEmptyDirectory" with the path in Data, so
        /// folders must be emptied from the bottom up.
        /// </summary>
        public async Task<StorageItem> DeleteAsync(string path)
        {
            System.Diagnostics.Debug.WriteLine("*** Delete " + path);
            var item = GetItem(path);
            if (item == null)
                throw CreateNotFoundException(path);

            if (item.IsFile)
            {
                var cachedPath = GetCachedFilePath(item.Id);
                if (File.Exists(cachedPath))
                    File.Delete(cachedPath);
                CloudBlockBlob blob = fileContainer.GetBlockBlobReference(IdToRelativePath(item.Id));
                // The existence check lets a file whose blob was never uploaded, such as one made
                // only by EnsureItem, still be deleted.
                if (await blob.ExistsAsync())
                    await blob.DeleteAsync();

                var deleteOperation = TableOperation.Delete(item);
                await itemsTable.ExecuteAsync(deleteOperation);
            }
            else
            {
                var files = GetItemsByFolderId(item.Id);
                if (files.Count > 0)
                {
                    // not empty
                    var ex = new ApplicationException("NotEmptyDirectory");
                    ex.Data["path"] = path;
                    throw ex;
                }

                var deleteOperation = TableOperation.Delete(item);
                await itemsTable.ExecuteAsync(deleteOperation);

                cache.ClearCachedData(item.Id);
            }
            // Taking the item out of the cache last means a failed table delete leaves the cache
            // as it was.
            cache.RemoveCachedData(item);

            return item;
        }

        /// <summary>
        /// ダウンロードする。
        /// </summary>
        /// <param name="path">ダウンロードするItemのPath</param>
        /// <param name="filePath">ダウンロード先のファイルPath</param>
        /// <returns></returns>
        public async Task DownloadAsync(string path, string filePath)
        {
            System.Diagnostics.Debug.WriteLine("*** Download " + path);
            // The local copy is used only when its write time equals the entity's LastModified
            // exactly; any other stamp, as after an upload from elsewhere, sends the request to
            // the blob.
            var item = GetItem(path);
            if (item == null)
                throw CreateNotFoundException(path);

            var cachedPath = GetCachedFilePath(item.Id);
            if (File.Exists(cachedPath) && item.LastModified == File.GetLastWriteTimeUtc(cachedPath))
            {
                File.Copy(cachedPath, filePath, true);
                System.Diagnostics.Debug.WriteLine("### Downloaded from cache");
            }
            else
            {
                // The blob goes straight to filePath and is then copied into the cache with the
                // entity's time stamp, so the next download of the unchanged item is served
                // locally.
                await DownloadAsyncById(item.Id, filePath);

                File.Copy(filePath, cachedPath, true);
                File.SetLastWriteTimeUtc(cachedPath, item.LastModified);
                System.Diagnostics.Debug.WriteLine("### Downloaded from blob");
            }
        }

        /// <summary>
        /// Backup to backup container with snapshot
        /// </summary>
        /// <returns></returns>
        public async Task BackupAsync()
        {
            // Pages through every entity whose HasBackup is not true and starts a server-side copy
            // of each file blob into the backup container under its readable path; folders are
            // skipped.
            var tableQuery = new TableQuery<StorageItem>();
            var backupFilter = TableQuery.GenerateFilterConditionForBool("HasBackup", QueryComparisons.NotEqual, true);
            TableContinuationToken continuationToken = null;
            do
            {
                var tableQueryResult = await itemsTable.ExecuteQuerySegmentedAsync(tableQuery.Where(backupFilter), continuationToken);
                continuationToken = tableQueryResult.ContinuationToken;

                foreach (var item in tableQueryResult.Where(x => x.IsFile))
                {
                    var path = GetRelativePath(item);
                    CloudBlockBlob source = fileContainer.GetBlockBlobReference(IdToRelativePath(item.Id));
                    // The backup name follows the item's current path, so a later backup of the
                    // same path overwrites that blob while its earlier snapshots remain.
                    CloudBlockBlob target = backupContainer.GetBlockBlobReference(path);
                    var context = new OperationContext();
                    // Runs when the copy request completes; only a copy already reported as
                    // Success gets a snapshot and HasBackup set, so a copy still pending leaves
                    // the flag clear and the file is picked up again next run.
                    context.RequestCompleted += (s, e) =>
                    {
                        if (e.RequestInformation.Exception == null)
                        {
                            if (target.CopyState.Status == CopyStatus.Success)
                            {
                                // Each snapshot is one history point of the backup blob, which
                                // PurgeBackupAsync later thins.
                                target.CreateSnapshot();
                                item.HasBackup = true;

                                var operation = TableOperation.Replace(item);
                                itemsTable.Execute(operation);
                            }
                        }
                    };
                    await target.StartCopyAsync(source, null, null, null, context);
                }
            } while (continuationToken != null);
        }

        /// <summary>
        /// Lists one level of the backup container under path, leading '/' dropped: each blob with
        /// all its snapshots, then the sub-folders as CloudBlobDirectory entries.
        /// </summary>
        public List<IListBlobItem> ListBackup(string path, bool snapshot)
        {
            var files = new List<IListBlobItem>();

            BlobContinuationToken continuationToken = null;
            do
            {
                var resultSegment = this.backupContainer.ListBlobsSegmented(path.TrimStart('/'), false,
                    BlobListingDetails.None, null, continuationToken, null, null);

                continuationToken = resultSegment.ContinuationToken;
                // 次のDirectoryが返る場合もあるので、それはスキップ
                foreach (var blockBlob in resultSegment.Results.OfType<CloudBlockBlob>())
                {
                    // The blob's name is used as a flat prefix with snapshots included, so this
                    // returns the base blob, its snapshots and any other blob whose name starts
                    // with the same text.
                    foreach (CloudBlockBlob blob in this.backupContainer.ListBlobs(blockBlob.Name,
                        true, BlobListingDetails.Snapshots, null, null).Cast<CloudBlockBlob>())
                    {
                        files.Add(blob);
                    }
                }
                foreach (var directory in resultSegment.Results.OfType<CloudBlobDirectory>())
                {
                    files.Add(directory);
                }
            } while (continuationToken != null);

            return files;
        }

        public async Task PurgeBackupAsync(TimeSpan[] keepHistory)
        {
            // keepHistory must list spans shortest first, e.g. {1 day, 7 days}, giving cutoffs
            // now-1d, now-7d and MinValue: buckets for the last day, one to seven days ago, and
            // older.
            var snapRange = keepHistory.Select(x => new DateTimeOffset(DateTime.UtcNow.Subtract(x))).Concat(new[] { DateTimeOffset.MinValue }).ToArray();

            BlobContinuationToken continuationToken = null;
            do
            {
                var backupListResult = await backupContainer.ListBlobsSegmentedAsync(null, true,
                    BlobListingDetails.Snapshots, null, continuationToken, null, null);
                continuationToken = backupListResult.ContinuationToken;

                // Uri leaves out the snapshot time, so grouping by it gathers all snapshots of one
                // backup blob; a blob is thinned only when it has more snapshots than there are
                // buckets.
                foreach (var itemGroup in backupListResult.Results.Cast<CloudBlockBlob>().Where(x => x.IsSnapshot).GroupBy(x => x.Uri))
                {
                    if (itemGroup.Count() > snapRange.Length)
                    {
                        await PurgeHistory(snapRange, itemGroup.ToList());
                    }
                }
            } while (continuationToken != null);
        }

        /// <summary>
        /// Walks the buckets from newest to oldest, each from its cutoff up to the previous one; in
        /// a bucket with three or more snapshots only the oldest and newest survive, e.g. five
        /// snapshots in the last day leave two.
        /// </summary>
        async Task PurgeHistory(DateTimeOffset[] keepHistory, List<CloudBlockBlob> snapshots)
        {
            var toDate = DateTimeOffset.MaxValue;
            foreach (var fromDate in keepHistory)
            {
                var his = snapshots.Where(x => x.SnapshotTime >= fromDate && x.SnapshotTime < toDate).OrderBy(x => x.SnapshotTime);
                if (his.Count() >= 3)
                {
                    foreach (var item in his.Skip(1).Take(his.Count() - 2))
                    {
                        await item.DeleteAsync();
                    }
                }
                toDate = fromDate;
            }
        }

        // Util

        string IdToRelativePath(string id)
        {
            // Blob names are the item ids unchanged, and every blob lookup in the file container
            // goes through this mapping.
            return id;
        }

        async Task UploadAsyncById(string id, string filePath)
        {
            // Uploading replaces any existing blob of that name.
            CloudBlockBlob blob = fileContainer.GetBlockBlobReference(IdToRelativePath(id));
            await blob.UploadFromFileAsync(filePath);
        }

        async Task DownloadAsyncById(string id, string filePath)
        {
            CloudBlockBlob blob = fileContainer.GetBlockBlobReference(IdToRelativePath(id));
            // FileMode.Create overwrites any existing file at filePath.
            await blob.DownloadToFileAsync(filePath, FileMode.Create);
        }

        string GetCurrentUser()
        {
            return null;
        }

        Exception CreateNotFoundException(string path)
        {
            // Not-found errors are ApplicationException "NotFound" with the path in Data["path"],
            // which callers can read to report the missing path.
            var ex = new ApplicationException("NotFound");
            ex.Data["path"] = path;
            return ex;
        }

        void AddAsyncTasks(Task item)
        {
            lock (asyncTasks)
            {
                asyncTasks.Add(item);
            }
            item.ContinueWith(x =>
            {
                lock (asyncTasks)
                {
                    asyncTasks.Remove(item);
                }
            });
        }

        public static void WaitAsyncTasks()
        {
            lock (asyncTasks)
            {
                Task.WaitAll(asyncTasks.ToArray());
            }
        }
    }
}
