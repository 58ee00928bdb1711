/*
 * Checks GalneRo services against the StandIn backend and its sample data. The tests cover the
 * command list read from products.json, the version offered for the license, diagnostics of
 * reachable and unreachable endpoints, and the update summary when no updater service runs.
 */
using System.IO;
using System.Linq;
using System.Net;
using GalneRo.Interfaces;
using GalneRo.Models;
using GalneRo.Services;
using Xunit;

namespace CymeLor.Tests
{
    public class SharedTests
    {
        public SharedTests(StandIn standIn)
        {
            standIn.Reset();
        }

        [Fact]
        public void CommandListMapsNumbersAndApplications()
        {
            var mapper = new UpdateCommandsMapper();

            // The sample product list maps FuseDocsApp to 128 and FuseDocsRibbon to 129.
            // FuseDocsExcel and command 1 are absent from it, so both lookups give null.
            Assert.Equal(128, mapper.GetCommand("FuseDocsApp"));
            Assert.Null(mapper.GetCommand("FuseDocsExcel"));
            Assert.Equal("FuseDocsRibbon", mapper.GetApplication(129));
            Assert.Null(mapper.GetApplication(1));
        }

        [Fact]
        public void AvailableVersionComesFromTheServerOrReadsError()
        {
            Assert.Equal("2.0.0.0", UpdateSummaryService.GetUpdateInformation("FuseDocsApp").Version);

            File.Delete(Path.Combine(StandIn.Data, "config", "SAMPLE-KEY.xml"));
            // Without SAMPLE-KEY.xml the backend cannot load a config for the key and answers 404,
            // which comes back as an Error string. The constructor's Reset restores the file for
            // later tests.
            Assert.StartsWith("Error - ", UpdateSummaryService.GetUpdateInformation("FuseDocsApp").Version);
        }

        [Fact]
        public void DiagnosticsReportEachTest()
        {
            var clientFactory = new RestClientFactory();
            var tests = new IDaltetecDiagnostic[]
            {
                new DomainTest(),
                new RestTest(clientFactory, "Updater config", StandIn.BASE_URL + "updater/config/SAMPLE-KEY", new[] { HttpStatusCode.OK }, "<DALTETECUpdaterConfig>"),
                new RestTest(clientFactory, "Unknown license", StandIn.BASE_URL + "updater/config/UNKNOWN", new[] { HttpStatusCode.OK }),
                new RestTest(clientFactory, "Product list", StandIn.BASE_URL + "updater/products", new[] { HttpStatusCode.OK }, "FuseDocsExcel"),
                new RestTest(clientFactory, "Closed port", "http://127.0.0.1:5099/", new[] { HttpStatusCode.OK }),
            };

            var results = new DaltetecDiagnosticFixture(clientFactory).RunTests(tests).ToList();

            // The unknown license has no config file, so its 404 fails the allowed-code check. The
            // product list loads but lacks FuseDocsExcel, and nothing listens on port 5099.
            Assert.Equal(new[] { true, true, false, false, false }, results.Select(r => r.Successful));
            Assert.Equal("Response code NotFound is not in the list of allowed codes", results[2].Result);
            Assert.Equal("Expected to find phrase FuseDocsExcel in result but did not.", results[3].Result);
            Assert.StartsWith("Could not connect to resource", results[4].Result);
        }

        [Fact]
        public void UpdateSummaryWithoutTheServiceIsNoUpdater()
        {
            Assert.Equal(UpdateSummary.UpdateStatus.NoUpdater, UpdateSummaryService.GetUpdateSummary("FuseDocsApp").Status);
        }
    }
}
