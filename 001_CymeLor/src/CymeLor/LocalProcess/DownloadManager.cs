using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mime;
using System.Security.Cryptography;
using System.Text;
using CymeLor.Models;
using GalneRo.LoggingEventViewer;

namespace CymeLor
{
    /// <summary>
    /// Keeps the downloaded update files in the store: a folder per version, holding a folder per download url with the file in it.
    /// Files downloaded for a peer, whose version we don't know, are kept at the top of the store.
    /// </summary>
    public class DownloadManager
    {
        private readonly WindowsEventLogger _log;
        private string _storeLocation = LocalCache;

        private static string LocalCache => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LocalCache");

        public DownloadManager(WindowsEventLogger log)
        {
            _log = log;
        }

        public void SetStoreLocation(string path)
        {
            _storeLocation = string.IsNullOrEmpty(path) ? LocalCache : path;
        }

        /// <summary>
        /// Gets the file of the action from the share server, or straight from its url when there is none or we are it, and checks its MD5.
        /// </summary>
        /// <returns>The path of the downloaded file.</returns>
        public string DownloadFile(UpdaterAction action, OnlineConfig config)
        {
            var shareServer = config?.UpdateShareServer;
            // Only a peer fetches through the share server. With no share server, or when this
            // machine is the server, the file comes straight from its url.
            var source = UpdateShareServer.IsThereAShareServer(shareServer) && !UpdateShareServer.CheckIfIAmTheServer(shareServer)
                ? UpdateShareServer.GetShareServerUrl(shareServer, action.Url)
                : action.Url;

            string path;
            try
            {
                // The store key is always action.Url, never the share-server source, so a file is
                // found again by its url whichever way it came.
                path = Download(action.Url, source, Path.Combine(_storeLocation, action.NewVersion));
            }
            catch (Exception e)
            {
                throw new UpdaterException(action.SubscriptionId, action.UpdateVersionId, "DownloadError", $"Could not download {source}: {e.Message}");
            }

            string md5;
            // The hash is checked even when Download returned a cached file, so a bad stored copy
            // is caught as well.
            using (var stream = File.OpenRead(path))
            {
                md5 = Hex(MD5.Create().ComputeHash(stream));
            }
            // A null expected MD5 never equals the computed hex, so such an action always fails
            // here.
            if (md5 != action.Md5)
            {
                // Deleting the whole url folder keeps CachedFile from offering the rejected file
                // again.
                Directory.Delete(Path.GetDirectoryName(path), true);
                throw new UpdaterException(action.SubscriptionId, action.UpdateVersionId, "Md5Mismatch", $"The MD5 of {action.Url} is {md5} but {action.Md5} was expected.");
            }
            return path;
        }

        /// <param name="version">If this parameter is null, the file is kept at the top of the store.</param>
        /// <returns>The path of the downloaded file, or null when it could not be downloaded.</returns>
        public string DownloadFile(string url, string version)
        {
            try
            {
                // A null version puts the file at the top of the store, where DeleteOlderVersions
                // never removes it.
                return Download(url, url, version == null ? _storeLocation : Path.Combine(_storeLocation, version));
            }
            catch (Exception e)
            {
                _log.Log(EventLogEntryType.Warning, $"Could not download {url}: {e.Message}");
                return null;
            }
        }

        private string Download(string url, string source, string folder)
        {
            // The cache is searched under every version, so a file stored in any folder is reused
            // and the folder argument is then ignored.
            var cached = CachedFile(url);
            if (cached != null)
            {
                return cached;
            }

            _log.Log(EventLogEntryType.Information, $"Downloading {source}");
            // The file is downloaded to a temp file first, so the store never holds a partial file
            // for CachedFile to find.
            string tempFile = Path.GetTempFileName();
            string filename;
            using (var client = new WebClient())
            {
                client.DownloadFile(source, tempFile);
                var disposition = client.ResponseHeaders["Content-Disposition"];
                // A Content-Disposition name takes precedence over the url's name. LocalPath
                // leaves out the query, so .../files/FuseDocsApp-2.0.0.0.msi?peer gives
                // FuseDocsApp-2.0.0.0.msi.
                filename = Path.GetFileName(disposition != null ? new ContentDisposition(disposition).FileName : new Uri(url).LocalPath);
            }

            // There is one folder per url, named by Key, so urls that differ only in their query
            // get separate folders.
            var target = Path.Combine(folder, Key(url));
            Directory.CreateDirectory(target);
            var path = Path.Combine(target, filename);
            File.Move(tempFile, path);
            return path;
        }

        public bool IHaveFile(string url) => CachedFile(url) != null;

        /// <summary>
        /// Call IHaveFile first. With nothing cached, path is null and File.OpenRead throws.
        /// </summary>
        public Stream GetCachedDownload(string url, out string filename)
        {
            var path = CachedFile(url);
            filename = Path.GetFileName(path);
            return File.OpenRead(path);
        }

        /// <summary>
        /// Removes the stored downloads of every version older than newVersion.
        /// </summary>
        public void DeleteOlderVersions(string newVersion)
        {
            if (!Directory.Exists(_storeLocation) || !Version.TryParse(newVersion, out var current))
            {
                return;
            }

            foreach (var folder in Directory.GetDirectories(_storeLocation))
            {
                if (Version.TryParse(Path.GetFileName(folder), out var version) && version < current)
                {
                    _log.Log(EventLogEntryType.Information, $"Deleting the downloads of version {version}");
                    Directory.Delete(folder, true);
                }
            }
        }

        private string CachedFile(string url)
        {
            if (!Directory.Exists(_storeLocation))
            {
                return null;
            }

            return Directory.GetDirectories(_storeLocation, Key(url), SearchOption.AllDirectories)
                .SelectMany(Directory.GetFiles)
                .FirstOrDefault();
        }

        private static string Key(string url) => Hex(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(url)));

        /// <summary>
        /// Bytes AB 01 give "AB-01", then "ab01".
        /// </summary>
        private static string Hex(byte[] hash) => BitConverter.ToString(hash).Replace("-", "").ToLower();
    }
}
