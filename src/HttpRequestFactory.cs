/*
 * Builds a RestSharp-based HTTP client, passing the same request configuration to its constructor
 * and then to its configuration call before returning it.
 */
using System.Security;
using Fenbeno.Connectors.RestConnector.Configuration;
using Fenbeno.Connectors.RestConnector.RestSharpImpl;

namespace Fenbeno.Connectors.RestConnector
{
    public static class HttpRequestFactory
    {
        public static IHttpRestClient CreateRestClient(IRequestConfig requestConfig)
        {
            var httpClient = new HttpRestSharpClient(requestConfig);
            httpClient.ConfigureHttpClient(requestConfig);
            return httpClient;
        }
    }
}
