// Stand-in for the NHttp library (not served by the package registry): just the members that
// CymeLor's UpdateShareServer calls, on the framework's HttpListener. The response is sent after
// the RequestReceived handlers return, so a handler may set headers after writing the body.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Threading;

namespace NHttp
{
    public class HttpServer : IDisposable
    {
        private HttpListener _listener;

        public IPEndPoint EndPoint { get; set; }

        public event EventHandler<HttpRequestEventArgs> RequestReceived;

        public void Start()
        {
            var host = EndPoint.Address.Equals(IPAddress.Any) ? "*" : EndPoint.Address.ToString();
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://{host}:{EndPoint.Port}/");
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start(_listener);
        }

        private void Listen(object state)
        {
            var listener = (HttpListener)state;
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Respond(context));
            }
        }

        private void Respond(HttpListenerContext context)
        {
            var args = new HttpRequestEventArgs(context.Request);
            try
            {
                RequestReceived?.Invoke(this, args);
                context.Response.StatusCode = args.Response.StatusCode;
                context.Response.Headers.Add(args.Response.Headers);
                args.Response.OutputStream.Position = 0;
                args.Response.OutputStream.CopyTo(context.Response.OutputStream);
            }
            catch (Exception)
            {
                context.Response.StatusCode = 500;
            }
            context.Response.Close();
        }

        public void Stop()
        {
            _listener?.Stop();
        }

        public void Dispose()
        {
            _listener?.Close();
            _listener = null;
        }
    }

    public class HttpRequestEventArgs : EventArgs
    {
        public HttpRequest Request { get; }
        public HttpResponse Response { get; } = new HttpResponse();

        public HttpRequestEventArgs(HttpListenerRequest request)
        {
            Request = new HttpRequest
            {
                RequestType = request.HttpMethod,
                QueryString = request.QueryString,
                UserHostAddress = request.RemoteEndPoint?.Address.ToString()
            };
        }
    }

    /// <summary>
    /// Only three request members are filled in this stub, whereas NHttp's own HttpRequest also
    /// carries the URL, headers, form and input stream.
    /// </summary>
    public class HttpRequest
    {
        public string RequestType { get; set; }
        public NameValueCollection QueryString { get; set; }
        public string UserHostAddress { get; set; }
    }

    public class HttpResponse
    {
        public int StatusCode { get; set; } = 200;
        public Stream OutputStream { get; } = new MemoryStream();
        public NameValueCollection Headers { get; } = new NameValueCollection();
    }
}
