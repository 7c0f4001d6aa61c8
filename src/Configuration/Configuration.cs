/*
 * Defines the JSON-bound configuration model of a REST connector: a RestConfig root holds
 * settings, credentials and a list of table actions, and each action carries request fields plus
 * paging, transformation, status and accumulative sections. Newtonsoft attributes fix JSON key
 * names, required keys, and defaults that are left out on write. Sections that hold other
 * proxy-capable sections override GenerateProxyBase to replace them on the returned object with
 * their own GenerateProxy results, from RestConfig down through AuthConfig, ActionConfig,
 * PagingConfig, TransformationConfig and LinkedTable. MergeConfig combines two IRequestConfig
 * objects field by field under OverrideOptions flags.
 */
using MongoDB.Bson;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using static Newtonsoft.Json.DefaultValueHandling;
using static Newtonsoft.Json.Required;
using static Fenbeno.Connectors.RestConnector.Configuration.OverrideOptions;
using static System.StringComparison;
using static System.Text.RegularExpressions.Regex;

namespace Fenbeno.Connectors.RestConnector.Configuration
{
    public static class ConfigExtension
    {
        /// <summary>
        /// Builds a new DefaultRequestConfig from self and parent. For each group, a set flag in
        /// options makes self's value win outright, even when it is null. A clear flag keeps
        /// parent's value, except that dictionaries are then combined with MergeLeft so self's keys
        /// overwrite parent's. Base also needs self.Base to be non-blank. SkipCookieExtraction,
        /// Cookies and Timeout always come from parent. Example: with options Get, parent headers
        /// {A:1} and self headers {B:2} give {B:2}, while Method comes from parent; with None they
        /// give {A:1,B:2}.
        /// </summary>
        public static IRequestConfig MergeConfig(this IRequestConfig self, IRequestConfig parent, OverrideOptions options)
        {
            // Unqualified flag names such as Path, Headers and Body resolve to OverrideOptions
            // through the using static import. Path covers both Path and PathParameters.
            // QueryParameters and PostParameters also cover their array variants. Body covers
            // BodyConfiguration, Body and BodyXml.
            return new DefaultRequestConfig
            {
                Method = options.HasFlag(OverrideOptions.Method) ? self.Method : parent.Method,
                Base = options.HasFlag(OverrideOptions.Base) && !string.IsNullOrWhiteSpace(self.Base) ? self.Base : parent.Base,
                Path = options.HasFlag(Path) ? self.Path : parent.Path,
                PathParameters = options.HasFlag(Path) ? self.PathParameters : parent.PathParameters,
                DataPath = options.HasFlag(DataPath) ? self.DataPath : parent.DataPath,
                Headers = options.HasFlag(Headers) ? self.Headers : parent.Headers.MergeLeft(self.Headers),
                SkipCookieExtraction = parent.SkipCookieExtraction,
                Cookies = parent.Cookies,
                Timeout = parent.Timeout,
                QueryParameters = options.HasFlag(QueryParameters) ? self.QueryParameters : parent.QueryParameters.MergeLeft(self.QueryParameters),
                ArrayQueryParameters =
                    options.HasFlag(QueryParameters) ? self.ArrayQueryParameters : parent.ArrayQueryParameters.MergeLeft(self.ArrayQueryParameters),
                PostParameters =
                    options.HasFlag(PostParameters) ? self.PostParameters : parent.PostParameters.MergeLeft(self.PostParameters),
                ArrayPostParameters =
                    options.HasFlag(PostParameters) ? self.ArrayPostParameters : parent.ArrayPostParameters.MergeLeft(self.ArrayPostParameters),
                BodyConfiguration = options.HasFlag(Body) ? self.BodyConfiguration : parent.BodyConfiguration,
                Body = options.HasFlag(Body) ? self.Body : parent.Body,
                BodyXml = options.HasFlag(Body) ? self.BodyXml : parent.BodyXml,
                BodyParameters = options.HasFlag(OverrideOptions.BodyParameters) ? self.BodyParameters : parent.BodyParameters
            };
        }

