/*
 * Builds the standard set of connectivity checks and runs them one at a time, returning each
 * result in list order. RunAllTests assembles the list and hands it to RunTests, which calls
 * RunTest for each check.
 */
using System.Collections.Generic;
using System.Net;
using GalneRo.Interfaces;
using GalneRo.Models;

namespace GalneRo.Services
{
    public class DaltetecDiagnosticFixture
    {
        private readonly RestClientFactory _clientFactory;

        public DaltetecDiagnosticFixture(RestClientFactory clientFactory)
        {
            _clientFactory = clientFactory;
        }
        

        public IEnumerable<DaltetecDiagnosticResult> RunAllTests()
        {
            // Five checks: domain retrieval, a storage bucket listing that must name the bucket,
            // the backend configuration over both HTTP and HTTPS, and an installer download. Every
            // one of them accepts only HTTP 200.
            var tests = new List<IDaltetecDiagnostic>()
            {
                new DomainTest(),
                new RestTest(_clientFactory, "AWS", "https://s3-ap-southeast-2.amazonaws.com/taldelor/", new [] { HttpStatusCode.OK },
                    @"<Name>taldelor</Name>"),
                new RestTest(_clientFactory, "DALTETEC backend (HTTP)", "http://lic.updates.example/config/XXXXX-XXXXX-XXXXX-XXXXX", new []
                {
                    HttpStatusCode.OK
                }, "<FuseDocsConfig>"),
                new RestTest(_clientFactory, "DALTETEC backend (HTTPS)", "https://lic.updates.example/config/XXXXX-XXXXX-XXXXX-XXXXX", new []
                {
                    HttpStatusCode.OK
                }, "<FuseDocsConfig>"),
                new RestTest(_clientFactory, "MSI download", "https://lic.updates.example/download/DALTETECUpdater", new []
                {
                    HttpStatusCode.OK
                }),
            };

            return RunTests(tests);
        }

        public IEnumerable<DaltetecDiagnosticResult> RunTests(IEnumerable<IDaltetecDiagnostic> tests)
        {
            // This is an iterator, so checks run lazily as the caller enumerates, and enumerating
            // the returned sequence again runs every check again.
            foreach(var connectionTest in tests)
                yield return RunTest(connectionTest);
        }

        public DaltetecDiagnosticResult RunTest(IDaltetecDiagnostic test)
        {
            return test.RunTest();
        }
        
    }
}
