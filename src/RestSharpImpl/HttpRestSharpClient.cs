/*
 * Turns an IRequestConfig into a RestSharp client and request, then executes it. The constructor
 * and ConfigureHttpClient both set the client's base URL and cookies first, then build a fresh
 * request. Configure applies method, path, headers, query, post parameters and body in a fixed
 * order. The request lives in a field and is replaced on each reconfiguration, so RestExecuteAsync
 * sends whichever request was built last and wraps the reply in HttpRestSharpResponse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Castle.Core.Internal;
using Newtonsoft.Json;
using RestSharp;
using Fenbeno.Connectors.RestConnector.Configuration;
using Fenbeno.Connectors.Base.Logging;

namespace Fenbeno.Connectors.RestConnector.RestSharpImpl
{
    public class HttpRestSharpClient : IHttpRestClient
    {
        private readonly RestClient client;

        private RestRequest request;

        private static readonly IConnectorLog logger =
            ConnectorLogManager.GetLogger(typeof(RestRequestHandler).Name);

        public HttpRestSharpClient(IRequestConfig requestConfig)
        {
            client = new RestClient();
            ConfigureClient(requestConfig);
            BuildRequest(requestConfig);
        }

        /// <summary>
        /// Executes a restful call based on the restconfig.
        /// </summary>
        /// <returns>IHttpRestResponse</returns>
        public async Task<IHttpRestResponse> RestExecuteAsync(CancellationToken token)
        {
            // Building the absolute URI costs work, so it is done only when debug logging will use
            // it.
            if (!logger.IsDebugEnabled)
            {
                return new HttpRestSharpResponse(await client.ExecuteAsync(request, token));
            }

            var requestUri = client.BuildUri(request).AbsoluteUri;
            logger.Debug($"executing request: {requestUri}");
            return new HttpRestSharpResponse(await client.ExecuteAsync(request, token));
        }
        
        public void ConfigureHttpClient(IRequestConfig actionConfig)
        {
            ConfigureClient(actionConfig);
            BuildRequest(actionConfig);
        }

        /// <summary>
        /// Points the client at nextUri and starts a bare request carrying only timeout and
        /// headers; method, path, query, post parameters and body from actionConfig are not
        /// applied.
        /// </summary>
        public void ConfigureHttpClient(IRequestConfig actionConfig, string nextUri)
        {
            ConfigureClient(actionConfig, nextUri);
            request = new RestRequest();
            SetTimeout(actionConfig);
            AddHeaders(actionConfig);
        }

        void ConfigureClient(IRequestConfig requestConfig, string uri = null)
        {
            logger.Debug(
                $"building a rest client : {requestConfig.Base}");

            var baseUri = client.BaseUrl;
            Uri newBaseUri = null;

            // nextUri wins when non-blank and different from the current base, otherwise config
            // Base is used if non-blank; if uri equals the current base, the else branch can still
            // switch to Base. Comparison is against AbsoluteUri, so a bare-host base without a
            // trailing slash never compares equal and is re-parsed each time to the same address.
            if (!string.IsNullOrWhiteSpace(uri) && !uri.Equals(baseUri?.AbsoluteUri))
            {
                newBaseUri = new Uri(uri);
            }
            else if (!string.IsNullOrWhiteSpace(requestConfig.Base))
            {
                if (!requestConfig.Base.Equals(baseUri?.AbsoluteUri))
                {
                    newBaseUri = new Uri(requestConfig.Base);
                }
            }

            if (newBaseUri != null) client.BaseUrl = newBaseUri;
            // Cookies are replaced only when the config has some: SkipCookieExtraction selects a
            // single key=value pair bound to the base host, which therefore must be set by now;
            // otherwise the text is read as the JSON list that HttpRestSharpResponse.Cookies
            // produces.
            if(!string.IsNullOrWhiteSpace(requestConfig.Cookies))
                client.CookieContainer = requestConfig.SkipCookieExtraction ? PrepareCookies(requestConfig.Cookies, client.BaseUrl.Host) : ExtractCookies(requestConfig.Cookies);
        }

        void BuildRequest(IRequestConfig requestConfig)
        {
            request = new RestRequest();
            Configure(requestConfig);

            if (logger.IsDebugEnabled)
            {
                logger.Debug($"creating a request for resource: {request.Resource}");
            }
        }

        /// <summary>
        /// Splits on '=' and needs exactly two parts: "sid=42" gives one cookie sid with value 42
        /// for the domain, while "a=b=c" or text with no '=' logs a warning and returns null,
        /// leaving the client without a cookie container.
        /// </summary>
        private static CookieContainer PrepareCookies(string cookies, string domain)
        {
            var parts = cookies.Split('=');
            if (parts.Length != 2)
            {
                logger.Warn("cookie formate is not support, expected `$key=$value` pair.");
                return null;
            }

            var container = new CookieContainer();
            container.Add(new Cookie(parts[0], parts[1]) {Domain = domain});
            return container;
        }

        /// <summary>
        /// Copies each deserialized RestResponseCookie field by field into a System.Net cookie; at
        /// debug level every cookie's value is written to the log.
        /// </summary>
        private static CookieContainer ExtractCookies(string cookies)
        {
            var container = new CookieContainer();

            var restResponseCookies = JsonConvert.DeserializeObject<IList<RestResponseCookie>>(cookies);

            foreach (var restResponseCookie in restResponseCookies)
            {
                if (logger.IsDebugEnabled)
                {
                    var logmsg = "creating a request - adding cookie:" +
                                 $"name= {restResponseCookie.Name}, value= {restResponseCookie.Value}, path= {restResponseCookie.Path}, " +
                                 $"domain= {restResponseCookie.Domain}, httpOnly= {restResponseCookie.HttpOnly}";
                    logger.Debug(logmsg);
                }

                var cookie = new Cookie(restResponseCookie.Name, restResponseCookie.Value, restResponseCookie.Path, restResponseCookie.Domain)
                    {
                        HttpOnly = restResponseCookie.HttpOnly,
                        Discard = restResponseCookie.Discard,
                        Expired = restResponseCookie.Expired,
                        Expires = restResponseCookie.Expires,
                        Secure = restResponseCookie.Secure,
                        Version = restResponseCookie.Version,
                    };

                container.Add(cookie);
            }

            return container;
        }

        /// <summary>
        /// Order matters: SetMethod must run before AddPostParameters, which reads request.Method
        /// to decide whether post parameters apply.
        /// </summary>
        void Configure(IRequestConfig restConfig)
        {
            SetTimeout(restConfig);
            SetMethod(restConfig);
            SetPathParameters(restConfig);
            AddHeaders(restConfig);
            AddQueryParameters(restConfig);
            AddPostParameters(restConfig);
            AddBodyContent(restConfig);
        }

        void SetTimeout(IRequestConfig restConfig)
        {
            // -1 or lower keeps RestSharp's own timeout; 0 passes the check and is assigned as is.
            if (restConfig.Timeout > -1)
            {
                request.Timeout = restConfig.Timeout;
            }
        }

        void SetMethod(IRequestConfig restConfig)
        {
            request.Method = restConfig.Method;
        }

        void SetPathParameters(IRequestConfig restConfig)
        {
            string path = restConfig.Path;
            IList<string> parameters = restConfig.PathParameters;

            // Path is a composite format string: "users/{0}/orders/{1}" with ["7", "9"] becomes
            // "users/7/orders/9"; fewer parameters than the highest index throws FormatException,
            // and literal braces must be doubled when parameters are given.
            if (parameters != null && parameters.Count > 0)
            {
                path = string.Format(path, parameters.Cast<object>().ToArray());
            }

            // A blank path leaves Resource unset, so the request targets the base URL itself.
            if (!string.IsNullOrWhiteSpace(path))
            {
                request.Resource = path;
            }
        }

        void AddHeaders(IRequestConfig restConfig)
        {
            IDictionary<string, string> headers = restConfig.Headers;

            if (headers == null)
            {
                return;
            }

            foreach (var header in headers)
            {
                request.AddHeader(header.Key, header.Value);
            }
        }

        void AddQueryParameters(IRequestConfig restConfig)
        {
            var query = restConfig.QueryParameters;
            var arrayQuery = restConfig.ArrayQueryParameters;

            if (query != null)
            {
                foreach (var parameter in query)
                {
                    request.AddQueryParameter(parameter.Key, parameter.Value);
                }
            }

            if (arrayQuery == null)
            {
                return;
            }

            // Each item adds the same key again, so {"id": ["1", "2"]} produces two id query
            // parameters.
            foreach (var parameter in arrayQuery)
            {
                foreach (var item in parameter.Value)
                {
                    request.AddQueryParameter(parameter.Key, item);
                }
            }
        }

        void AddPostParameters(IRequestConfig restConfig)
        {
            // Post parameters apply only to POST and are ignored for every other method.
            if (request.Method != Method.POST)
            {
                return;
            }

            var post = restConfig.PostParameters;
            var arrayPost = restConfig.ArrayPostParameters;

            if (post != null)
            {
                foreach (var parameter in post)
                {
                    request.AddParameter(parameter.Key, parameter.Value);
                }
            }

            if (arrayPost == null)
            {
                return;
            }

            foreach (var parameter in arrayPost)
            {
                foreach (var item in parameter.Value)
                {
                    request.AddParameter(parameter.Key, item);
                }
            }
        }

        void AddBodyContent(IRequestConfig restConfig)
        {
            // Body source precedence: BodyConfiguration with its own format, then BodyXml as
            // text/xml, then a non-empty JObject Body as JSON; with none of them the body is empty
            // JSON text.
            string bodyFormat = "application/json";
            string body = string.Empty;
            if (!BodyConfiguration.IsNullOrWhiteSpace(restConfig.BodyConfiguration))
            {
                bodyFormat = restConfig.BodyConfiguration.BodyFormat;
                body = restConfig.BodyConfiguration.Body;
            }
            else if (!string.IsNullOrWhiteSpace(restConfig.BodyXml))
            {
                bodyFormat = "text/xml";
                body = restConfig.BodyXml;
            }
            else if (restConfig.Body != null && !restConfig.Body.IsNullOrEmpty())
            {
                body = restConfig.Body.ToString();
            }

            if (restConfig.BodyParameters != null && restConfig.BodyParameters.Count > 0)
            {
                // Each key is replaced as plain text wherever it occurs, in dictionary order, so a
                // later key can also rewrite text inserted by an earlier value; body {"n":"NAME"}
                // with NAME mapped to Ann gives {"n":"Ann"}.
                body = restConfig.BodyParameters.Aggregate(body, (current, param) => current.Replace(param.Key, param.Value));
            }

            // A body parameter is added on every build, even when empty and whatever the method.
            request.AddParameter(bodyFormat, body, ParameterType.RequestBody);
        }
    }
}
