/*
 * Reports the outcome of one update attempt to a remote log endpoint. It Base64-encodes the log
 * text into a JSON record with the subscription, update version, machine name and summary, then
 * POSTs it. Any upload failure becomes a local warning event rather than an exception.
 */
using System;
using System.Diagnostics;
using System.Text;
using CymeLor.Models;
using Newtonsoft.Json;
using RestSharp;
using GalneRo.LoggingEventViewer;
using GalneRo.Services;

namespace CymeLor
{
    public class UpdateResultLogger
    {
        private RestClientFactory _clientFactory { get; set; }
        private readonly WindowsEventLogger _log;


        public UpdateResultLogger(RestClientFactory clientFactory, WindowsEventLogger log)
        {
            this._clientFactory = clientFactory;
            this._log = log;
        }


        public void LogResult(UpdaterException exception)
        {
            // The exception's Message is forwarded as the log text, so the data given to the
            // UpdaterException constructor is what gets uploaded.
            this.LogResult(exception.SubscriptionId, exception.UpdateVersionId, exception.Summary, exception.Message);
        }

        public void LogResult(string subscriptionId, string updateVersionId, string summary, string logdata)
        {
            // The URL is looked up on every call through a fresh locator; the injected factory
            // only builds the client for it, and a null URL is passed as an empty string.
            var endpoints = new EndpointLocator(new RestClientFactory()).GetEndpoints();
            var url = endpoints.melnenia.updater.log_url;
            var client = this._clientFactory.GetRestClient(url ?? "");
            var req = new RestRequest(Method.POST);
            var log = new UpdaterLog
            {
                SubscriptionId = subscriptionId,
                UpdateVersionId = updateVersionId,
                ComputerName = System.Environment.MachineName,
                Summary = summary,
                LogBase64 = this.Base64Data(logdata)
            };

            req.AddParameter("text/json", JsonConvert.SerializeObject(log), ParameterType.RequestBody);

            try
            {
                var res = client.Post(req);
                // Throwing on a non-success response sends it to the same catch as transport
                // failures, so both end as one warning.
                if (!res.IsSuccessful) throw res.ErrorException ?? new Exception(res.StatusDescription);
            }
            catch
            {
                this._log.Log(EventLogEntryType.Warning, "Could not upload log data to " + url);
            }

        }

        private string Base64Data(string data)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(data));
        }
    }
}
