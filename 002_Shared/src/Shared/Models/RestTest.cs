/*
 * Diagnostic that sends one GET request to a fixed URL and judges the reply in three stages: a
 * reply must arrive, its status must be in the allowed set, and, when expected text is given, the
 * body must contain it. The first stage that fails stops the later ones and sets a failure reason.
 * Every step is appended to a running log, which becomes the result's Output whether the check
 * passes or fails.
 */
using System.Linq;
using System.Net;
using System.Text;
using GalneRo.Interfaces;
using GalneRo.Services;

namespace GalneRo.Models
{
    public class RestTest : IDaltetecDiagnostic
    {
        private readonly RestClientFactory _clientFactory;
        private readonly string _resourceName;
        private readonly string _url;
        private readonly System.Collections.Generic.IEnumerable<HttpStatusCode> _allowedStatuses;
        /// <summary>
        /// Optional phrase the response body must contain; null or empty skips the content check.
        /// </summary>
        private readonly string _expectedContent;
        public string Name { get; }

        public RestTest(RestClientFactory clientFactory, string resourceName, string url, System.Collections.Generic.IEnumerable<HttpStatusCode> allowedStatuses, string expectedContent = null)
        {
            Name = resourceName + " connection test";
            _clientFactory = clientFactory;
            _resourceName = resourceName;
            _url = url;
            _allowedStatuses = allowedStatuses;
            _expectedContent = expectedContent;
        }

        public DaltetecDiagnosticResult RunTest()
        {
            var sb = new StringBuilder();
            string failReason = null;
            sb.AppendLine("Attempting to connect to " + _resourceName);

            // Client creation sits outside the try block, so a failure here propagates to the
            // caller instead of becoming a failed result.
            var restClient = _clientFactory.GetRestClient(_url);
            var restRequest = new RestSharp.RestRequest(RestSharp.Method.GET);

            try
            {
                var response = restClient.Execute(restRequest);
                // RestSharp reports status code 0 when no HTTP response was received, so this
                // branch is treated as a connection failure.
                if (response.StatusCode == 0)
                {
                    failReason = $"Could not connect to resource: {response.ResponseStatus} {response.ErrorMessage}";
                    sb.AppendLine(failReason);
                }
                else if (!_allowedStatuses.Contains(response.StatusCode))
                {
                    sb.AppendLine($"Response code {response.StatusCode} is not in the list of allowed codes ");

                    // Writes the allowed codes back to back with no separator, so a single allowed
                    // OK appends just OK.
                    foreach (var status in _allowedStatuses)
                    {
                        sb.Append(status);
                    }
                    failReason = $"Response code {response.StatusCode} is not in the list of allowed codes";
                }
                else if(!string.IsNullOrEmpty(_expectedContent) && !response.Content.Contains(_expectedContent))
                {
                    failReason =  $"Expected to find phrase {_expectedContent} in result but did not.";
                    sb.AppendLine(failReason);
                }

                
            }
            catch(System.Exception e)
            {
                failReason = $"{e} connecting to resource: {e.Message}";
                sb.AppendLine(failReason);
            }
            // A null failReason means every stage passed; any set reason makes the result
            // unsuccessful and becomes its Result text.
            return failReason == null ? new DaltetecDiagnosticResult(Name, sb.ToString(), "Successfully connected to " + _url, true) :
                new DaltetecDiagnosticResult(Name, sb.ToString(), failReason, false);

        }
        
    }
}
