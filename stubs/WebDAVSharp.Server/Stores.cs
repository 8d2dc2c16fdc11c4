// Stands in for WebDAVSharp.Server, which no package registry here serves: the store types, with only
// the members that AzureStorageLight implements and calls.
using System;
using System.Collections.Generic;
using System.IO;

namespace WebDAVSharp.Server.Stores
{
    public interface IWebDavStore
    {
        IWebDavStoreCollection Root { get; }
    }

    public interface IWebDavStoreItem
    {
        string Name { get; }
        string ItemPath { get; }
        bool IsCollection { get; }
        DateTime ModificationDate { get; }
    }

    public interface IWebDavStoreCollection : IWebDavStoreItem
    {
        IEnumerable<IWebDavStoreItem> Items { get; }
        IWebDavStoreItem GetItemByName(string name);
        IWebDavStoreCollection CreateCollection(string name);
        IWebDavStoreDocument CreateDocument(string name);
        void Delete(IWebDavStoreItem item);
        IWebDavStoreItem CopyItemHere(IWebDavStoreItem source, string destinationName, bool includeContent);
        IWebDavStoreItem MoveItemHere(IWebDavStoreItem source, string destinationName);
    }

    public interface IWebDavStoreDocument : IWebDavStoreItem
    {
        long Size { get; }
        string MimeType { get; }
        string Etag { get; }
        Stream OpenReadStream();
        Stream OpenWriteStream(bool append);
    }
}

namespace WebDAVSharp.Server.Stores.BaseClasses
{
    public class WebDavStoreItemBase : IWebDavStoreItem
    {
        // The server finds items by walking down from the store's root, so the parent is not kept.
        public WebDavStoreItemBase(IWebDavStoreCollection parentCollection, string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public virtual string ItemPath
        {
            get { return Name; }
        }

        public virtual DateTime ModificationDate
        {
            get { return DateTime.UtcNow; }
        }

        bool IWebDavStoreItem.IsCollection
        {
            get { return this is IWebDavStoreCollection; }
        }
    }
}

namespace WebDAVSharp.Server.Exceptions
{
    /// <summary>
    /// Thrown by a store to refuse a request; the server answers it with 401.
    /// </summary>
    public class WebDavUnauthorizedException : Exception
    {
    }
}