        /// <summary>
        /// Returns a new dictionary holding me's pairs overlaid by other's, so other wins on
        /// duplicate keys. For example, {a:1,b:2} merged with {b:3} gives {a:1,b:3}. A null me or
        /// other counts as empty. Values are shared, not cloned.
        /// </summary>
        private static IDictionary<TKey, TVal> MergeLeft<TKey, TVal>(this IDictionary<TKey, TVal> me, IDictionary<TKey, TVal> other)
        {
            var result = new Dictionary<TKey, TVal>();
            var dictionaryOrder = new List<IDictionary<TKey, TVal>> { me ?? new Dictionary<TKey, TVal>(), other ?? new Dictionary<TKey, TVal>() };
            foreach (var dictionary in dictionaryOrder)
            {
                foreach (var pair in dictionary)
                {
                    // Indexer assignment rather than Add, so a duplicate key overwrites instead of
                    // throwing.
                    result[pair.Key] = pair.Value;
                }
            }

            return result;
        }
    }

    #region RestConfig


    /// <summary>
    /// Per-property rule read from JSON: the required key SourceName fills Name, which is the
    /// member INamedSection exposes.
    /// </summary>
    [JsonObject]
    public class PropertyTransformation : INamedSection
    {
        [JsonProperty(PropertyName = "SourceName", Required = Always)]
        public virtual string Name { get; set; }

        [JsonProperty]
        public virtual string TargetName { get; set; }

        /// <summary>
        /// DisallowNull allows the key to be absent but rejects an explicit JSON null while
        /// deserializing.
        /// </summary>
        [JsonProperty(Required = DisallowNull)]
        public virtual BsonType TargetType { get; set; }

        [JsonProperty]
        public virtual string Formula { get; set; }

        public virtual string ConfigPath { get; set; }
    }

    /// <summary>
    /// Pairs a property, named under the required JSON key Name, with the BsonType given under the
    /// required key Type.
    /// </summary>
    [JsonObject]
    public class PropertyTypesTransformation : INamedSection
    {
        [JsonProperty(PropertyName = "Name", Required = Always)]
        public virtual string Name { get; set; }

        [JsonProperty(PropertyName = "Type", Required = Always)]
        public virtual BsonType TargetType { get; set; }

        public virtual string ConfigPath { get; set; }
    }

    [JsonObject]
    public class BodyConfiguration : AbstractProxyCapableBase<BodyConfiguration>, IDefaultSection
    {
        /// <summary>
        /// The getter falls back to jsonFormat whenever format is blank.
        /// </summary>
        private const string jsonFormat = "application/json";
        private const string xmlFormat = "text/xml";
        private string format;

        /// <summary>
        /// Accepts the short names json and xml in any letter case and stores their MIME types, so
        /// "XML" reads back as text/xml. Any other value, such as application/xml, is kept as
        /// given. A null or blank value reads back as application/json.
        /// </summary>
        public virtual string BodyFormat
        {
            get => string.IsNullOrWhiteSpace(this.format) ? jsonFormat : this.format;
            set
            {
                if (string.Equals(value, "json", OrdinalIgnoreCase))
                {
                    this.format = jsonFormat;
                    return;
                }

                if (string.Equals(value, "xml", OrdinalIgnoreCase))
                {
                    this.format = xmlFormat;
                    return;
                }

                this.format = value;
            }
        }

        [JsonProperty]
        public virtual string Body { get; set; }

        public virtual string ConfigPath { get; set; }

        /// <summary>
        /// Returns this object typed as BodyConfiguration for the generic base; every other
        /// AbstractProxyCapableBase subclass in this file overrides Instance the same way.
        /// </summary>
        protected override BodyConfiguration Instance()
        {
            return this;
        }

        /// <summary>
        /// Counts as empty a missing section or a blank Body. A JSON body also counts as empty when
        /// it equals exactly {} once the characters matched by the pattern are removed, so "{ }" is
        /// empty while an XML body of {} is not. A null value never reaches the second test,
        /// because the first test is true for it. &amp;&amp; binds tighter than ||, so the format
        /// check applies only to the {} comparison. A null format reads as JSON here.
        /// </summary>
        public static bool IsNullOrWhiteSpace(BodyConfiguration value)
        {
            return string.IsNullOrWhiteSpace(value?.Body)
                   || string.Equals(value.BodyFormat, jsonFormat, OrdinalIgnoreCase)
                   && Replace(value.Body, @"[\s+]", "").Equals("{}");
        }
    }

