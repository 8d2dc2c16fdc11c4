/*
 * Process-wide settings, filled from the command line in Main and read when storage managers are
 * created.
 */
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;

namespace AzureStorageLight
{
    public class StorageConfig
    {
        public static StorageConfig Instance = new StorageConfig();

        public string ConnectionString { get; set; }
        public string ItemTableName { get; set; }
        public string FileBlobContainer { get; set; }
        public string BackupBlobContainer { get; set; }
        /// <summary>
        /// In hours; Main adds it to UTC now to get a ticket's expiry.
        /// </summary>
        public int TicketSpan { get; set; }
        public string TicketPassword { get; set; }
        public string Ticket { get; set; }
        public int PortNo { get; set; }
    }
}
