/*
 * Fetches the endpoints JSON with a GET and deserializes it into Endpoints, making a fresh request
 * on each call.
 */
using System.Configuration;
using System.Configuration.Provider;
using Newtonsoft.Json;
using RestSharp;
using GalneRo.Models;

namespace GalneRo.Services
{
    public class EndpointLocator
    {
        private const string DEFAULT_ENDPOINTS_URL = "https://lic.updates.example/endpoints";

        private readonly RestClientFactory _clientFactory;

        public EndpointLocator(RestClientFactory clientFactory)
        {
            _clientFactory = clientFactory;
        }

        public Endpoints GetEndpoints()
        {
            // An EndpointsUrl app setting overrides the built-in address; a missing key yields
            // null and falls back to it.
            var url = ConfigurationManager.AppSettings["EndpointsUrl"] ?? DEFAULT_ENDPOINTS_URL;
            var response = _clientFactory.GetRestClient(url).Get(new RestRequest());

            // A failed request throws rather than returning null, with the URL, status code and
            // error text in the message.
            if (!response.IsSuccessful)
                throw new ProviderException($"Could not get the DALTETEC endpoints from {url}. Response Code: {response.StatusCode} {response.ErrorMessage}");

            return JsonConvert.DeserializeObject<Endpoints>(response.Content);
        }
    }
}