    /// <summary>
    /// Named linked-table entry with Name as its only required key; it holds no nested section, so
    /// Instance is its only override.
    /// </summary>
    [JsonObject]
    public class LinkedTable : AbstractProxyCapableBase<LinkedTable>, INamedSection
    {
        [JsonProperty(Required = Always)]
        public virtual string Name { get; set; }

        [JsonProperty]
        public virtual string FieldId { get; set; }

        [JsonProperty]
        public virtual string LinkedTablePath { get; set; }

        [JsonProperty]
        public virtual string LinkedTableDataPath { get; set; }

        [JsonProperty]
        public virtual string LinkedTableReference { get; set; }

        public virtual string ConfigPath { get; set; }

        protected override LinkedTable Instance()
        {
            return this;
        }
    }

    [JsonObject]
    public class TransformationConfig : AbstractProxyCapableBase<TransformationConfig>, IDefaultSection
    {
        [JsonProperty]
        public virtual List<string> IncludeList { get; set; }

        [JsonProperty]
        public virtual List<PropertyTransformation> TransformProperties { get; set; }

        [JsonProperty]
        public virtual List<PropertyTypesTransformation> TransformTypes { get; set; }

        [JsonProperty]
        public virtual IList<string> ExcludeList { get; set; }

        [JsonProperty]
        public virtual IList<LinkedTable> LinkedTables { get; set; }

        public virtual string ConfigPath { get; set; }

        protected override TransformationConfig Instance()
        {
            return this;
        }

        /// <summary>
        /// Rebuilds LinkedTables as a new list of each table's GenerateProxy result, so the
        /// returned object holds a different list instance from this one. A null list is left as
        /// the base result has it. IncludeList, ExcludeList and the transformation lists are not
        /// touched here.
        /// </summary>
        protected override object GenerateProxyBase()
        {
            var cloned = (TransformationConfig)base.GenerateProxyBase();
            if (this.LinkedTables == null)
            {
                return cloned;
            }

            var clonedTables = new List<LinkedTable>();
            foreach (var table in this.LinkedTables)
            {
                clonedTables.Add(table.GenerateProxy());
            }

            cloned.LinkedTables = clonedTables;
            return cloned;
        }
    }

    /// <summary>
    /// Implements IRequestConfig as ActionConfig does, so both expose the same request fields.
    /// OverrideOptions holds flags of the type MergeConfig takes.
    /// </summary>
    [JsonObject]
    public class PagingConfig : AbstractProxyCapableBase<PagingConfig>, IRequestConfig, IDefaultSection
    {
        [JsonProperty]
        public virtual bool KeepUrl { get; set; }

        [JsonProperty]
        public virtual string FirstPage { get; set; }

        [JsonProperty]
        public virtual string NextPage { get; set; }

        /// <summary>
        /// Bound to the JSON key NextPageURL.
        /// </summary>
        [JsonProperty(PropertyName = "NextPageURL")]
        public virtual string NextPageUrl { get; set; }

        [JsonProperty]
        public virtual string NextToken { get; set; }

        /// <summary>
        /// None is the declared default and, with Ignore, is left out when writing JSON.
        /// </summary>
        [JsonProperty(DefaultValueHandling = Ignore)]
        [DefaultValue(OverrideOptions.None)]
        public virtual OverrideOptions OverrideOptions { get; set; }
        #region RestConfig

        [JsonProperty]
        public virtual Method Method { get; set; }

        [JsonProperty]
        public virtual string Base { get; set; }

        [JsonProperty]
        public virtual string Path { get; set; }

        [JsonProperty]
        public virtual IList<string> PathParameters { get; set; }

        [JsonProperty]
        public virtual string DataPath { get; set; }

        [JsonProperty]
        public virtual IDictionary<string, string> Headers { get; set; }

        [JsonProperty]
        public virtual bool SkipCookieExtraction { get; set; }

