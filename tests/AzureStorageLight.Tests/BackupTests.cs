/*
 * Exercises backups through the shared StorageItemManager. BackupAsync should snapshot only files
 * changed since the previous backup, and PurgeBackupAsync should thin snapshots over the given
 * periods. BackupWebDavStore, served over WebDAV, should list each snapshot as an extra readable
 * file while refusing writes. Each test keeps to its own folder, so snapshot counts per folder are
 * not disturbed by the other tests.
 */
using Microsoft.WindowsAzure.Storage.Blob;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace AzureStorageLight.Tests
{
    // Backup to snapshots, purge by period, and the read-only restore view.
    public class BackupTests
    {
        static StorageItemManager Service => TestStorage.Service;

        static List<CloudBlockBlob> Snapshots(string folder)
        {
            // Only block blobs that are snapshots are kept, oldest first, so index 0 is the
            // earliest backed-up version.
            return Service.ListBackup(folder, true).OfType<CloudBlockBlob>().Where(x => x.IsSnapshot).OrderBy(x => x.SnapshotTime).ToList();
        }

        [Fact]
        public async Task BackupSnapshotsEachChangedFileOnce()
        {
            await TestStorage.Upload("/bk/a.txt", "a");
            await TestStorage.Upload("/bk/b.txt", "b");

            await Service.BackupAsync();
            // Two new files give two snapshots, and every file in the folder then reports
            // HasBackup.
            Assert.Equal(2, Snapshots("/bk/").Count);
            Assert.All(Service.GetFiles("/bk/", true), x => Assert.True(x.HasBackup));

            // A backup with nothing changed adds no snapshot, so the count stays at 2.
            await Service.BackupAsync();
            Assert.Equal(2, Snapshots("/bk/").Count);

            // Changing only a.txt adds exactly one snapshot, giving 3.
            await TestStorage.Upload("/bk/a.txt", "a2");
            await Service.BackupAsync();
            Assert.Equal(3, Snapshots("/bk/").Count);
        }

        [Fact]
        public async Task PurgeKeepsFirstAndLastSnapshotOfAPeriod()
        {
            // Each of six versions is backed up right away, so the six snapshots lie close
            // together in time.
            for (int i = 0; i < 6; i++)
            {
                await TestStorage.Upload("/purge/a.txt", "v" + i);
                await Service.BackupAsync();
            }
            var before = Snapshots("/purge/");
            Assert.Equal(6, before.Count);

            await Service.PurgeBackupAsync(new[] { TimeSpan.FromHours(1), TimeSpan.FromDays(1), TimeSpan.FromDays(10), TimeSpan.FromDays(30) });

            var after = Snapshots("/purge/").Select(x => x.SnapshotTime);
            // With periods from one hour to thirty days, the purge is expected to keep the
            // earliest and latest of the six and drop the four between.
            Assert.Equal(new[] { before.First().SnapshotTime, before.Last().SnapshotTime }, after);
        }

        [Fact]
        public async Task RestoreListsSnapshotsAndServesOlderContent()
        {
            await TestStorage.Upload("/rs/a.txt", "old");
            await Service.BackupAsync();
            await TestStorage.Upload("/rs/a.txt", "new");
            await Service.BackupAsync();

            var client = TestStorage.Serve(new BackupWebDavStore());
            // The listing names each snapshot as the file name with "_T" and 17 digits inserted
            // before ".txt". Sorted as text, the older snapshot is expected first.
            var snapshots = Regex.Matches(client.Send("PROPFIND", "/rs/").Text(), @"/rs/a_T\d{17}\.txt").Cast<Match>().Select(x => x.Value).OrderBy(x => x).ToList();

            Assert.Equal(2, snapshots.Count);
            // The snapshot entry serves the content from the first backup, while the plain name
            // serves the current content.
            Assert.Equal("old", client.Send("GET", snapshots[0]).Text());
            Assert.Equal("new", client.Send("GET", "/rs/a.txt").Text());
        }

        [Fact]
        public async Task RestoreRefusesWrites()
        {
            await TestStorage.Upload("/ro/a.txt", "kept");
            await Service.BackupAsync();
            var client = TestStorage.Serve(new BackupWebDavStore());

            // The server answers 401 only when the store throws WebDavUnauthorizedException. Here
            // that holds for an existing name, a new name, a folder and a move alike.
            Assert.Equal(HttpStatusCode.Unauthorized, client.Send("PUT", "/ro/a.txt", "changed").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, client.Send("PUT", "/ro/b.txt", "new").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, client.Send("DELETE", "/ro/a.txt").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, client.Send("MKCOL", "/ro/sub").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, client.Send("MOVE", "/ro/a.txt", destination: "/ro/c.txt").StatusCode);

            // After the refusals the content is unchanged, and the backup container holds one
            // non-snapshot blob under the folder, so the refused PUT of b.txt left nothing behind.
            Assert.Equal("kept", client.Send("GET", "/ro/a.txt").Text());
            Assert.Single(Service.ListBackup("/ro/", true).OfType<CloudBlockBlob>(), x => !x.IsSnapshot);
        }
    }
}
