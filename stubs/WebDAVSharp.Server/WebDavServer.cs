// Stands in for WebDAVSharp.Server, which no package registry here serves: a small WebDAV server over
// System.Net.HttpListener, answering the methods a WebDAV drive needs from an IWebDavStore.
using Common.Logging;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using WebDAVSharp.Server.Exceptions;
using WebDAVSharp.Server.Stores;

namespace WebDAVSharp.Server
{
    public class WebDavServer
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(WebDavServer));
        private readonly IWebDavStore _store;
        private readonly HttpListener _listener = new HttpListener();
        private string _basePath;

        public WebDavServer(IWebDavStore store)
        {
            _store = store;
        }

        /// <summary>
        /// Listens on the url and returns; requests are served one by one on a foreground thread.
        /// </summary>
        public void Start(string url)
        {
            _basePath = new Uri(url).AbsolutePath;
            _listener.Prefixes.Add(url);
            _listener.Start();
            new Thread(Listen).Start();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                Serve(_listener.GetContext());
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            Stream body = null;
            int status;
            try
            {
                status = Dispatch(request, response, ref body);
            }
            catch (Exception ex)
            {
                var cause = ex.GetBaseException();
                status = cause is WebDavUnauthorizedException ? 401 : 500;
                Log.Warn(request.HttpMethod + " " + request.Url.AbsolutePath + ": " + cause.Message);
            }
            Log.Info(request.HttpMethod + " " + request.Url.AbsolutePath + " " + status);
            try
            {
                response.StatusCode = status;
                if (body != null)
                {
                    using (body)
                    {
                        response.ContentLength64 = body.Length;
                        if (request.HttpMethod != "HEAD")
                        {
                            body.CopyTo(response.OutputStream);
                        }
                    }
                }
                response.Close();
            }
            catch (Exception ex)
            {
                Log.Warn("response not sent: " + ex.Message);
            }
        }

        private int Dispatch(HttpListenerRequest request, HttpListenerResponse response, ref Stream body)
        {
            var method = request.HttpMethod;
            var segments = Segments(request.Url);
            if (method == "OPTIONS")
            {
                response.AddHeader("DAV", "1");
                response.AddHeader("Allow", "OPTIONS, PROPFIND, GET, HEAD, PUT, DELETE, MKCOL, MOVE, COPY");
                return 200;
            }
            if (method == "PROPFIND" || method == "GET" || method == "HEAD")
            {
                var item = Resolve(segments, segments.Length);
                if (item == null)
                {
                    return 404;
                }
                if (method == "PROPFIND")
                {
                    body = PropFind(request, item);
                    response.ContentType = "application/xml; charset=utf-8";
                    return 207;
                }
                var document = item as IWebDavStoreDocument;
                if (document == null)
                {
                    return 405;
                }
                body = document.OpenReadStream();
                response.ContentType = document.MimeType;
                return 200;
            }
            if (segments.Length == 0)
            {
                return 405;
            }

            var parent = Resolve(segments, segments.Length - 1) as IWebDavStoreCollection;
            var name = segments[segments.Length - 1];
            var existing = parent == null ? null : parent.GetItemByName(name);
            switch (method)
            {
                case "PUT":
                    if (parent == null)
                    {
                        return 409;
                    }
                    if (existing is IWebDavStoreCollection)
                    {
                        return 405;
                    }
                    var target = existing as IWebDavStoreDocument ?? parent.CreateDocument(name);
                    using (var stream = target.OpenWriteStream(false))
                    {
                        request.InputStream.CopyTo(stream);
                    }
                    return existing == null ? 201 : 204;
                case "MKCOL":
                    if (parent == null)
                    {
                        return 409;
                    }
                    parent.CreateCollection(name);
                    return 201;
                case "DELETE":
                    if (existing == null)
                    {
                        return 404;
                    }
                    parent.Delete(existing);
                    return 204;
                case "MOVE":
                case "COPY":
                    if (existing == null)
                    {
                        return 404;
                    }
                    return MoveOrCopy(request, existing);
            }
            // Methods outside the listed set, such as LOCK, UNLOCK and PROPPATCH, get 405 in this
            // stub, though WebDAVSharp.Server has handlers for them.
            return 405;
        }

        private int MoveOrCopy(HttpListenerRequest request, IWebDavStoreItem source)
        {
            var destination = Segments(new Uri(request.Url, request.Headers["Destination"]));
            var parent = destination.Length == 0 ? null : Resolve(destination, destination.Length - 1) as IWebDavStoreCollection;
            if (parent == null)
            {
                return 409;
            }
            var name = destination[destination.Length - 1];
            var existing = parent.GetItemByName(name);
            if (existing != null)
            {
                if (request.Headers["Overwrite"] == "F")
                {
                    return 412;
                }
                parent.Delete(existing);
            }
            if (request.HttpMethod == "MOVE")
            {
                parent.MoveItemHere(source, name);
            }
            else
            {
                parent.CopyItemHere(source, name, request.Headers["Depth"] != "0");
            }
            return existing == null ? 201 : 204;
        }

        private string[] Segments(Uri url)
        {
            var path = url.AbsolutePath;
            path = path.StartsWith(_basePath) ? path.Substring(_basePath.Length) : path;
            return path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        }

        private IWebDavStoreItem Resolve(string[] segments, int count)
        {
            IWebDavStoreItem item = _store.Root;
            foreach (var segment in segments.Take(count))
            {
                var collection = item as IWebDavStoreCollection;
                item = collection == null ? null : collection.GetItemByName(segment);
                if (item == null)
                {
                    return null;
                }
            }
            return item;
        }

        private static string LastSegment(string name)
        {
            var path = name.TrimEnd('/');
            return path.Substring(path.LastIndexOf('/') + 1);
        }

        private static Stream PropFind(HttpListenerRequest request, IWebDavStoreItem item)
        {
            var href = request.Url.AbsolutePath;
            if (item.IsCollection && !href.EndsWith("/"))
            {
                href += "/";
            }
            var body = new MemoryStream();
            using (var writer = XmlWriter.Create(body, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                writer.WriteStartElement("D", "multistatus", "DAV:");
                WriteResponse(writer, href, item);
                var collection = item as IWebDavStoreCollection;
                if (collection != null && request.Headers["Depth"] != "0")
                {
                    foreach (var child in collection.Items)
                    {
                        WriteResponse(writer, href + Uri.EscapeDataString(LastSegment(child.Name)) + (child.IsCollection ? "/" : ""), child);
                    }
                }
                writer.WriteEndElement();
            }
            body.Position = 0;
            return body;
        }

        private static void WriteResponse(XmlWriter writer, string href, IWebDavStoreItem item)
        {
            writer.WriteStartElement("response", "DAV:");
            writer.WriteElementString("href", "DAV:", href);
            writer.WriteStartElement("propstat", "DAV:");
            writer.WriteStartElement("prop", "DAV:");
            writer.WriteStartElement("resourcetype", "DAV:");
            if (item.IsCollection)
            {
                writer.WriteElementString("collection", "DAV:", "");
            }
            writer.WriteEndElement();
            var document = item as IWebDavStoreDocument;
            if (document != null)
            {
                if (document.Size >= 0)
                {
                    writer.WriteElementString("getcontentlength", "DAV:", document.Size.ToString());
                }
                writer.WriteElementString("getetag", "DAV:", "\"" + document.Etag + "\"");
                writer.WriteElementString("getcontenttype", "DAV:", document.MimeType);
            }
            var modified = item.ModificationDate;
            modified = modified.Kind == DateTimeKind.Local ? modified.ToUniversalTime() : modified;
            writer.WriteElementString("getlastmodified", "DAV:", modified.ToString("R"));
            writer.WriteEndElement();
            writer.WriteElementString("status", "DAV:", "HTTP/1.1 200 OK");
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
    }
}