        [JsonProperty]
        public virtual string Cookies { get; set; }

        /// <summary>
        /// A missing Timeout is -1, populated by ConfigParser from the attribute; Ignore only
        /// suppresses writing -1 on serialization.
        /// </summary>
        [JsonProperty(DefaultValueHandling = Ignore)]
        [DefaultValue(-1)]
        public virtual int Timeout { get; set; }

        [JsonProperty]
        public virtual IDictionary<string, string> QueryParameters { get; set; }

        [JsonProperty]
        public virtual IDictionary<string, IList<string>> ArrayQueryParameters { get; set; }

        [JsonProperty]
        public virtual IDictionary<string, string> PostParameters { get; set; }

        [JsonProperty]
        public IDictionary<string, IList<string>> ArrayPostParameters { get; set; }

        /// <summary>
        /// The JSON key is BodyConfig, separate from Body, which holds a raw JObject.
        /// </summary>
        [JsonProperty(PropertyName = "BodyConfig")]
        public virtual BodyConfiguration BodyConfiguration { get; set; }

        [JsonProperty]
        public virtual JObject Body { get; set; }

        [JsonProperty]
        public virtual string BodyXml { get; set; }

        [JsonProperty]
        public virtual IDictionary<string, string> BodyParameters { get; set; }

        public virtual string ConfigPath { get; set; }
        #endregion


        protected override PagingConfig Instance()
        {
            return this;
        }

        /// <summary>
        /// Replaces BodyConfiguration with its own proxy, or null when it is absent; the remaining
        /// request fields are whatever the base result holds.
        /// </summary>
        protected override object GenerateProxyBase()
        {
            var cloned = (PagingConfig)base.GenerateProxyBase();
            cloned.BodyConfiguration = this.BodyConfiguration?.GenerateProxy();
            return cloned;
        }
    }

    [JsonObject]
    public class AccumulativeSettings : AbstractProxyCapableBase<AccumulativeSettings>, IDefaultSection
    {
        [JsonProperty]
        public virtual string DefaultValue { get; set; }

        [JsonProperty]
        public virtual string DateTimeFormat { get; set; }

        public virtual string ConfigPath { get; set; }

        protected override AccumulativeSettings Instance()
        {
            return this;
        }
    }

    /// <summary>
    /// One table action: a request definition through IRequestConfig, plus paging, transformation,
    /// status and accumulative sections read under their own JSON keys.
    /// </summary>
    [JsonObject]
    public class ActionConfig : AbstractProxyCapableBase<ActionConfig>, IRequestConfig, INamedSection
    {
        [JsonProperty(Required = Always)]
        public virtual string Name { get; set; }

        /// <summary>
        /// As with Timeout, a missing Public is true, populated by ConfigParser from the attribute.
        /// </summary>
        [JsonProperty(DefaultValueHandling = Ignore)]
        [DefaultValue(true)]
        public virtual bool Public { get; set; }

        [JsonProperty]
        public virtual string Schema { get; set; }

        [JsonProperty]
        public virtual AccumulativeSettings AccumulativeSettings { get; set; }

        [JsonProperty]
        public virtual TransformationConfig Transformation { get; set; }

        [JsonProperty]
        public virtual PagingConfig PagingConfig { get; set; }

        [JsonProperty]
        public virtual Status ErrorStatusConfig { get; set; }

        [JsonProperty]
        public virtual Status StatusConfig { get; set; }

        /// <summary>
        /// Json, value 1 of ResponseFormat, is the declared default and is not written out while it
        /// holds.
        /// </summary>
        [JsonProperty(DefaultValueHandling = Ignore)]
        [DefaultValue(ResponseFormat.Json)]
        public virtual ResponseFormat ResponseFormat { get; set; }

        [JsonProperty(DefaultValueHandling = Ignore)]
        [DefaultValue(false)]
        public virtual bool AllowDuplicateElementNames { get; set; }

        [JsonProperty(DefaultValueHandling = Ignore)]
        [DefaultValue(false)]
        public virtual bool ValidateJsonPropertyName { get; set; }

        [JsonProperty(DefaultValueHandling = Ignore)]
        [DefaultValue(true)]
        public virtual bool CvsHeader { get; set; }

