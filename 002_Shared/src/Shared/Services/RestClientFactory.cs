/*
 * Creates a new RestClient for every call; no clients are cached.
 */
using RestSharp;

namespace GalneRo.Services
{
    public class RestClientFactory
    {
        public RestClient GetRestClient(string url)
        {
            return new RestClient(url);
        }
    }
}
