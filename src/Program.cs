/*
 * Parses command-line pairs, fills the shared StorageConfig, and then runs one mode: the live
 * WebDAV server, a backup followed by a purge, a read-only WebDAV view of backups, or printing a
 * new ticket. Configuration must be complete before the storage manager is created, and the root
 * entry is ensured and the local application folder created before any mode runs. Without both a
 * known mode and a connection string, and without a ticket, it prints usage instead.
 */
using Common.Logging;
using Common.Logging.Simple;
using System;
using System.Collections.Generic;
using System.Linq;
using WebDAVSharp.Server;

namespace AzureStorageLight
{
    class Program
    {
        static void Main(string[] args)
        {
            var mode = "webdav";

            var param = new Dictionary<string, string>(); // parse arguments
            // Reads arguments as key/value pairs with lower-cased keys and untouched values:
            // "/Mode Backup /connection x" gives {"/mode":"Backup","/connection":"x"}. An odd
            // trailing argument is dropped, and a repeated key makes Dictionary.Add throw.
            for (int i = 0; i < args.Length - 1; i += 2)
            {
                param.Add(args[i].ToLower(), args[i + 1]);
            }
            if (param.ContainsKey("/mode")) // process mode first
            {
                mode = param["/mode"].ToLower();
            }

            // A ticket alone is enough to proceed, whatever the mode; an unrecognized mode with a
            // ticket still does all the setup but matches no case in the switch.
            if ((((mode == "webdav") || (mode == "backup") || (mode == "restore") || (mode == "createticket")) &&
                param.ContainsKey("/connection")) || param.ContainsKey("/ticket"))
            {

                if (param.ContainsKey("/connection")) // set connection
                {
                    StorageConfig.Instance.ConnectionString = param["/connection"];
                }
                if (param.ContainsKey("/itemstablename")) // set table name for folder and item info
                {
                    StorageConfig.Instance.ItemTableName = param["/itemstablename"];
                }
                else
                {
                    StorageConfig.Instance.ItemTableName = "folders";
                }
                if (param.ContainsKey("/fileblobcontainer")) // blob container name for files
                {
                    StorageConfig.Instance.FileBlobContainer = param["/fileblobcontainer"];
                }
                else
                {
                    StorageConfig.Instance.FileBlobContainer = "files";
                }
                if (param.ContainsKey("/backupblobcontainer")) // blob container name for backup
                {
                    StorageConfig.Instance.BackupBlobContainer = param["/backupblobcontainer"];
                }
                else
                {
                    StorageConfig.Instance.BackupBlobContainer = "backup";
                }
                if (param.ContainsKey("/portno")) // port no for http server
                {
                    // int.Parse throws on a non-numeric value, here and for /ticketspan, before
                    // any storage work starts.
                    StorageConfig.Instance.PortNo = int.Parse(param["/portno"]);
                }
                else
                {
                    StorageConfig.Instance.PortNo = 10443;
                }
                if (param.ContainsKey("/ticketspan")) // available hours of ticket (4320 hours(180 days) is default )
                {
                    StorageConfig.Instance.TicketSpan = int.Parse(param["/ticketspan"]);
                }
                else
                {
                    StorageConfig.Instance.TicketSpan = (180 * 24);
                }
                if (param.ContainsKey("/password")) // ticket password
                {
                    StorageConfig.Instance.TicketPassword = param["/password"];
                }

                var port = StorageConfig.Instance.PortNo.ToString();
                var baseUrl = @"http://localhost:" + port + "/";
                var mappingName = @"\\localhost@" + port + "\\DavWWWRoot";

                if (param.ContainsKey("/log")) // setup logging
                {
                    if (param["/log"].ToLower() == "on") // output log to console
                    {
                        LogManager.Adapter = new ConsoleOutLoggerFactoryAdapter();
                    }
                }
                if (param.ContainsKey("/ticket")) // decrypt and load queues from ticket
                {
                    StorageConfig.Instance.Ticket = param["/ticket"];
                    // Without /password the ticket is stored as given; with one it is decrypted
                    // using that password, and text that is not valid base64 makes the decryption
                    // throw here.
                    if (StorageConfig.Instance.TicketPassword != null)
                    {
                        StorageConfig.Instance.Ticket = CryptUtil.DecryptStringAES(StorageConfig.Instance.Ticket, StorageConfig.Instance.TicketPassword);
                    }
                }

                // Created only after every StorageConfig field above is set, because it is built
                // from StorageConfig.Instance; the root call is waited on before any mode runs.
                var service = StorageItemManager.CreateStorageItemManager(StorageConfig.Instance);
                service.EnsureItem("/", false).Wait();
                System.IO.Directory.CreateDirectory(StorageItemManager.ApplicationFolder);

                switch (mode)
                {
                    case "webdav":
                        // The finally calls WaitAsyncTasks whether Start returns or throws.
                        try
                        {
                            var server = new WebDavServer(new AppWebDavStore());
                            server.Start(baseUrl);
                            // The UNC path is opened only on Windows NT platforms, which gives
                            // direct access to the served folder.
                            if (Environment.OSVersion.Platform == PlatformID.Win32NT) System.Diagnostics.Process.Start(mappingName);
                        }
                        finally
                        {
                            StorageItemManager.WaitAsyncTasks();
                        }
                        break;

                    case "backup":
                        {
                            // The backup completes before the purge starts, and both are waited on
                            // so the process does not exit early.
                            service.BackupAsync().Wait();

                            // purge backup items
                            var periods = new[] 
                            {
                                TimeSpan.FromHours(1), // 1 hours
                                TimeSpan.FromDays(1),  // 1 days
                                TimeSpan.FromDays(10), // 10 days
                                TimeSpan.FromDays(30), // 30 days
                            };

                            // The four spans go to PurgeBackupAsync in ascending order.
                            service.PurgeBackupAsync(periods).Wait();
                        }
                        break;

                    case "restore":
                        {
                            // The same hosting as webdav mode, but over the read-only backup store
                            // and with no WaitAsyncTasks call.
                            var server = new WebDavServer(new BackupWebDavStore());
                            server.Start(baseUrl);
                            if (Environment.OSVersion.Platform == PlatformID.Win32NT) System.Diagnostics.Process.Start(mappingName);
                        }
                        break;

                    case "createticket":
                        {
                            // The expiry is UTC now plus TicketSpan hours; the password passed is
                            // null when /password was not given.
                            var ticket = StorageItemManager.CreateTicket(StorageConfig.Instance.ConnectionString, StorageConfig.Instance.ItemTableName, StorageConfig.Instance.FileBlobContainer, StorageConfig.Instance.BackupBlobContainer,
                                DateTime.UtcNow.AddHours(StorageConfig.Instance.TicketSpan), StorageConfig.Instance.TicketPassword);
                            Console.WriteLine(ticket);
                        }
                        break;
                }
            }
            else // show option
            {
                // Usage shows keys in mixed case; matching still works because keys are
                // lower-cased during parsing.
                Console.WriteLine("option");
                Console.WriteLine("  /mode webdav(default) | backup | restore | createticket \"");
                Console.WriteLine("  /connection \"azure storage connection string\"");
                Console.WriteLine("  /itemsTableName \"table name for items\" -- folders(default)");
                Console.WriteLine("  /fileBlobContainer \"blob container name for files\" -- files(default)");
                Console.WriteLine("  /backupBlobContainer \"blob container name for backup\" -- backup(default)");
                Console.WriteLine("  /portno \"port no for webdav\"");
                Console.WriteLine("  /ticket \"access ticket\"");
                Console.WriteLine("  /ticketspan \"available hours of ticket. -- 4320(default 180 days)\"");
                Console.WriteLine("  /password \"ticket password\"");
                Console.WriteLine("");
                Console.WriteLine("example");
                Console.WriteLine("  /mode webdav /connection \"Default...\"");
                Console.WriteLine("  /mode backup /connection \"Default...\" /backupBlobContainer \"Default...\"");
                Console.WriteLine("  /mode createticket /password passw0rd /connection \"Default...\"");
                Console.WriteLine("  /password passw0rd /ticket \"EAAAADkNg3...\"");
            }
        }
    }
}
