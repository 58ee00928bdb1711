/*
 * Runs as a Windows service that, on start, builds an UpdaterChecker from one shared event logger,
 * REST client factory and download manager, then starts it. Stopping disposes the checker's share
 * server. Each custom service command is mapped to an application and run as a single update cycle
 * on a background task, with any failure written to the event log.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading.Tasks;
using GalneRo.LoggingEventViewer;
using GalneRo.Services;

namespace CymeLor
{
    public class CymeLorService : ServiceBase
    {
        /// <summary>
        /// One hour, as hours, minutes and seconds.
        /// </summary>
        private static readonly TimeSpan CHECK_FREQUENCY = new TimeSpan(1, 0, 0);

        /// <summary>
        /// Set only in OnStart, so OnStop and OnCustomCommand expect OnStart to have run first.
        /// </summary>
        public UpdaterChecker Checker { get; private set; }

        public CymeLorService()
        {
            ServiceName = "CymeLor";
        }

        protected override void OnStart(string[] args)
        {
            var log = new WindowsEventLogger();
            var restFactory = new RestClientFactory();
            // The same download manager goes to both the share server and the checker.
            var downloadManager = new DownloadManager(log);
            Checker = new UpdaterChecker(
                CHECK_FREQUENCY,
                log,
                restFactory,
                new UpdaterLicenseRetriever(),
                new UpdateResultLogger(restFactory, log),
                new UpdateCommandsMapper(restFactory, new EndpointLocator(restFactory), log),
                new UpdateShareServer(log, downloadManager),
                downloadManager);
            Checker.Start();
        }

        protected override void OnStop()
        {
            Checker.ShareServer.Dispose();
        }

        /// <summary>
        /// Forces the install or update of the application that the command number stands for.
        /// </summary>
        protected override void OnCustomCommand(int command)
        {
            // Runs off the service control thread so the command returns at once; exceptions are
            // caught inside because nothing awaits the task.
            Task.Run(() =>
            {
                try
                {
                    Checker.UpdateCycle(new[] { Checker.CommandMapper.GetApplication(command) });
                }
                catch (Exception e)
                {
                    Checker.Log.Log(EventLogEntryType.Error, $"Could not run command {command}: {e.Message}");
                }
            });
        }
    }
}
