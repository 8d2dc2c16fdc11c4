/*
 * Table row describing a file or folder: the partition key is the id of the containing folder and
 * the row key is the item's own id.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;

namespace AzureStorageLight
{
    public class StorageItem : TableEntity
    {
        public string FolderId
        {
            get
            {
                return PartitionKey;
            }
        }

        public string Id
        {
            get
            {
                return RowKey;
            }
        }

        public string Name { get; set; }

        private long _Size;
        public long Size
        {
            get
            {
                // A zero or negative size reads back as -1; for example, an unset size of 0 gives
                // -1.
                return _Size > 0 ? _Size : -1;
            }
            set
            {
                _Size = value;
            }
        }
        private DateTime _Created;
        public DateTime Created
        {
            get
            {
                // An unset date reads as the current UTC time on each get, and setting
                // DateTime.MinValue stores the current UTC time instead.
                return (_Created == DateTime.MinValue) ? DateTime.UtcNow : _Created;
            }
            set
            {
                _Created = (value == DateTime.MinValue) ? DateTime.UtcNow : value;
            }
        }
        public DateTime LastModified { get; set; }
        public string Owner { get; set; }

        public string Acl { get; set; }

        public string Type { get; set; }

        public bool IsHide { get; set; }

        public bool HasBackup{ get; set; }

        internal bool IsFile
        {
            get
            {
                // An exact, case-sensitive match on the Type string.
                return Type == "File";
            }
        }

        /// <summary>
        /// The parameterless constructor lets the table client build entities when it reads rows.
        /// </summary>
        public StorageItem()
        {
        }

        public StorageItem(string folderId, string childId)
            : base(folderId, childId)
        {
        }
    }
}
