/*
 * Drives DownloadManager against the backend that the StandIn fixture serves from its data folder,
 * with every manager on a fresh temporary store. Action builds an UpdaterAction for a package in
 * that folder and hashes the local copy when no MD5 is given. The cases are a peer fetching
 * through a share server on this machine, the rejection of a wrong or absent MD5, and the pruning
 * of older version folders.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using CymeLor.Models;
using GalneRo.LoggingEventViewer;
using Xunit;

namespace CymeLor.Tests
{
    public class DownloadTests
    {
        private readonly WindowsEventLogger _log = new WindowsEventLogger();

        public DownloadTests(StandIn standIn)
        {
            standIn.Reset();
        }

        /// <summary>
        /// Each call gets a new GUID folder, which keeps managers apart. CachedFile searches only
        /// its own store, so a peer manager really downloads instead of finding a copy that the
        /// server's manager already holds.
        /// </summary>
        private DownloadManager NewDownloadManager()
        {
            var store = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var downloadManager = new DownloadManager(_log);
            downloadManager.SetStoreLocation(store);
            return downloadManager;
        }

        private static UpdaterAction Action(string file, string md5 = null)
        {
            return new UpdaterAction
            {
                Url = StandIn.BASE_URL + "files/" + file,
                Md5 = md5 ?? BitConverter.ToString(MD5.Create().ComputeHash(File.ReadAllBytes(Path.Combine(StandIn.Data, "files", file)))).Replace("-", ""),
                NewVersion = "2.0.0.0",
                SubscriptionId = "S-100",
                UpdateVersionId = "UV-200"
            };
        }

        [Fact]
        public void ShareServerServesADownloadToAPeer()
        {
            var serverDownloads = NewDownloadManager();
            var shareServer = new UpdateShareServer(_log, serverDownloads);
            shareServer.UpdateFromConfig(new UpdateShareServerConfig { Server = Environment.MachineName, Port = 5083 });
            var peerConfig = new OnlineConfig { UpdateShareServer = new UpdateShareServerConfig { Server = "localhost", Port = 5083 } };
            try
            {
                var action = Action("FuseDocsApp-2.0.0.0.msi");
                var path = NewDownloadManager().DownloadFile(action, peerConfig);

                Assert.Equal("FuseDocsApp-2.0.0.0.msi", Path.GetFileName(path));
                Assert.True(serverDownloads.IHaveFile(action.Url));
                // DownloadFile wraps the WebClient error in an UpdaterException, and that error's
                // message carries the HTTP status. This is why the 404 for a package the backend
                // does not offer shows up in the exception text.
                var error = Assert.Throws<UpdaterException>(() => NewDownloadManager().DownloadFile(Action("FuseDocsExcel.msi", ""), peerConfig));
                Assert.Contains("404", error.Message);

                // The server's copy is held open by another program: the peer is told of the error, not sent an empty file.
                using (File.Open(serverDownloads.DownloadFile(action.Url, null), FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    error = Assert.Throws<UpdaterException>(() => NewDownloadManager().DownloadFile(action, peerConfig));
                }
                Assert.Equal("DownloadError", error.Summary);
                Assert.Contains("500", error.Message);
            }
            finally
            {
                shareServer.Dispose();
            }
        }

        [Fact]
        public void DownloadWithTheWrongOrNoMd5IsRejectedAndNotKept()
        {
            var downloadManager = NewDownloadManager();
            var action = Action("FuseDocsApp-2.0.0.0.msi", "0123456789abcdef0123456789abcdef");

            var error = Assert.Throws<UpdaterException>(() => downloadManager.DownloadFile(action, null));

            Assert.Equal("Md5Mismatch", error.Summary);
            Assert.Equal("UV-200", error.UpdateVersionId);
            // A mismatch deletes the file's URL-hash folder before throwing, so nothing is left
            // behind to be found as a cached copy.
            Assert.False(downloadManager.IHaveFile(action.Url));

            // A null expected MD5 never equals the computed hex string. Because the folder was
            // deleted, the file is downloaded again rather than served from the store.
            action.Md5 = null;
            Assert.Equal("Md5Mismatch", Assert.Throws<UpdaterException>(() => downloadManager.DownloadFile(action, null)).Summary);
        }

        [Fact]
        public void DeleteOlderVersionsKeepsTheNewVersionAndPeerDownloads()
        {
            var downloadManager = NewDownloadManager();
            var old = StandIn.BASE_URL + "files/FuseDocsRibbon-1.5.0.0.msi";
            var current = StandIn.BASE_URL + "files/FuseDocsApp-2.0.0.0.msi";
            var peer = StandIn.BASE_URL + "files/FuseDocsApp-2.0.0.0.msi?peer";
            downloadManager.DownloadFile(old, "1.5.0.0");
            downloadManager.DownloadFile(current, "2.0.0.0");
            downloadManager.DownloadFile(peer, null);

            downloadManager.DeleteOlderVersions("2.0.0.0");

            Assert.False(downloadManager.IHaveFile(old));
            Assert.True(downloadManager.IHaveFile(current));
            Assert.True(downloadManager.IHaveFile(peer));
        }
    }
}
