/*
 * Abstracts the HTTP client. ConfigureHttpClient sets it up from an IRequestConfig, or from one
 * plus an explicit next URI. RestExecuteAsync runs the request under a cancellation token and
 * yields an IHttpRestResponse carrying content, status, cookies and error details.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Fenbeno.Connectors.RestConnector.Configuration;
using RestSharp;
using RestSharp.Authenticators;

namespace Fenbeno.Connectors.RestConnector
{
    public enum HttpResponseStatus
    {
        None,
        Completed,
        Error,
        TimedOut,
        Aborted
    }

    public interface IHttpRestClient
    {
        Task<IHttpRestResponse> RestExecuteAsync(CancellationToken token);
        void ConfigureHttpClient(IRequestConfig actionConfig);
        void ConfigureHttpClient(IRequestConfig actionConfig, string nextUri);
    }

    public interface IHttpRestResponse
    {
        string Content { get; }
        HttpStatusCode StatusCode { get; }
        string StatusDescription { get; }
        string Cookies { get; }
        HttpResponseStatus ResponseStatus { get; }
        string ErrorMessage { get; }
        Exception ErrorException { get; }
        bool IsSuccessful { get;}
    }
}
