// Stand-in for the DALTETEC update server (lic.updates.example), which can't be had here: a plain
// HTTP server on 127.0.0.1 that answers what CymeLor and GalneRo ask of it from a data folder
// (data/ beside this file is the sample) and keeps each result log posted to it.
//   data/config/<license key>.xml   the DALTETECUpdaterConfig of that key (none for an unknown key)
//   data/products.json              the product list, command number to application
//   data/releases/<product>.json    the product's release, offered when the posted version differs
//   data/files/<file>               the release packages
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public class UpdateServer
    {
        private readonly string _data;
        private readonly string _baseUrl;
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>The result logs posted to the server.</summary>
        public List<JObject> Results { get; } = new List<JObject>();

        public UpdateServer(string dataFolder, string baseUrl)
        {
            _data = dataFolder;
            _baseUrl = baseUrl;
        }

        public static void Main(string[] args)
        {
            new UpdateServer(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"), "http://127.0.0.1:5080/").Start();
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Prefixes.Add(_baseUrl);
            _listener.Start();
            Console.WriteLine($"DALTETEC backend stand-in serving {_data} at {_baseUrl}");
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    var context = _listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Serve(context));
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath.Trim('/');
            var name = Uri.UnescapeDataString(path.Substring(path.LastIndexOf('/') + 1));
            string request;
            using (var reader = new StreamReader(context.Request.InputStream))
            {
                request = reader.ReadToEnd();
            }

            byte[] body = null;
            try
            {
                if (path == "endpoints")
                {
                    body = Json(new { melnenia = new { updater = new
                    {
                        action_url = _baseUrl + "updater/actions",
                        log_url = _baseUrl + "updater/log",
                        product_list_url = _baseUrl + "updater/products",
                        config_url = _baseUrl + "updater/config/",
                        update_info_url = _baseUrl + "updater/version/"
                    } } });
                }
                else if (path.StartsWith("updater/config/"))
                {
                    body = File.ReadAllBytes(ConfigFile(name));
                }
                else if (path.StartsWith("updater/version/"))
                {
                    var product = XDocument.Load(ConfigFile(name)).Descendants("UpdateApp").First().Value;
                    body = Json(new { version = (string)Release(product)["new_version"] });
                }
                else if (path == "updater/products")
                {
                    body = File.ReadAllBytes(Path.Combine(_data, "products.json"));
                }
                else if (path == "updater/actions")
                {
                    body = Actions(JObject.Parse(request));
                }
                else if (path == "updater/log")
                {
                    var result = JObject.Parse(request);
                    lock (Results)
                    {
                        Results.Add(result);
                    }
                    Console.WriteLine($"Result for subscription {result["subscription_id"]}, update {result["update_version_id"]} from {result["computer_name"]}: {result["summary"]}\n"
                                      + Encoding.UTF8.GetString(Convert.FromBase64String((string)result["log_base64"])));
                    body = Json(new { err = 0 });
                }
                else if (path.StartsWith("files/"))
                {
                    body = File.ReadAllBytes(Path.Combine(_data, "files", name));
                }
            }
            catch (Exception)
            {
                // No such file in the data folder, or a request it does not understand: not found.
            }

            context.Response.StatusCode = body == null ? 404 : 200;
            if (body != null)
            {
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            context.Response.Close();
        }

        private byte[] Actions(JObject product)
        {
            var name = (string)product["product"];
            if (!File.Exists(Path.Combine(_data, "releases", name + ".json")))
            {
                return Json(new { err = 1, desc = "Unknown product " + name, actions = new object[0] });
            }

            var release = Release(name);
            if ((string)release["new_version"] == (string)product["version"])
            {
                return Json(new { err = 0, actions = new object[0] });
            }

            var file = (string)release["file"];
            release["url"] = _baseUrl + "files/" + Uri.EscapeDataString(file);
            using (var md5 = MD5.Create())
            {
                release["md5"] = BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(Path.Combine(_data, "files", file)))).Replace("-", "");
            }
            return Json(new { err = 0, actions = new[] { release } });
        }

        private string ConfigFile(string licenseKey) => Path.Combine(_data, "config", licenseKey + ".xml");

        private JObject Release(string product) => JObject.Parse(File.ReadAllText(Path.Combine(_data, "releases", product + ".json")));

        private static byte[] Json(object value) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
    }
}
