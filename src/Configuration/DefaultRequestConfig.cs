/*
 * Plain settable implementation of the IRequestConfig members that HttpRestSharpClient reads to
 * build a request. After the parameterless constructor every collection, string and body is null,
 * Timeout is 0 and Method holds the enum's zero value. SkipCookieExtraction starts false, so
 * Cookies, once set, is read as a JSON cookie list rather than a single key=value pair.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Serializers;

namespace Fenbeno.Connectors.RestConnector.Configuration
{
    public class DefaultRequestConfig : IRequestConfig
    {
        public Method Method { get; set; }

        public string Base { get; set; }

        public string Path { get; set; }

        public IList<string> PathParameters { get; set; }

        public string DataPath { get; set; }

        public IDictionary<string, string> Headers { get; set; }

        public bool SkipCookieExtraction { get; set; }

        public string Cookies { get; set; }

        public int Timeout { get; set; }
        
        public IDictionary<string, string> QueryParameters { get; set; }

        public IDictionary<string, IList<string>> ArrayQueryParameters { get; set; }

        public IDictionary<string, string> PostParameters { get; set; }

        public IDictionary<string, IList<string>> ArrayPostParameters { get; set; }
        
        public BodyConfiguration BodyConfiguration { get; set; }

        public JObject Body { get; set; }

        public string BodyXml { get; set; }

        public IDictionary<string, string> BodyParameters { get; set; }


        public DefaultRequestConfig()
        {
        }
    }
}
