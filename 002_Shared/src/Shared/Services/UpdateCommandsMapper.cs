/*
 * Maps between numeric update command codes and application names, using a code-to-name dictionary
 * fetched as JSON from the updater's product list URL. The List property keeps that dictionary in
 * a private MemoryCache, and GetCommand and GetApplication both read through it, so lookups within
 * one cache period reuse a single fetch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json;
using RestSharp;
using GalneRo.LoggingEventViewer;
using System.Runtime.Caching;

namespace GalneRo.Services
{
    public class UpdateCommandsMapper
    {
        private readonly RestClientFactory _restFactory;
        private readonly EndpointLocator _endpointLocator;
        private readonly WindowsEventLogger _log;

        readonly MemoryCache _cache = new MemoryCache("UpdateCommands");

        /// <summary>
        /// No logger is set by this constructor, so the null-conditional calls in QueryCommands
        /// skip logging.
        /// </summary>
        public UpdateCommandsMapper()
        {
            _restFactory = new RestClientFactory();
            _endpointLocator = new EndpointLocator(_restFactory);
        }

        public UpdateCommandsMapper(RestClientFactory restFactory, EndpointLocator endpointLocator, WindowsEventLogger log)
        {
            _restFactory = restFactory;
            _endpointLocator = endpointLocator;
            _log = log;
        }

        public Dictionary<string, string> List
        {
            get
            {
                if (!_cache.Contains("UpdateCommandsList"))
                {
                    var list = QueryCommands();
                    // Absolute expiry: the entry is dropped 30 minutes after it is added, however
                    // often it is read, and the next read fetches the list again.
                    _cache.Add("UpdateCommandsList", list, DateTimeOffset.Now + TimeSpan.FromMinutes(30));
                    return list;
                }
                return (Dictionary<string, string>)_cache["UpdateCommandsList"];
            }

        }

        private Dictionary<string, string> QueryCommands()
        {
            _log?.Log(EventLogEntryType.Information, "Querying for update command list");

            var url = _endpointLocator.GetEndpoints().melnenia.updater.product_list_url;
            var restClient = _restFactory.GetRestClient(url);
            var restRequest = new RestRequest();
            var response = restClient.Get(restRequest);

            _log?.Log(EventLogEntryType.Information, "Got response back: \n" + response.Content);

            // The body must be a JSON object of string keys to string values, for example
            // {"3":"SomeApp"}.
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(response.Content);
        }

        public int? GetCommand(string app)
        {
            // Linear search by value: the first matching entry in dictionary order wins, and
            // int.Parse throws if its key is not numeric.
            foreach (KeyValuePair<string, string> command in List)
            {
                if (command.Value == app)
                    return int.Parse(command.Key);
            }

            return null;
        }

        public string GetApplication(int command)
        {
            // Keys are decimal strings, so command 3 is looked up as "3"; an unknown code returns
            // null.
            if (List.ContainsKey($"{command}"))
            {
                return List[$"{command}"];
            }
            else
            {
                return null;
            }
        }

    }
}
