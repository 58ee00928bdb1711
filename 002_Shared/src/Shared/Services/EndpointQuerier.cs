/*
 * Looks up the server endpoints on every call, then sends a GET to the config or update-info URL
 * with the escaped license key appended.
 */
using RestSharp;

namespace GalneRo.Services
{
    public class EndpointQuerier
    {
        private readonly RestClientFactory _clientFactory;
        private readonly EndpointLocator _endpointLocator;

        public EndpointQuerier(RestClientFactory clientFactory, EndpointLocator endpointLocator)
        {
            _clientFactory = clientFactory;
            _endpointLocator = endpointLocator;
        }

        /// <summary>
        /// The response holds the DALTETECUpdaterConfig XML for this license key.
        /// </summary>
        public IRestResponse UpdaterConfig(string licenseKey)
        {
            // Only a failed endpoints lookup throws; a failed query response is returned as is for
            // the caller to check.
            return Query(_endpointLocator.GetEndpoints().melnenia.updater.config_url, licenseKey);
        }

        /// <summary>
        /// The response holds the available version as {"version": ...}.
        /// </summary>
        public IRestResponse GetUpdateInfo(string license)
        {
            return Query(_endpointLocator.GetEndpoints().melnenia.updater.update_info_url, license);
        }

        /// <summary>
        /// The key is appended directly, so each URL must end where the key belongs; a null key
        /// becomes empty, and escaping turns "a b/c" into "a%20b%2Fc".
        /// </summary>
        private IRestResponse Query(string url, string licenseKey)
        {
            return _clientFactory.GetRestClient(url + System.Uri.EscapeDataString(licenseKey ?? "")).Get(new RestRequest());
        }
    }
}
