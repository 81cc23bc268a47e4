// Stand-in for the Web API self-host (Microsoft.AspNet.WebApi.SelfHost), which the package
// registry here does not serve. It holds only what Program calls and runs over
// System.Net.HttpListener: each request is handed to Web API's own pipeline (HttpServer) and the
// response's status, headers and body are written back.
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace System.Web.Http.SelfHost
{
    public class HttpSelfHostConfiguration : HttpConfiguration
    {
        public HttpSelfHostConfiguration(string baseAddress)
        {
            BaseAddress = new Uri(baseAddress);
        }

        public Uri BaseAddress { get; private set; }
    }

    public class HttpSelfHostServer : HttpServer
    {
        private HttpListener listener = new HttpListener();

        public HttpSelfHostServer(HttpSelfHostConfiguration configuration) : base(configuration)
        {
            // Only this exact prefix is registered, so a request must use the base address's host
            // name. The Web API self-host by default matches any host name on the port
            // (HostNameComparisonMode.StrongWildcard).
            listener.Prefixes.Add(configuration.BaseAddress.ToString());
        }

        public Task OpenAsync()
        {
            listener.Start();
            Task.Run(Listen);
            return Task.CompletedTask;
        }

        public Task CloseAsync()
        {
            listener.Close();
            return Task.CompletedTask;
        }

        private async Task Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // closed
                }
                var serving = Task.Run(() => Serve(context));
            }
        }

        private async Task Serve(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest req = context.Request;
                var request = new HttpRequestMessage(new HttpMethod(req.HttpMethod), req.Url);
                if (req.HasEntityBody)
                    request.Content = new StreamContent(req.InputStream);
                foreach (string name in req.Headers)
                {
                    string[] values = req.Headers.GetValues(name);
                    if (!request.Headers.TryAddWithoutValidation(name, values) && request.Content != null)
                        request.Content.Headers.TryAddWithoutValidation(name, values);
                }

                HttpResponseMessage response = await SendAsync(request, CancellationToken.None);
                context.Response.StatusCode = (int)response.StatusCode;
                // Only response headers and Content-Type are copied here. The Web API self-host
                // also writes the other content headers, such as Content-Encoding or
                // Content-Disposition.
                foreach (var header in response.Headers)
                    context.Response.AddHeader(header.Key, string.Join(",", header.Value));
                if (response.Content != null)
                {
                    byte[] body = await response.Content.ReadAsByteArrayAsync();
                    if (response.Content.Headers.ContentType != null)
                        context.Response.ContentType = response.Content.Headers.ContentType.ToString();
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                }
            }
            finally
            {
                context.Response.Close();
            }
        }
    }
}
