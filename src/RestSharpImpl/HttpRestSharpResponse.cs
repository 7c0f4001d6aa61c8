/*
 * Adapts a RestSharp IRestResponse to IHttpRestResponse. Every property reads and writes straight
 * through to the wrapped response. Cookies serializes RestSharp's cookie list to JSON on each
 * read, the form that HttpRestSharpClient.ExtractCookies parses back.
 */
using System;
using System.Net;
using Newtonsoft.Json;
using RestSharp;

namespace Fenbeno.Connectors.RestConnector.RestSharpImpl
{
    public class HttpRestSharpResponse : IHttpRestResponse
    {
        private readonly IRestResponse restResponse;

        public HttpRestSharpResponse(IRestResponse response)
        {
            restResponse = response;
        }

        public string Content
        {
            get => restResponse.Content;
            set => restResponse.Content = value;
        }

        public HttpStatusCode StatusCode
        {
            get => restResponse.StatusCode;
            set => restResponse.StatusCode = value;
        }

        public string StatusDescription
        {
            get => restResponse.StatusDescription;
            set => restResponse.StatusDescription = value;
        }

        public string Cookies => JsonConvert.SerializeObject(restResponse.Cookies);

        public HttpResponseStatus ResponseStatus
        {
            get => (HttpResponseStatus)restResponse.ResponseStatus;
            // Both casts map by numeric value, so each HttpResponseStatus member must share its
            // number with its RestSharp counterpart.
            set => restResponse.ResponseStatus = (RestSharp.ResponseStatus)value;
        }

        public string ErrorMessage
        {
            get => restResponse.ErrorMessage;
            set => restResponse.ErrorMessage = value;
        }

        public Exception ErrorException
        {
            get => restResponse.ErrorException;
            set => restResponse.ErrorException = value;
        }

        /// <summary>
        /// The status code and RestSharp's transfer status must both pass: a completed 304 counts
        /// as success, while a completed 404 does not.
        /// </summary>
        public bool IsSuccessful => IsSuccessfulStatusCode(restResponse.StatusCode) && restResponse.ResponseStatus == RestSharp.ResponseStatus.Completed;

        /// <summary>
        /// A method for deciding if a response status code is in the 
        /// successful result range 200-399.
        /// </summary>
        static bool IsSuccessfulStatusCode(HttpStatusCode responseCode)
        {
            var statusCode = (int)responseCode;
            return statusCode >= 200 && statusCode <= 399;
        }
    }
}
