/*
 * Drives the served store over HTTP through a single client that the whole class shares, so its
 * server starts once. Each test works under its own top-level folder and checks status codes and
 * returned text. One test performs its copies and moves on StorageItemManager directly and uses
 * HTTP only to read the results back.
 */
using Microsoft.WindowsAzure.Storage;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace AzureStorageLight.Tests
{
    // The storage served as a WebDAV folder (WebDavServer over AppWebDavStore, as Program starts it).
    public class WebDavTests
    {
        /// <summary>
        /// The field is static, so the server starts when the class is first used and stays up for
        /// the rest of the run.
        /// </summary>
        static readonly System.Net.Http.HttpClient Client = TestStorage.Serve(new AppWebDavStore());

        [Fact]
        public void UploadedFileIsListedAndDownloaded()
        {
            // MKCOL answers 201. The first PUT of a name also answers 201, because no item exists
            // yet.
            Assert.Equal(HttpStatusCode.Created, Client.Send("MKCOL", "/up").StatusCode);
            Assert.Equal(HttpStatusCode.Created, Client.Send("PUT", "/up/a b.txt", "hello").StatusCode);

            // The space comes back as %20 because the listing escapes each child's last segment in
            // its href.
            Assert.Contains("<D:href>/up/a%20b.txt</D:href>", Client.Send("PROPFIND", "/up/").Text());
            Assert.Equal("hello", Client.Send("GET", "/up/a%20b.txt").Text());
            // A second PUT to the same name rewrites the existing document, answering 204, and the
            // new text replaces the old.
            Assert.Equal(HttpStatusCode.NoContent, Client.Send("PUT", "/up/a b.txt", "again").StatusCode);
            Assert.Equal("again", Client.Send("GET", "/up/a%20b.txt").Text());
        }

        [Fact]
        public void FileMovesIntoNewFolder()
        {
            // The setup requests ignore their status codes.
            Client.Send("MKCOL", "/mv");
            Client.Send("MKCOL", "/mv/sub");
            Client.Send("PUT", "/mv/a.txt", "moved");

            // The MOVE answers 201 because nothing exists at the destination. The file then keeps
            // its content under the new folder and name.
            Assert.Equal(HttpStatusCode.Created, Client.Send("MOVE", "/mv/a.txt", destination: "/mv/sub/b.txt").StatusCode);

            Assert.Equal(HttpStatusCode.NotFound, Client.Send("GET", "/mv/a.txt").StatusCode);
            Assert.Equal("moved", Client.Send("GET", "/mv/sub/b.txt").Text());
        }

        [Fact]
        public void CopyInSameFolderKeepsBoth()
        {
            Client.Send("MKCOL", "/cp");
            Client.Send("PUT", "/cp/a.txt", "copied");

            Assert.Equal(HttpStatusCode.Created, Client.Send("COPY", "/cp/a.txt", destination: "/cp/a2.txt").StatusCode);

            Assert.Equal("copied", Client.Send("GET", "/cp/a.txt").Text());
            Assert.Equal("copied", Client.Send("GET", "/cp/a2.txt").Text());
            // The copy is stored on its own, so deleting it leaves the original readable.
            Client.Send("DELETE", "/cp/a2.txt");
            Assert.Equal("copied", Client.Send("GET", "/cp/a.txt").Text());
        }

        [Fact]
        public async Task CopyAndMoveOntoExistingFileReplaceIt()
        {
            var service = TestStorage.Service;
            await TestStorage.Upload("/ow/b.txt", "b");
            await TestStorage.Upload("/ow/sub/a.txt", "a");
            await TestStorage.Upload("/ow/c.txt", "c");
            // The blob is checked below by the item Id, so this value names the original blob of
            // b.txt.
            var replaced = service.GetItem("/ow/b.txt").Id;

            // Trace: the copy makes b.txt read "a", the first move makes sub/a.txt read "c" and
            // removes c.txt, and the second move makes c.txt read "a" and removes b.txt.
            await service.CopyAsync("/ow/sub/a.txt", "/ow/b.txt");
            await service.MoveAsync("/ow/c.txt", "/ow/sub/a.txt");
            await service.MoveAsync("/ow/b.txt", "/ow/c.txt");

            Assert.Equal(new[] { "c.txt", "sub" }, service.GetFiles("/ow/", true).Select(x => x.Name).OrderBy(x => x));
            Assert.Equal(new[] { "a.txt" }, service.GetFiles("/ow/sub/", true).Select(x => x.Name));
            Assert.Equal("a", Client.Send("GET", "/ow/c.txt").Text());
            Assert.Equal("c", Client.Send("GET", "/ow/sub/a.txt").Text());
            var blobs = CloudStorageAccount.Parse(TestStorage.ConnectionString).CreateCloudBlobClient().GetContainerReference(StorageConfig.Instance.FileBlobContainer);
            // Replacing b.txt must remove its old blob as well as its item.
            Assert.False(blobs.GetBlockBlobReference(replaced).Exists());
        }

        [Fact]
        public void DeletedFileIsGone()
        {
            Client.Send("MKCOL", "/del");
            Client.Send("PUT", "/del/a.txt", "gone");

            // The DELETE answers 204. Afterwards GET gives 404 and the listing no longer names the
            // file.
            Assert.Equal(HttpStatusCode.NoContent, Client.Send("DELETE", "/del/a.txt").StatusCode);

            Assert.Equal(HttpStatusCode.NotFound, Client.Send("GET", "/del/a.txt").StatusCode);
            Assert.DoesNotContain("a.txt", Client.Send("PROPFIND", "/del/").Text());
        }

        [Fact]
        public void NonEmptyFolderIsNotDeleted()
        {
            Client.Send("MKCOL", "/full");
            Client.Send("PUT", "/full/a.txt", "kept");

            // Deleting a folder that still holds a file fails in storage, and the server maps the
            // exception to 500. The file survives, and once it is removed the same DELETE answers
            // 204.
            Assert.Equal(HttpStatusCode.InternalServerError, Client.Send("DELETE", "/full/").StatusCode);

            Assert.Equal("kept", Client.Send("GET", "/full/a.txt").Text());
            Assert.Equal(HttpStatusCode.NoContent, Client.Send("DELETE", "/full/a.txt").StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, Client.Send("DELETE", "/full/").StatusCode);
        }
    }
}
