/*
 * Holds the state of one connection in a static Current instance, which InitContext replaces, so
 * it must run before anything reads Current. Actions record what they fetch (content, results, the
 * current document, all documents so far, cookies) under their config path. GetResult resolves a
 * placeholder from one of three sources: in-memory values such as the token, dates, page counters
 * and parameters; a walk through the configuration; or an action's recorded data, running that
 * action first when nothing is recorded yet. Table lookups cover the configured tables plus the
 * Credentials.Auth action. Named retry settings become Polly policies, and a build session id adds
 * a BuildContext that CurrentTable keeps up to date.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using MongoDB.Bson;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Polly;
using Fenbeno.Connectors.Base.Logging;
using Fenbeno.Connectors.Base.OAuth2;
using Fenbeno.Connectors.RestConnector.Configuration;
using Fenbeno.Connectors.RestConnector.Diagnostics;

namespace Fenbeno.Connectors.RestConnector
{
    /// <summary>
    /// The state of one connection, shared process-wide through Current: the configuration, what
    /// the actions have fetched so far (per config path) and the values placeholders resolve to.
    /// </summary>
    public class RestExecutionContext
    {
        private static readonly IConnectorLog log = ConnectorLogManager.GetLogger(typeof(RestExecutionContext).Name);

        private readonly ConfigParser config;
        private readonly RestOAuth2Client oauth2;
        private readonly MongodbAdapter adapter;
        private readonly IDictionary<string, object> restParameters;

        /// <summary>
        /// All recorded data is keyed by config path and compared ignoring case, so "Tables.Orders"
        /// and "tables.orders" share one entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, BsonDocument> contents = new ConcurrentDictionary<string, BsonDocument>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, BsonValue> results = new ConcurrentDictionary<string, BsonValue>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, BsonDocument> currentDocs = new ConcurrentDictionary<string, BsonDocument>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Grows with every AddCurrentDocToContext call and nothing in this class trims it; each
        /// BsonArray is locked while it is written or copied.
        /// </summary>
        private readonly ConcurrentDictionary<string, BsonArray> allDocs = new ConcurrentDictionary<string, BsonArray>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, string> cookies = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed "&lt;paging config path&gt;|&lt;placeholder name&gt;"; see NextPage and
        /// ResetPageCounter.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> pageCounters = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Makes GetResult run an action at most once per key for the life of this context, even
        /// when that run records nothing; TryAdd keeps this true under concurrent calls.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> executedActions = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        private string currentTable;

        /// <summary>
        /// Static, so every caller in the process sees the context from the most recent
        /// InitContext; earlier recorded data goes with the old instance.
        /// </summary>
        public static RestExecutionContext Current { get; private set; }

        public static void InitContext(ConfigParser config, RestOAuth2Client oauth2, MongodbAdapter adapter,
            IDictionary<string, object> restParameters, string buildSessionId)
        {
            var context = new RestExecutionContext(config, oauth2, adapter, restParameters);
            // A null or blank session id leaves BuildContext null, which turns UpdateBuildContext
            // into a no-op.
            if (!string.IsNullOrWhiteSpace(buildSessionId))
            {
                adapter.ResetDbName(buildSessionId);
                context.BuildContext = new BuildContext { BuildId = buildSessionId };
            }

            // Published only after the build context is set, so readers of Current never see it
            // half built.
            Current = context;
        }

        private RestExecutionContext(ConfigParser config, RestOAuth2Client oauth2, MongodbAdapter adapter, IDictionary<string, object> restParameters)
        {
            this.config = config;
            this.oauth2 = oauth2;
            this.adapter = adapter;
            // A null dictionary becomes an empty case-insensitive one, so GetInMemoryValue can
            // look names up without a null check; a dictionary that is passed in keeps its own
            // comparer.
            this.restParameters = restParameters ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        internal BuildContext BuildContext { get; private set; }

        public string CurrentSchema { get; set; }

        public string CurrentTable
        {
            get => currentTable;
            set
            {
                currentTable = value;
                // Runs on every assignment, even of the same name, so in a build session each set
                // may query the collection count again.
                UpdateBuildContext();
            }
        }

        public int QueryTimeout { get; set; }

        public bool IsMetadata { get; set; }

        public int MaxDocs { get; set; }

        public ObjectId LastId { get; set; }

        /// <summary>
        /// In a build session a related table whose collection already holds rows was staged with
        /// its leading table, so it counts as fetched.
        /// </summary>
        private void UpdateBuildContext()
        {
            if (BuildContext == null)
            {
                return;
            }

            // Short-circuits: the collection is counted only when the name is not blank and some
            // leading table lists it as related.
            BuildContext.IsTableFetched = !string.IsNullOrWhiteSpace(currentTable) && IsRelatedTable(currentTable) && adapter.Mongodb.Count(currentTable) > 0;
        }

        #region recorded data

        public void AddContentToContext(string configPath, BsonDocument content)
        {
            // Overwrites, so a later page or run replaces the earlier content; the same holds for
            // results and cookies.
            contents[configPath] = content;
        }

        public void AddCurrentResultsToContext(string configPath, BsonValue data)
        {
            results[configPath] = data;
        }

        public void AddCurrentDocToContext(string configPath, BsonDocument doc)
        {
            // currentDocs keeps only the latest document, while allDocs keeps every one in arrival
            // order.
            currentDocs[configPath] = doc;
            var docs = allDocs.GetOrAdd(configPath, _ => new BsonArray());
            lock (docs)
            {
                docs.Add(doc);
            }
        }

        public void AddCookiesToContext(string configPath, string value)
        {
            cookies[configPath] = value;
        }

        /// <summary>
        /// True when some value of the configuration refers to the cookies of that action.
        /// </summary>
        public bool IsCookiesRequired(string configPath)
        {
            // A plain substring search of the unresolved file text; for "Tables.Login" it looks
            // for "[@Tables.Login" followed by the Cookies marker and "]".
            return config.RawText.IndexOf($"[@{configPath}{RegExConstants.Cookies}]", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        #endregion

        #region tables

        private IEnumerable<ActionConfig> AllActions()
        {
            var actions = config.RestConfig.Tables ?? Enumerable.Empty<ActionConfig>();
            var auth = config.RestConfig.Credentials?.Auth;
            // Auth comes last, so a table that has the same name or path is found first by
            // GetActionConfig.
            return auth == null ? actions : actions.Concat(new[] { auth });
        }

        /// <summary>
        /// Finds a table, public or not, by its name or by its config path.
        /// </summary>
        public ActionConfig GetActionConfig(string name)
        {
            // The first action, in AllActions order, whose Name or ConfigPath matches wins.
            return AllActions().FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)
                                                    || string.Equals(a.ConfigPath, name, StringComparison.OrdinalIgnoreCase));
        }

        public bool IsRelatedTable(string name)
        {
            // A related entry may be a table name or a config path: known entries are mapped to
            // their Name and unknown ones are compared as written.
            return (config.RestConfig.Tables ?? Enumerable.Empty<ActionConfig>())
                .Where(t => t.RelatedTables != null)
                .SelectMany(t => t.RelatedTables)
                .Any(related => string.Equals(GetActionConfig(related)?.Name ?? related, name, StringComparison.OrdinalIgnoreCase));
        }

        public bool IsLeadingTable(string name)
        {
            // An unknown name or a null RelatedTables gives null, and null > 0 is false.
            return GetActionConfig(name)?.RelatedTables?.Count > 0;
        }

        #endregion

        #region retry policies

        private RetryConfig GetRetryConfig(string policyName)
        {
            // Null when Settings, the policy list or a matching name is absent; on duplicate names
            // the first one wins.
            return config.RestConfig.Settings?.RetryPolicyConfigs?.FirstOrDefault(p => string.Equals(p.Name, policyName, StringComparison.OrdinalIgnoreCase));
        }

        public bool ContinueOnError(string policyName)
        {
            return GetRetryConfig(policyName)?.ContinueOnError ?? false;
        }

        /// <summary>
        /// Retries a throttled call NumberOfRetries times, waiting Delay * Factor^(n-1) seconds
        /// before the n-th retry; null when no such policy is configured.
        /// </summary>
        public Policy<T> CreateRetryPolicy<T>(string policyName, IConnectorLog logger)
        {
            var retryConfig = GetRetryConfig(policyName);
            if (retryConfig == null)
            {
                return null;
            }

            // Only ProviderThrottlingException is retried. With NumberOfRetries 3, Delay 2 and
            // Factor 2, the waits are 2, 4 and 8 seconds, since Polly numbers the first retry 1.
            return Policy<T>.Handle<ProviderThrottlingException>()
                .WaitAndRetryAsync(retryConfig.NumberOfRetries,
                    attempt => TimeSpan.FromSeconds(retryConfig.Delay * Math.Pow(retryConfig.Factor, attempt - 1)),
                    (result, wait) => logger.Debug($"Retry policy {policyName}: waiting {wait} after {result.Exception?.Message}"));
        }

        #endregion

        #region placeholders

        public void ResetPageCounter(PagingConfig pagingConfig)
        {
            if (pagingConfig == null)
            {
                return;
            }

            // The trailing '|' keeps "Tables.A.PagingConfig2|page" from matching when
            // "Tables.A.PagingConfig" is reset.
            var prefix = $"{pagingConfig.ConfigPath}|";
            // ConcurrentDictionary.Keys is a snapshot, so removing entries inside this loop is
            // allowed.
            foreach (var key in pageCounters.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            {
                pageCounters.TryRemove(key, out _);
            }
        }

        /// <summary>
        /// Resolves one placeholder; null when its value can't be found.
        /// </summary>
        public BsonValue GetResult(MatchDetail detail, object target)
        {
            if (detail.IsInMemory)
            {
                return GetInMemoryValue(detail.Section, ParseOffset(detail.Numbers), target);
            }

            if (!detail.IsExecutable)
            {
                var path = new[] { detail.Section, detail.Action }.Concat(SplitPath(detail.Path));
                return ToBson(GetConfigValue(config.RestConfig, path));
            }

            var key = $"{detail.Section}.{detail.Action}";
            // Only content or a current document counts as already recorded, not results alone;
            // the key is marked even when no action of that name exists, so a failed lookup is
            // never tried again.
            if (!contents.ContainsKey(key) && !currentDocs.ContainsKey(key) && executedActions.TryAdd(key, true))
            {
                Execute(key);
            }

            return GetRecordedValue(key, detail.Path);
        }

        private static int? ParseOffset(string numbers)
        {
            if (string.IsNullOrWhiteSpace(numbers))
            {
                return null;
            }

            // Spaces are removed first, so "- 2" reads as -2 and "+ 1" as 1; other text makes
            // int.Parse throw a FormatException.
            return int.Parse(numbers.Replace(" ", string.Empty), CultureInfo.InvariantCulture);
        }

        private static IEnumerable<string> SplitPath(string path)
        {
            return (path ?? string.Empty).Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private BsonValue GetInMemoryValue(string name, int? offset, object target)
        {
            // Fixed names are matched before the offset is looked at, so "today" with an offset
            // shifts the date instead of paging: an offset of -1 gives yesterday, by default
            // formatted as yyyy-MM-dd.
            switch (name.ToLowerInvariant())
            {
                case "accesstoken":
                    return ToBson(oauth2?.AccessToken);
                case "today":
                    var format = config.RestConfig.Settings?.TodayFormat;
                    return DateTime.Today.AddDays(offset ?? 0).ToString(string.IsNullOrWhiteSpace(format) ? "yyyy-MM-dd" : format, CultureInfo.InvariantCulture);
                case "accumulative":
                    restParameters.TryGetValue(name, out var accumulative);
                    // A dictionary value gives a per-table value chosen through TableOf(target); a
                    // table missing from it yields the default pair, whose Value is null.
                    if (accumulative is IDictionary<string, string> defaults)
                    {
                        var table = TableOf(target);
                        return ToBson(defaults.FirstOrDefault(d => string.Equals(d.Key, table, StringComparison.OrdinalIgnoreCase)).Value);
                    }

                    return ToBson(accumulative);
            }

            // Any other name with an offset is a page counter rather than a parameter.
            if (offset.HasValue)
            {
                return NextPage(name, offset.Value, target);
            }

            // Connection parameters take precedence over Settings.Parameters when both hold the
            // same name.
            if (restParameters.TryGetValue(name, out var parameter))
            {
                return ToBson(parameter);
            }

            var parameters = config.RestConfig.Settings?.Parameters;
            return ToBson(parameters?.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value);
        }

        /// <summary>
        /// The table a configuration section belongs to: Tables.&lt;Name&gt;...
        /// </summary>
        private static string TableOf(object target)
        {
            if (target is ActionConfig action)
            {
                return action.Name;
            }

            var path = SplitPath((target as IDefaultSection)?.ConfigPath).ToArray();
            // "Tables.Orders.PagingConfig" gives "Orders"; a one-segment or missing path gives
            // null.
            return path.Length > 1 ? path[1] : null;
        }

        /// <summary>
        /// A page counter per paging config and name: it starts at PagingConfig.FirstPage (0 when
        /// unset) and each read moves it by offset and gives the new value.
        /// </summary>
        private BsonValue NextPage(string name, int offset, object target)
        {
            // The target may be a paging config or the action that holds one; otherwise the
            // counter belongs to the section's own path, and with neither the key starts with "|".
            var pagingConfig = target as PagingConfig ?? (target as ActionConfig)?.PagingConfig;
            var owner = pagingConfig?.ConfigPath ?? (target as IDefaultSection)?.ConfigPath;
            // An unset or non-integer FirstPage counts as 0.
            var first = int.TryParse(pagingConfig?.FirstPage, NumberStyles.Integer, CultureInfo.InvariantCulture, out var firstPage) ? firstPage : 0;

            // The first read already includes the offset: with FirstPage "1" and offset 1 the
            // reads give 2, then 3, then 4, until ResetPageCounter clears the key.
            return pageCounters.AddOrUpdate($"{owner}|{name}", _ => first + offset, (_, previous) => previous + offset);
        }

        private static object GetConfigValue(object current, IEnumerable<string> path)
        {
            foreach (var name in path)
            {
                // A JObject is searched by property name and a dictionary by key text, both
                // ignoring case. Other enumerables, strings excepted, are searched for the
                // INamedSection with that Name. Anything else is read through its public
                // non-indexer property of that name. A missing step makes the next iteration
                // return null.
                switch (current)
                {
                    case null:
                        return null;
                    case JObject json:
                        current = json.GetValue(name, StringComparison.OrdinalIgnoreCase);
                        break;
                    case IDictionary dictionary:
                        current = dictionary.Keys.Cast<object>()
                            .Where(k => string.Equals(k.ToString(), name, StringComparison.OrdinalIgnoreCase))
                            .Select(k => dictionary[k]).FirstOrDefault();
                        break;
                    case IEnumerable items when !(current is string):
                        current = items.OfType<INamedSection>().FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
                        break;
                    default:
                        current = current.GetType().GetProperties()
                            .FirstOrDefault(p => p.GetIndexParameters().Length == 0 && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                            ?.GetValue(current);
                        break;
                }
            }

            return current;
        }

        /// <summary>
        /// Runs an action once so that what it fetches can be referred to (a login, say).
        /// </summary>
        private void Execute(string key)
        {
            var action = GetActionConfig(key);
            if (action == null)
            {
                return;
            }

            log.Debug($"GetResult: executing {key}");
            var handler = new RestRequestHandler(action, false);
            // Blocks until the action finishes; a MaxDocs of 0 or less means no document limit.
            handler.ExecuteActionAsync(MaxDocs > 0 ? MaxDocs : int.MaxValue, CancellationToken.None).GetAwaiter().GetResult();
        }

        private BsonValue GetRecordedValue(string key, string path)
        {
            BsonValue value;
            string rest;
            // AllDocs and Cookies return the whole recorded value and ignore the rest of the path;
            // CurrentDoc and Content walk what follows their prefix; anything else reads results
            // after skipping as many characters as the Results prefix has.
            if (path.StartsWith(RegExConstants.AllDocs, StringComparison.OrdinalIgnoreCase))
            {
                if (!allDocs.TryGetValue(key, out var docs))
                {
                    return null;
                }

                lock (docs)
                {
                    // Copied under the lock, so the caller gets a snapshot while other threads
                    // keep adding documents.
                    return new BsonArray(docs);
                }
            }

            if (path.StartsWith(RegExConstants.Cookies, StringComparison.OrdinalIgnoreCase))
            {
                return cookies.TryGetValue(key, out var cookie) ? cookie : null;
            }

            if (path.StartsWith(RegExConstants.CurrentDoc, StringComparison.OrdinalIgnoreCase))
            {
                currentDocs.TryGetValue(key, out var doc);
                value = doc;
                rest = path.Substring(RegExConstants.CurrentDoc.Length);
            }
            else if (path.StartsWith(RegExConstants.Content, StringComparison.OrdinalIgnoreCase))
            {
                contents.TryGetValue(key, out var content);
                value = content;
                rest = path.Substring(RegExConstants.Content.Length);
            }
            else
            {
                results.TryGetValue(key, out value);
                rest = path.Substring(RegExConstants.Results.Length);
            }

            foreach (var name in SplitPath(rest))
            {
                if (value == null)
                {
                    return null;
                }

                // Arrays accept only the first-item and last-item names; any other step into an
                // array, or any step into an empty one, yields null.
                if (value.IsBsonArray)
                {
                    var array = value.AsBsonArray;
                    if (array.Count == 0)
                    {
                        return null;
                    }

                    if (string.Equals(name, RegExConstants.FirstItemOfArray, StringComparison.OrdinalIgnoreCase))
                    {
                        value = array[0];
                        continue;
                    }

                    if (string.Equals(name, RegExConstants.LastItemOfArray, StringComparison.OrdinalIgnoreCase))
                    {
                        value = array[array.Count - 1];
                        continue;
                    }

                    return null;
                }

                if (!value.IsBsonDocument)
                {
                    return null;
                }

                var document = value.AsBsonDocument;
                // The first field whose name matches ignoring case is taken; a missing field makes
                // the next step, or the result, null.
                var field = document.Names.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                value = field == null ? null : document[field];
            }

            return value;
        }

        private static BsonValue ToBson(object value)
        {
            // Strings pass through and a JValue is unwrapped, while other JTokens become compact
            // JSON text. Anything else goes through BsonValue.Create, and a type it rejects with
            // an ArgumentException becomes its JSON text.
            switch (value)
            {
                case null:
                    return null;
                case BsonValue bson:
                    return bson;
                case string text:
                    return text;
                case JValue json:
                    return ToBson(json.Value);
                case JToken json:
                    return json.ToString(Formatting.None);
            }

            try
            {
                return BsonValue.Create(value);
            }
            catch (ArgumentException)
            {
                return JsonConvert.SerializeObject(value);
            }
        }

        #endregion
    }
}
