using System;
using System.Diagnostics;
using System.Net;
using System.Web;
using CymeLor.Models;
using NHttp;
using GalneRo.LoggingEventViewer;

namespace CymeLor
{
    /// <summary>
    /// Runs an HTTP service that serves cached downloads to other machines while config names this
    /// machine as the share server. At most one server exists, and Active is true exactly while it
    /// does.
    /// </summary>
    public class UpdateShareServer : IDisposable
    {
        private HttpServer _httpServer;
        private readonly WindowsEventLogger _log;
        private readonly DownloadManager _downloadManager;

        public bool Active => _httpServer != null;
        public int? Port => _httpServer?.EndPoint?.Port;

        public UpdateShareServer(WindowsEventLogger log, DownloadManager downloadManager)
        {
            _log = log;
            _downloadManager = downloadManager;
        }

        /// <summary>
        /// Does this machine think it is the server, and do we need to change our state to account for it.
        /// </summary>
        public void UpdateFromConfig(UpdateShareServerConfig config)
        {
            // A null config gives false, which stops a running service and otherwise does nothing.
            // config.Port is only read when this is true.
            var thisMachineIsTheServer = CheckIfIAmTheServer(config); 

            if (Active)
            {
                // There are two states we need to watch out for -- shutting down the service, or updating the port the service is on

                // 1) the config now says that this machine is NOT supposed to be a server, but we are currently running a HTTP service. Therefore we must shut it down.
                if(!thisMachineIsTheServer)
                {
                    _log.Log(EventLogEntryType.Information, "I am no longer the host server (replaced by " + config?.Server + ") -- shutting down my HTTP service.");
                    StopHttpServer();
                    return;
                }

                // 2) The port we're already running at, isn't the same port the config tells us to run at. We have to shut "this" server down and start it back up.
                if (Port != config.Port)
                {
                    _log.Log(EventLogEntryType.Information, $"The configured port for the sharing service has changed from {Port} to {config.Port}");
                    StopHttpServer();
                    StartHttpServer(config.Port);
                }
                return;
            }

            // We weren't active, so lets check on the one other state that means something -- that the config file might now say we need to be the server.
            if (thisMachineIsTheServer)
            {
                _log.Log(EventLogEntryType.Information, $"I am now the host server for sharing updates -- starting HTTP service on port {config.Port}");
                StartHttpServer(config.Port);
            }
        }

        public void StopHttpServer()
        {
            // Callable while inactive: the rule delete still runs and the null checks skip the
            // server. Dispose relies on this.
            DeleteFirewallPort();

            _log.Log(EventLogEntryType.Information, "Stopping HTTP share service.");
            _httpServer?.Stop();
            _httpServer?.Dispose();
            _httpServer = null;
        }

        private void StartHttpServer(int port)
        {
            try
            {
                // The rule is added before the server starts. If starting throws, the rule stays
                // until the next StopHttpServer.
                CreateFirewallPort(port);

                _log.Log(EventLogEntryType.Information, $"Starting HTTP share service on port {port}");
                _httpServer = new HttpServer
                {
                    EndPoint = new IPEndPoint(IPAddress.Any, port)
                };
                _httpServer.RequestReceived += HttpServerOnRequestReceived;
                _httpServer.Start();
            }
            catch (Exception e)
            {
                // Any failure leaves _httpServer null and Active false.
                _log.Log(EventLogEntryType.Error, $"Tried to start a HTTP service for sharing updates on port {port} but experienced an issue: {e.Message}");
                _httpServer?.Dispose();
                _httpServer = null;
            }
        }

        private void CreateFirewallPort(int port)
        {
            using (var process = new Process())
            {
                process.StartInfo.FileName = "netsh";
                // The fixed rule name is what lets DeleteFirewallPort remove it. It opens inbound
                // TCP on this port only.
                process.StartInfo.Arguments = $"advfirewall firewall add rule name=CymeLor dir=in action=allow protocol=TCP localport={port}";
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();
                // Proceeds after at most 10000 ms whether or not netsh has finished.
                process.WaitForExit(10000); // 10 seconds
            }
        }

        private void DeleteFirewallPort()
        {
            using (var process = new Process())
            {
                process.StartInfo.FileName = "netsh";
                // Deletes every rule named CymeLor, whatever its port, so a rule from an earlier
                // port goes too.
                process.StartInfo.Arguments = "advfirewall firewall delete rule CymeLor";
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();
                process.WaitForExit(10000); // 10 seconds

                _log.Log(EventLogEntryType.Information, process.StandardOutput.ReadToEnd());
            }
        }

        /// <summary>
        /// Serves GET ?file=&lt;url&gt; from the local cache, downloading first if absent. Other
        /// methods, or a missing or empty file parameter, leave the response untouched.
        /// </summary>
        private void HttpServerOnRequestReceived(object sender, HttpRequestEventArgs e)
        {
            try
            {
                if (e.Request.RequestType == "GET")
                {
                    var queryStringDictionary = new System.Collections.Generic.Dictionary<string, string>();
                    if (e?.Request?.QueryString != null)
                    {
                        foreach (var key in e.Request.QueryString.AllKeys)
                        {
                            queryStringDictionary.Add(key, e.Request.QueryString[key]);
                        }
                    }

                    if(queryStringDictionary.ContainsKey("file"))
                    {
                        var file = queryStringDictionary["file"];
                        if(!string.IsNullOrEmpty(file))
                        {
                            _log.Log(EventLogEntryType.Information, e.Request.UserHostAddress + " requested " + file);
                            if(!_downloadManager.IHaveFile(file))
                            {
                                // This machine doesn't have the file in the LocalCache, so try to download it from the Internet
                                _downloadManager.DownloadFile(file, null);
                            }

                            // Checked again because the download may not produce the file; in that
                            // case the reply is 404.
                            if (!_downloadManager.IHaveFile(file))
                            {
                                // If we still don't have the file, return a "Not Found"
                                e.Response.StatusCode = 404;
                                return;
                            }
                            // The status is set before the body is streamed into the response.
                            e.Response.StatusCode = 200;

                            string filename;
                            using(var stream = _downloadManager.GetCachedDownload(file, out filename))
                            {
                                stream.CopyTo(e.Response.OutputStream);
                            }

                            e.Response.Headers.Add("Content-Disposition", "attachment; filename=\"" + filename + "\"");
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Any failure, including during download or copy, becomes a 500, and only the
                // message is logged.
                e.Response.StatusCode = 500;
                _log.Log(EventLogEntryType.Error, "Error in request to UpdateShareServer: " + exception.Message);
            }

        }

        public static bool CheckIfIAmTheServer(UpdateShareServerConfig config)
        {
            var machineName = Environment.MachineName;
            // Upper-cased on both sides, so "host1" matches "HOST1". A null config or Server never
            // matches.
            return !string.IsNullOrEmpty(machineName) && config?.Server?.ToUpper() == machineName.ToUpper();
        }

        public void Dispose()
        {
            StopHttpServer();
        }

        /// <param name="downloadUrl">If this parameter is null, then it returns the bare base URL for the server without any specific file name.</param>
        public static string GetShareServerUrl(UpdateShareServerConfig config, string downloadUrl)
        {
            var ret = $"http://{config.Server}:{config.Port}/";

            if (downloadUrl == null) return ret;

            return ret +  "?file=" + HttpUtility.UrlEncode(downloadUrl);
        }

        /// <summary>
        /// True for any non-empty Server, whether or not it is this machine.
        /// </summary>
        public static bool IsThereAShareServer(UpdateShareServerConfig config) => !string.IsNullOrEmpty(config?.Server);
    }
}
