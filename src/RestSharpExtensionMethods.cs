/*
 * Extension methods that turn an IRequestConfig into a ready RestSharp request and judge whether a
 * response succeeded. Configure is the entry point: it chains the setters in a fixed order, and
 * each setter mutates the same RestRequest and returns it. SetMethod must run before
 * AddPostParameters, because the latter reads request.Method to decide whether form parameters
 * apply. Each setter treats a null collection in the config as nothing to add.
 */
using System.Linq;
using System.Net;
using Castle.Core.Internal;
using Newtonsoft.Json.Linq;
using RestSharp;
using Fenbeno.Connectors.RestConnector.Configuration;

namespace Fenbeno.Connectors.RestConnector
{
    public static class RestSharpExtensionMethods
    {
        /// <summary>
        /// Both checks must pass: a 2xx or 3xx status code and a transport status of Completed.
        /// </summary>
        public static bool IsSuccessful(this IRestResponse response)
        {
            return response.StatusCode.IsSuccessfulStatusCode() && response.ResponseStatus == ResponseStatus.Completed;
        }

        public static bool IsSuccessfulStatusCode(this HttpStatusCode responseCode)
        {
            var num = (int)responseCode;
            // Redirects count as success here: 302 gives true, while 404 or 500 gives false.
            return num >= 200 && num <= 399;
        }

        public static RestRequest Configure(this RestRequest request, IRequestConfig restConfig)
        {
            return request
                .SetMethod(restConfig)
                .SetPathParameters(restConfig)
                .AddHeaders(restConfig)
                .AddQueryParameters(restConfig)
                .AddPostParameters(restConfig)
                .AddBodyContent(restConfig);
        }

        public static RestRequest SetMethod(this RestRequest request, IRequestConfig restConfig)
        {
            request.Method = restConfig.Method;
            return request;
        }

        /// <summary>
        /// The configured path acts as a composite format string. For example, "users/{0}/orders"
        /// with path parameters ["42"] becomes "users/42/orders".
        /// </summary>
        public static RestRequest SetPathParameters(this RestRequest request,
            IRequestConfig restConfig)
        {
            var path = restConfig.Path;
            var pathParameters = restConfig.PathParameters;

            if (pathParameters != null && pathParameters.Count > 0)
            {
                path = string.Format(path, pathParameters.Cast<object>().ToArray());
            }

            // A blank result leaves any Resource already on the request untouched.
            if (!string.IsNullOrWhiteSpace(path))
            {
                request.Resource = path;
            }

            return request;
        }

        public static RestRequest AddHeaders(this RestRequest request, IRequestConfig restConfig)
        {
            var headers = restConfig.Headers;

            if (headers != null)
            {
                foreach (var header in headers)
                {
                    request.AddHeader(header.Key, header.Value);
                }
            }

            return request;
        }

        public static RestRequest AddQueryParameters(this RestRequest request, IRequestConfig restConfig)
        {
            var queryParameters = restConfig.QueryParameters;
            var arrayQueryParameters = restConfig.ArrayQueryParameters;

            if (queryParameters != null)
            {
                foreach (var queryParameter in queryParameters)
                {
                    request.AddQueryParameter(queryParameter.Key, queryParameter.Value);
                }
            }

            if (arrayQueryParameters == null) return request;

            // Each array entry adds the same key once per value, so key "id" with values [1, 2]
            // yields two "id" query parameters.
            foreach (var arrayParam in arrayQueryParameters)
            {
                foreach (var value in arrayParam.Value)
                {
                    request.AddQueryParameter(arrayParam.Key, value);
                }
            }

            return request;
        }

        public static RestRequest AddPostParameters(this RestRequest request, IRequestConfig restConfig)
        {
            // Post and array-post parameters in the config are ignored for every method but POST.
            if (request.Method != Method.POST) return request;

            var postParameter = restConfig.PostParameters;
            var arrayPostParameters = restConfig.ArrayPostParameters;

            if (postParameter != null)
            {
                foreach (var param in postParameter)
                {
                    request.AddParameter(param.Key, param.Value);
                }
            }

            if (arrayPostParameters == null) return request;

            foreach (var arrayParam in arrayPostParameters)
            {
                foreach (var value in arrayParam.Value)
                {
                    request.AddParameter(arrayParam.Key, value);
                }
            }

            return request;
        }

        public static RestRequest AddBodyContent(this RestRequest request, IRequestConfig restConfig)
        {
            // JSON is the content type unless a body configuration or XML body overrides it.
            var bodyFormat = "application/json";
            var body = string.Empty;

            // Only the first non-empty source in this chain supplies the body: the body
            // configuration, then the XML body (sent as text/xml), then the JSON body.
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

            // Each key is replaced as plain text in turn. For example, the body {"name":"NAME"}
            // with NAME mapped to Bob becomes {"name":"Bob"}. A later replacement also sees text
            // produced by an earlier one.
            if (restConfig.BodyParameters != null && restConfig.BodyParameters.Count > 0)
            {
                body = restConfig.BodyParameters.Aggregate(body,
                    (current, param) => current.Replace(param.Key, param.Value));
            }

            // A body is always attached, even an empty string. With ParameterType.RequestBody,
            // RestSharp uses the parameter name as the body's content type.
            request.AddParameter(bodyFormat, body, ParameterType.RequestBody);

            return request;
        }
    }
}
