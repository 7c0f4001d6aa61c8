/*
 * Declares the contracts the configuration model shares. IDefaultSection supplies ConfigPath,
 * INamedSection adds Name, and IRequestConfig lists the request fields that PagingConfig and
 * ActionConfig implement and MergeConfig combines. OverrideOptions selects the field groups a
 * child config takes over, and ResponseFormat names the formats an action can declare.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;

namespace Fenbeno.Connectors.RestConnector.Configuration
{
    #region Config

    public interface IDefaultSection
    {
        string ConfigPath { get; set; }
    }

    public interface INamedSection : IDefaultSection
    {
        string Name { get; set; }
    }

    public interface IRequestConfig
    {
        #region RestConfig

        Method Method { get; set; }

        string Base { get; set; }

        string Path { get; set; }

        IList<string> PathParameters { get; set; }

        string DataPath { get; set; }

        IDictionary<string, string> Headers { get; set; }

        bool SkipCookieExtraction { get; set; }

        string Cookies { get; set; }

        int Timeout { get; set; }

        IDictionary<string, string> QueryParameters { get; set; }

        IDictionary<string, IList<string>> ArrayQueryParameters { get; set; }

        IDictionary<string, string> PostParameters { get; set; }

        IDictionary<string, IList<string>> ArrayPostParameters { get; set; }

        BodyConfiguration BodyConfiguration { get; set; }

        JObject Body { get; set; }

        string BodyXml { get; set; }

        IDictionary<string, string> BodyParameters { get; set; }
        #endregion
    }


    /// <summary>
    /// Each single flag is a distinct bit, from Method 1 up to BodyParameters 256, so the
    /// composites can be built with +. Get is 16+32=48, Post is 64+128+256=448, and All is 511,
    /// every bit. StringEnumConverter writes names, so a combination such as Headers|Body is
    /// written as its comma-separated names.
    /// </summary>
    [Flags]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum OverrideOptions : uint
    {
        None = 0,
        Method = 1,
        Base = Method << 1,
        Path = Base << 1,
        DataPath = Path << 1,
        Headers = DataPath << 1,
        QueryParameters = Headers << 1,
        PostParameters = QueryParameters << 1,
        Body = PostParameters << 1,
        BodyParameters = Body << 1,

        Get = Headers + QueryParameters,
        Post = PostParameters + Body + BodyParameters,
        All = Method + Path + Base + Headers + QueryParameters + PostParameters + Body + BodyParameters + DataPath
    }

    /// <summary>
    /// Starts at 1, so the zero value has no name.
    /// </summary>
    public enum ResponseFormat
    {
        Json = 1,
        Csv = Json + 1,
        Xml = Csv + 1
    }

    #endregion
}
