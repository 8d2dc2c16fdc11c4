/*
 * Read-only WebDAV file for one backup blob or snapshot, named so that each snapshot gets a
 * distinct path. Its ETag and date come from the snapshot, reads download the whole blob into
 * memory, and writes throw.
 */
using Microsoft.WindowsAzure.Storage.Blob;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WebDAVSharp.Server.Exceptions;
using WebDAVSharp.Server.Stores;
using WebDAVSharp.Server.Stores.BaseClasses;

namespace AzureStorageLight
{
    public class BackupWebDavStoreDocument : BackupWebDavStoreItem, IWebDavStoreDocument
    {
        public BackupWebDavStoreDocument(BackupWebDavStoreCollection parentCollection, CloudBlockBlob item)
            : base(parentCollection, item, MakeSnapshotName(item))
        {
        }

        /// <summary>
        /// Hashes the name plus the snapshot time, so each snapshot of one blob gets its own ETag;
        /// for a base blob the time part is an empty string.
        /// </summary>
        public string Etag => StorageItemUtil.Md5HashStringForUtf8String(Snapshot.Name + Snapshot.SnapshotTime.ToString());
        public string MimeType => "*/application";
        public long Size => -1;

        public override DateTime ModificationDate
        {
            get
            {
                // Snapshots take their date from the snapshot time; the base blob uses its
                // LastModified property.
                if (Snapshot.IsSnapshot)
                {
                    return Snapshot.SnapshotTime.Value.DateTime;
                }
                else
                {
                    return Snapshot.Properties.LastModified.Value.DateTime;
                }
            }
        }

        /// <summary>
        /// Used for reading from an item
        /// </summary>
        public Stream OpenReadStream()
        {
            var stream = new MemoryStream();
            var tempPath = Path.GetTempFileName();
            try
            {
                // Downloads to a temp file first and then copies it into memory; the finally
                // deletes the temp file even when the download or the copy fails.
                Snapshot.DownloadToFileAsync(tempPath, FileMode.Create).Wait();
                using (var local = new FileStream(tempPath, FileMode.Open))
                {
                    local.CopyTo(stream);
                }
            }
            finally
            {
                File.Delete(tempPath);
            }
            // Rewound so the caller reads from the first byte rather than from the end left by
            // CopyTo.
            stream.Seek(0, SeekOrigin.Begin);
            return stream;
        }

        public Stream OpenWriteStream(bool append)
        {
            throw new WebDavUnauthorizedException();
        }

        bool IWebDavStoreItem.IsCollection => IsCollection;
    }
}