        [JsonProperty]
        public virtual List<string> RelatedTables { get; set; }
        #region RestConfig

        [JsonProperty]
        public virtual Method Method { get; set; }

        [JsonProperty]
        public virtual string Base { get; set; }

        [JsonProperty]
        public virtual string Path { get; set; }

        [JsonProperty]
        public virtual IList<string> PathParameters { get; set; }

        [JsonProperty]
        public virtual string DataPath { get; set; }

        [JsonProperty]
        public virtual IDictionary<string, string> Headers { get; set; }

        [JsonProperty]
        public virtual bool SkipCookieExtraction { get; set; }

        [JsonProperty]
        public virtual string Cookies { get; set; }

        [JsonProperty(DefaultValueHandling = Ignore)]
        [DefaultValue(-1)]
        public virtual int Timeout { get; set; }

        [JsonProperty]
        public virtual IDictionary<string, string> QueryParameters { get; set; }

        [JsonProperty]
        public virtual IDictionary<string, IList<string>> ArrayQueryParameters { get; set; }

        [JsonProperty]
        public virtual IDictionary<string, string> PostParameters { get; set; }

        [JsonProperty]
        public IDictionary<string, IList<string>> ArrayPostParameters { get; set; }

        [JsonProperty(PropertyName = "BodyConfig")]
        public virtual BodyConfiguration BodyConfiguration { get; set; }

        [JsonProperty]
        public virtual JObject Body { get; set; }

        [JsonProperty]
        public virtual string BodyXml { get; set; }

        [JsonProperty]
        public virtual IDictionary<string, string> BodyParameters { get; set; }

        public virtual string ConfigPath { get; set; }
        #endregion

        protected override ActionConfig Instance()
        {
            return this;
        }

        /// <summary>
        /// Replaces the four nested proxy-capable sections with their own proxies, keeping null
        /// where a section is absent. ErrorStatusConfig and StatusConfig are Status objects without
        /// GenerateProxy, so they stay as the base result holds them.
        /// </summary>
        protected override object GenerateProxyBase()
        {
            var cloned = (ActionConfig)base.GenerateProxyBase();
            cloned.Transformation = Transformation?.GenerateProxy();
            cloned.PagingConfig = this.PagingConfig?.GenerateProxy();
            cloned.AccumulativeSettings = this.AccumulativeSettings?.GenerateProxy();
            cloned.BodyConfiguration = this.BodyConfiguration?.GenerateProxy();
            return cloned;
        }
    }

    [JsonObject]
    public class Status
    {
        [JsonProperty]
        public virtual string Reference { get; set; }

        [JsonProperty]
        public virtual string StatusCode { get; set; }

        [JsonProperty]
        public virtual string[] SuccessValues { get; set; }

        [JsonProperty]
        public virtual string Code { get; set; }

        [JsonProperty]
        public virtual string RetryName { get; set; }

        /// <summary>
        /// RetryConfig in each JTuple is a plain string, not a RetryConfig object.
        /// </summary>
        [JsonProperty]
        public virtual JTuple[] CodeValues { get; set; }

        [JsonProperty]
        public virtual string Type { get; set; }

        [JsonProperty]
        public virtual string Errors { get; set; }
    }

    /// <summary>
    /// Has no JsonProperty attributes; its public properties still bind under their own names
    /// through [JsonObject]'s default opt-out rule.
    /// </summary>
    [JsonObject]
    public class JTuple
    {
        public string CodeVal { get; set; }

        public string RetryConfig { get; set; }
    }

    /// <summary>
    /// The defaults of 3 retries, delay 10, factor 2 and continue-on-error are populated by
    /// ConfigParser when the file leaves them out.
    /// </summary>
    [JsonObject]
    public class RetryConfig
    {
        [JsonProperty]
        public virtual string Name { get; set; }

        [JsonProperty(DefaultValueHandling = Ignore)]
        [DefaultValue(3)]
        public virtual int NumberOfRetries { get; set; }

        [JsonProperty(DefaultValueHandling = Ignore)]
        [DefaultValue(10)]
        public virtual int Delay { get; set; }

