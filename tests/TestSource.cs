/*
 * Serves test HTTP responses from a local listener and loads test configurations from temporary
 * files. TestSource picks a free port, answers every request through its handler and records one
 * line per request, which tests count after staging. Tests run one at a time, because they share
 * the static RestExecutionContext.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RestConnector.Tests
{
    /// <summary>
    /// An HTTP listener on 127.0.0.1 that answers every request through the given handler and
    /// keeps the request lines it saw.
    /// </summary>
    internal sealed class TestSource : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Func<HttpListenerRequest, HttpListenerResponse, string> handler;

        public List<string> Requests { get; } = new List<string>();

        public string Uri { get; }

        public TestSource(Func<HttpListenerRequest, HttpListenerResponse, string> handler)
        {
            this.handler = handler;
            // Binding to port 0 lets the system pick a free port. The probe is stopped so that
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Uri = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Uri);
            listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Stopping the listener makes this wait throw, which ends the loop.
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                var request = context.Request;
                // The body joins the logged line only when it is non-empty, giving entries such as
                // GET /orders?page=2.
                var body = new StreamReader(request.InputStream).ReadToEnd();
                // The loop runs on a pool thread while tests read the list, so writes take the
                // list's lock.
                lock (Requests)
                {
                    Requests.Add($"{request.HttpMethod} {request.Url.PathAndQuery}{(body.Length > 0 ? " " + body : "")}");
                }

                // A null answer is sent as an empty body. Any status code the handler set stays on
                // the response.
                var text = handler(request, context.Response) ?? "";
                var bytes = Encoding.UTF8.GetBytes(text);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }

    internal static class TestConfig
    {
        /// <summary>
        /// Writes the configuration to a file of its own and parses it as the connector does.
        /// </summary>
        public static Fenbeno.Connectors.RestConnector.ConfigParser Parse(string json)
        {
            // A unique file name keeps each parsed configuration apart from the others.
            var path = Path.Combine(Path.GetTempPath(), $"rest-config-{Guid.NewGuid():N}.json");
            File.WriteAllText(path, json);
            return new Fenbeno.Connectors.RestConnector.ConfigParser(path, false);
        }
    }
}
