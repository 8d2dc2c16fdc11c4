/*
 * Makes tickets from the shared test configuration and opens a separate StorageItemManager from
 * each one, using a StorageConfig that carries only the ticket. The tests check what that manager
 * can read and write in the storage the other tests use. A ticket made with a password is first
 * decrypted with CryptUtil, while one made with null is used as it is.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace AzureStorageLight.Tests
{
    // A ticket made from the connection string, and a manager built from it as Program does.
    // The test project's App.config points the ticket's addresses at Azurite.
    public class TicketTests
    {
        static string CreateTicket(string password, bool withBackup = true)
        {
            var config = StorageConfig.Instance;
            // Without backup the container argument is null, and each ticket expires one hour
            // after it is made.
            return StorageItemManager.CreateTicket(config.ConnectionString, config.ItemTableName, config.FileBlobContainer, withBackup ? config.BackupBlobContainer : null,
                DateTime.UtcNow.AddHours(1), password);
        }

        static StorageItemManager Open(string ticket)
        {
            return StorageItemManager.CreateStorageItemManager(new StorageConfig { Ticket = ticket });
        }

        [Fact]
        public async Task TicketWithPasswordSeesAndWritesTheFiles()
        {
            await TestStorage.Upload("/tk/a.txt", "a");
            var service = Open(CryptUtil.DecryptStringAES(CreateTicket("pw"), "pw"));

            // The ticket's manager sees a file uploaded by the shared manager.
            Assert.Contains(service.GetFiles("/tk/", true), x => x.Name == "a.txt");

            // An empty file uploaded through the ticket's manager shows up in the shared manager's
            // listing, so the ticket allows writing as well as reading.
            var temp = System.IO.Path.GetTempFileName();
            await service.UploadAsync("/tk/b.txt", temp);
            System.IO.File.Delete(temp);
            Assert.Contains(TestStorage.Service.GetFiles("/tk/", true), x => x.Name == "b.txt");
        }

        [Fact]
        public async Task TicketWithoutPasswordWorksAsItIs()
        {
            await TestStorage.Upload("/tk0/a.txt", "a");

            var files = Open(CreateTicket(null)).GetFiles("/tk0/", true);

            Assert.Equal(new[] { "a.txt" }, files.Select(x => x.Name));
        }

        [Fact]
        public async Task EarlierTicketKeepsAccessAndBackupContainerIsOptional()
        {
            await TestStorage.Upload("/tk1/a.txt", "a");
            var first = CreateTicket(null);
            System.Threading.Thread.Sleep(1100); // a ticket's policy is named after the second it was made in
            var withoutBackup = CreateTicket(null, false);

            // The first ticket still opens after a second one was made, and a ticket without a
            // backup container still lists files.
            Assert.Contains(Open(first).GetFiles("/tk1/", true), x => x.Name == "a.txt");
            Assert.Contains(Open(withoutBackup).GetFiles("/tk1/", true), x => x.Name == "a.txt");
        }

        [Fact]
        public void WrongPasswordDoesNotOpenTicket()
        {
            var ticket = CreateTicket("pw");

            // The lambda covers decryption, opening and listing, and ThrowsAny accepts an
            // exception of any type from any of these steps.
            Assert.ThrowsAny<Exception>(() => Open(CryptUtil.DecryptStringAES(ticket, "wrong")).GetFiles("/", true));
        }
    }
}