        [JsonProperty(DefaultValueHandling = Ignore)]
        [DefaultValue(2)]
        public virtual int Factor { get; set; }

        [JsonProperty(DefaultValueHandling = Ignore)]
        [DefaultValue(true)]
        public virtual bool ContinueOnError { get; set; }
    }

    [JsonObject]
    public class SettingsConfig : AbstractProxyCapableBase<SettingsConfig>
    {
        [JsonProperty]
        public virtual string Provider { get; set; }

        [JsonProperty]
        public virtual string OAuth2Config { get; set; }

        [JsonProperty]
        public virtual string DisplayName { get; set; }

        [JsonProperty]
        public virtual string SchemaMapFile { get; set; }

        [JsonProperty]
        public virtual string SchemaMapCatalog { get; set; }

        [JsonProperty]
        public virtual bool IsAccumulativeSupported { get; set; }

        /// <summary>
        /// MaxDocs and FetchSize have no DefaultValue attribute, so an absent key leaves them at 0.
        /// </summary>
        [JsonProperty(PropertyName = "MaxDocs")]
        public virtual int MaxDocs { get; set; }

        [JsonProperty(PropertyName = "FetchSize")]
        public virtual int FetchSize { get; set; }

        /// <summary>
        /// A missing StringColumnLength is 255, populated by ConfigParser from the attribute.
        /// </summary>
        [JsonProperty(PropertyName = "StringColumnLength", DefaultValueHandling = Ignore)]
        [DefaultValue(255)]
        public virtual int StringColumnLength { get; set; }

        [JsonProperty]
        public virtual string TodayFormat { get; set; }

        [JsonProperty]
        public virtual Dictionary<string, string> Parameters { get; set; }

        [JsonProperty]
        public virtual Dictionary<string, string> UIParameters { get; set; }

        /// <summary>
        /// SettingsConfig has no GenerateProxyBase override, so this array and both dictionaries
        /// stay as the base result holds them.
        /// </summary>
        [JsonProperty]
        public virtual RetryConfig[] RetryPolicyConfigs { get; set; }

        protected override SettingsConfig Instance()
        {
            return this;
        }
    }

    /// <summary>
    /// Wraps the credential request as an ActionConfig under the JSON key Auth, so it carries the
    /// same request fields and sections as a table action.
    /// </summary>
    [JsonObject]
    public class AuthConfig : AbstractProxyCapableBase<AuthConfig>
    {
        [JsonProperty]
        public virtual ActionConfig Auth { get; set; }

        protected override AuthConfig Instance()
        {
            return this;
        }

        /// <summary>
        /// Proxies the inner ActionConfig, which in turn proxies its own nested sections.
        /// </summary>
        protected override object GenerateProxyBase()
        {
            var cloned = (AuthConfig)base.GenerateProxyBase();
            cloned.Auth = Auth?.GenerateProxy();
            return cloned;
        }
    }

    /// <summary>
    /// Configuration root holding Settings, Credentials and the Tables list of actions.
    /// </summary>
    [JsonObject]
    public class RestConfig : AbstractProxyCapableBase<RestConfig>
    {
        [JsonProperty]
        public virtual SettingsConfig Settings { get; set; }
        [JsonProperty]
        public virtual AuthConfig Credentials { get; set; }
        [JsonProperty]
        public virtual IList<ActionConfig> Tables { get; set; }

        protected override RestConfig Instance()
        {
            return this;
        }

        /// <summary>
        /// Proxies Settings and Credentials, and rebuilds Tables as a new list of per-action
        /// proxies; a null Tables stays as the base result holds it.
        /// </summary>
        protected override object GenerateProxyBase()
        {
            var cloned = (RestConfig)base.GenerateProxyBase();
            cloned.Settings = Settings?.GenerateProxy();
            cloned.Credentials = Credentials?.GenerateProxy();
            if (this.Tables != null)
            {
                var clonedTables = new List<ActionConfig>();
                foreach (var table in this.Tables)
                {
                    clonedTables.Add(table.GenerateProxy());
                }

                cloned.Tables = clonedTables;
            }

            return cloned;
        }
    }

    #endregion
}
