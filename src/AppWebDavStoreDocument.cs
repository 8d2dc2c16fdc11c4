/*
 * Maps a stored file onto a WebDAV document. A read downloads the whole file into a temp file and
 * returns its bytes as a memory stream. A write fills a new temp file, which is uploaded to the
 * item's path when the stream is disposed. Size and modification date come from the inherited
 * Item, and the Etag is derived from path and modification time.
 */
using System;
using System.IO;
using WebDAVSharp.Server.Stores;

namespace AzureStorageLight
{
    public class AppWebDavStoreDocument : AppWebDavStoreItem, IWebDavStoreDocument
    {
        public AppWebDavStoreDocument(AppWebDavStoreCollection parentCollection, string path)
            : base(parentCollection, path)
        {
        }

        /// <summary>
        /// The hash input is ItemPath followed by LastModified as a default-formatted string, so
        /// the Etag changes whenever storage records a new modification time.
        /// </summary>
        public string Etag => StorageItemUtil.Md5HashStringForUtf8String(ItemPath + Item.LastModified.ToString());
        public string MimeType => "*/application";
        public long Size => Item.Size;

        public override DateTime ModificationDate => Item.LastModified;

        /// <summary>
        /// Used for reading from an item
        /// </summary>
        public Stream OpenReadStream()
        {
            // The content is copied fully into memory before returning, which lets finally delete
            // the temp file even though the caller keeps reading afterwards.
            var tempPath = Path.GetTempFileName();
            try
            {
                Service.DownloadAsync(ItemPath, tempPath).Wait();
                return new MemoryStream(File.ReadAllBytes(tempPath));
            }
            finally
            {
                File.Delete(tempPath);
            }
        }

        /// <summary>
        /// Used for writing to an item: the content is uploaded when the stream is closed
        /// </summary>
        public Stream OpenWriteStream(bool append)
        {
            // append has no effect: FileMode.Create always starts an empty temp file, so every
            // write replaces the whole content.
            return new UploadStream(Service, ItemPath, Path.GetTempFileName());
        }

        bool IWebDavStoreItem.IsCollection => IsCollection;

        class UploadStream : FileStream
        {
            private StorageItemManager _service;
            private string _itemPath;
            private string _tempPath;

            public UploadStream(StorageItemManager service, string itemPath, string tempPath)
                : base(tempPath, FileMode.Create)
            {
                _service = service;
                _itemPath = itemPath;
                _tempPath = tempPath;
            }

            protected override void Dispose(bool disposing)
            {
                // The base is disposed first so the file is flushed and closed before it is
                // uploaded and deleted.
                base.Dispose(disposing);
                // _itemPath is cleared before uploading, so a second Dispose does not upload
                // again. A finalizer call (disposing false) never uploads.
                if (disposing && _itemPath != null)
                {
                    var itemPath = _itemPath;
                    _itemPath = null;
                    try
                    {
                        _service.UploadAsync(itemPath, _tempPath).Wait();
                    }
                    finally
                    {
                        // The temp file is removed whether or not the upload succeeds. A failed
                        // upload still throws out of Dispose, and the server answers that PUT with
                        // 500.
                        File.Delete(_tempPath);
                    }
                }
            }
        }
    }
}
