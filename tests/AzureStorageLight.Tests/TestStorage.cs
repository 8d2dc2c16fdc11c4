using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using WebDAVSharp.Server;
using WebDAVSharp.Server.Stores;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AzureStorageLight.Tests
{
    /// <summary>
    /// Sets up StorageConfig as Program does, against Azurite, once a test run: the item cache of
    /// StorageItemManager is static and every table's root has the same id, so the run keeps to one
    /// table and one pair of containers, and each test to its own folder.
    /// </summary>
    public static class TestStorage
    {
        public const string ConnectionString = "UseDevelopmentStorage=true";
        public static readonly StorageItemManager Service;

        static TestStorage()
        {
            // One name per run, with the time to the millisecond, keeps each run's table and
            // containers apart. The leading letter is needed because Azure table names must start
            // with one.
            var run = "t" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
            StorageConfig.Instance.ConnectionString = ConnectionString;
            StorageConfig.Instance.ItemTableName = run;
            StorageConfig.Instance.FileBlobContainer = run + "-files";
            StorageConfig.Instance.BackupBlobContainer = run + "-backup";
            Service = StorageItemManager.CreateStorageItemManager(StorageConfig.Instance);
            // The root item is created once, before any test adds folders under it.
            Service.EnsureItem("/", false).Wait();
            System.IO.Directory.CreateDirectory(StorageItemManager.ApplicationFolder);
        }

        /// <summary>
        /// Serves the store on a free loopback port, as Program does with /portno.
        /// </summary>
        public static HttpClient Serve(IWebDavStore store)
        {
            // Port 0 makes the system pick a free port. The probe is stopped so that HttpListener
            // can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener prefixes must end in "/". With a base path of "/", the server resolves
            // request paths from the store's root.
            var url = "http://localhost:" + port + "/";
            new WebDavServer(store).Start(url);
            return new HttpClient { BaseAddress = new Uri(url) };
        }

        public static async Task Upload(string path, string text)
        {
            // The parent folder item must exist before a file is uploaded into it.
            await Service.EnsureItem(StorageItemUtil.GetParent(path));
            var temp = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllText(temp, text);
            await Service.UploadAsync(path, temp);
            System.IO.File.Delete(temp);
        }

        public static HttpResponseMessage Send(this HttpClient client, string method, string path, string content = null, string destination = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), path);
            if (content != null)
            {
                request.Content = new StringContent(content, Encoding.UTF8);
            }
            if (destination != null)
            {
                // MoveOrCopy resolves Destination against the request url, so an absolute url
                // built from the base address reaches the same server.
                request.Headers.Add("Destination", new Uri(client.BaseAddress, destination).ToString());
            }
            if (method == "PROPFIND")
            {
                // The server lists children for any Depth other than "0". Here "1" asks for one
                // level, as WebDAV clients send it.
                request.Headers.Add("Depth", "1");
            }
            return client.SendAsync(request).Result;
        }

        public static string Text(this HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }
    }
}
