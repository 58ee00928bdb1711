/*
 * Diagnostic that passes when LicensingHelper.Domain yields a usable domain value.
 */
using GalneRo.Interfaces;
using GalneRo.Services;

namespace GalneRo.Models
{
    public class DomainTest : IDaltetecDiagnostic
    {
        public string Name { get; } = "Domain Retrieval Test";
        public DaltetecDiagnosticResult RunTest()
        {
            var domain = LicensingHelper.Domain;

            // An empty value and the ERR:DOMAIN marker both count as failure; on success the
            // domain text fills both Output and Result.
            if (!string.IsNullOrEmpty(domain) && !domain.Equals("ERR:DOMAIN"))
            {
                return new DaltetecDiagnosticResult(Name, "Domain: " + domain, "Domain: " + domain, true);
            }
            else
            {
                return new DaltetecDiagnosticResult(Name, "Could not retrieve domain", "Could not retrieve domain", false);
            }
        }
    }
}
