/*
 * Runs the CymeLor service in-process through a subclass that exposes its protected start, stop
 * and custom-command hooks, and checks the result logs that the StandIn backend records.
 * Service.Start returns only after the checker's first update cycle, so results of that cycle can
 * be asserted at once. Tests arrange their state through the registry, the release files and
 * WriteConfig, and each test resets the fixture first.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using GalneRo.LoggingEventViewer;
using GalneRo.Services;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CymeLor.Tests
{
    public class UpdaterTests
    {
        private const string UNINSTALL_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\FuseDocsApp";

        private readonly StandIn _standIn;

        public UpdaterTests(StandIn standIn)
        {
            _standIn = standIn;
            _standIn.Reset();
        }

        private class Service : CymeLorService
        {
            public void Start()
            {
                OnStart(null);
                while (Checker.Status == UpdaterChecker.UpdaterCheckerStatus.NotStarted)
                {
                    Thread.Sleep(10);
                }
                // The loop now takes the checker for its first update cycle: wait until that is done.
                Thread.Sleep(100);
                // An empty lock block waits until whoever holds Checker lets go, so Start returns
                // only once the first cycle has released it.
                lock (Checker)
                {
                }
            }
            /// <summary>
            /// The new modifier hides the non-virtual ServiceBase.Stop. OnStop is therefore called
            /// directly, without going through the Service Control Manager.
            /// </summary>
            public new void Stop() => OnStop();
            public void Command(int command) => OnCustomCommand(command);
        }

        private JObject WaitForResult()
        {
            // Polls up to 600 times at 100 ms, which is about a minute. Assert.Single then fails
            // both on a timeout and on an extra result.
            for (var i = 0; i < 600 && !_standIn.Server.Results.Any(); i++)
            {
                Thread.Sleep(100);
            }
            return Assert.Single(_standIn.Server.Results);
        }

        [Fact]
        public void ServiceStartUpdatesAnInstalledProductAndStopShutsTheShareServerDown()
        {
            StandIn.WriteConfig(Environment.MachineName, 5081);
            var key = Registry.LocalMachine.CreateSubKey(UNINSTALL_KEY);
            key.SetValue("DisplayName", "FuseDocsApp");
            key.SetValue("DisplayVersion", "1.0.0.0");
            var service = new Service();
            try
            {
                service.Start();

                // No waiting is needed here, because Start returned only after the first cycle,
                // and that cycle posted this result.
                Assert.Equal("Okay", (string)Assert.Single(_standIn.Server.Results)["summary"]);
                Assert.True(service.Checker.ShareServer.Active);
            }
            finally
            {
                service.Stop();
                Registry.LocalMachine.DeleteSubKeyTree(UNINSTALL_KEY);
            }
            Assert.False(service.Checker.ShareServer.Active);
        }

        [Fact]
        public void FailingInstallReportsItsLogAndWritesTheIssueFile()
        {
            var release = Path.Combine(StandIn.Data, "releases", "FuseDocsRibbon.json");
            // The sample release's {{PATH}} placeholder is replaced by a package name that the
            // install cannot open.
            File.WriteAllText(release, File.ReadAllText(release).Replace("{{PATH}}", "missing.msi"));
            var service = new Service();
            service.Start();

            service.Checker.UpdateCycle(new[] { "FuseDocsRibbon" });

            var result = Assert.Single(_standIn.Server.Results);
            Assert.Equal("MsiError", (string)result["summary"]);
            Assert.Equal("This installation package could not be opened: missing.msi\n", Encoding.UTF8.GetString(Convert.FromBase64String((string)result["log_base64"])));
            var issueFile = AppDomain.CurrentDomain.BaseDirectory + "\\UpdateIssues\\FuseDocsRibbon.json";
            Assert.Contains("There was an error updating", File.ReadAllText(issueFile));
        }

        [Fact]
        public void CustomCommandInstallsItsApplicationOnlyWhenLicensed()
        {
            var service = new Service();
            service.Start();

            // Command 129 maps to FuseDocsRibbon in the sample list. WaitForResult allows up to a
            // minute for its result to reach the backend.
            service.Command(129);
            var result = WaitForResult();
            Assert.Equal("UV-150", (string)result["update_version_id"]);
            Assert.Equal("Okay", (string)result["summary"]);

            service.Checker.UpdateCycle(new[] { service.Checker.CommandMapper.GetApplication(130) });
            // The application mapped to command 130 yields no second result, so the count stays at
            // one.
            Assert.Single(_standIn.Server.Results);
        }

        [Fact]
        public void ResultUploadSendsTheLogInBase64()
        {
            new UpdateResultLogger(new RestClientFactory(), new WindowsEventLogger()).LogResult("S-1", "UV-1", "Okay", "Installed.\nDone");

            var result = Assert.Single(_standIn.Server.Results);
            Assert.Equal(Environment.MachineName, (string)result["computer_name"]);
            Assert.Equal("Installed.\nDone", Encoding.UTF8.GetString(Convert.FromBase64String((string)result["log_base64"])));
        }

        [Fact]
        public void ShareServerFollowsTheConfigTheCycleReads()
        {
            var service = new Service();
            service.Start();
            // The same ShareServer instance is checked after each cycle. A new port moves it, and
            // a config naming another machine leaves it inactive.
            var shareServer = service.Checker.ShareServer;
            try
            {
                StandIn.WriteConfig(Environment.MachineName, 5081);
                service.Checker.UpdateCycle(null);
                Assert.Equal(5081, shareServer.Port);

                StandIn.WriteConfig(Environment.MachineName, 5082);
                service.Checker.UpdateCycle(null);
                Assert.Equal(5082, shareServer.Port);

                StandIn.WriteConfig("ANOTHER-MACHINE", 5082);
                service.Checker.UpdateCycle(null);
                Assert.False(shareServer.Active);
            }
            finally
            {
                service.Stop();
            }
        }
    }
}
