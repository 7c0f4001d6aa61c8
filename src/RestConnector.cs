/*
 * Serves REST data as a queryable connector by first copying it into MongoDB and then reading it
 * back through a MongoDB ODBC driver. config.json is loaded once into static state, and each
 * instance wraps the config it uses in its own MongodbAdapter. OpenQuery only stores the query and
 * a delegate, and the first Read runs that delegate, which calls OpenConnection and creates the
 * reader. OpenConnection reads "ParametersJson", builds an OAuth2 client, initializes
 * RestExecutionContext and may compute an "accumulative" value. It then fetches REST data into
 * Mongo, one table for a query or everything for metadata, and opens the ODBC connection wrapper.
 * Close tears this down in order.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Fenbeno.Connectors.Base;
using Fenbeno.Connectors.Base.Logging;
using Fenbeno.Connectors.Base.OAuth2;
using Fenbeno.Connectors.Base.Utils;
using Fenbeno.Connectors.RestConnector.Configuration;

#endregion

namespace Fenbeno.Connectors.RestConnector
{
    /// <summary>
    ///     In charge of receiving our task description.
    ///     Responsible for understanding what done.
    ///     Assigns that task to whomever is best suited to
    ///     performing it.
    /// </summary>
    public class RestConnector : IConnectorDataReader, IConnectorLiveExtension, IDisposable
    {
        #region consts

        /// <summary>
        /// Prefix put on every log message of this class.
        /// </summary>
        private const string tag = "Rest";

        #endregion

        #region constructor

        /// <summary>
        /// The static fields are shared by all instances and set once by the static constructor.
        /// </summary>
        private static readonly IConnectorLog log;
        private static readonly string appBase;
        private const string configFileName = "config.json";
        private readonly bool isTest;
        /// <summary>
        /// Stays null when config.json is missing next to the assembly.
        /// </summary>
        private static readonly ConfigParser config;

        public MongodbAdapter MongodbAdapter { get; }

        public ConfigParser Config { get; }

        /// <summary>
        /// Runs once per process, before first use of the type; with no config file, the
        /// null-conditional chain hands a null provider to the monitoring registration.
        /// </summary>
        static RestConnector()
        {
            log = ConnectorLogManager.GetLogger("Connector.RestConnector");
            appBase = Path.GetDirectoryName(new Uri(typeof(RestConnector).Assembly.CodeBase).LocalPath);
            var configPath = Path.Combine(appBase, configFileName);
            if (File.Exists(configPath))
            {
                config = new ConfigParser(configPath, false);
            }
            
            ConnectorMonitoringManager.For("Custom.Rest").AddDbProvider(config?.RestConfig?.Settings?.Provider).Register();
        }
        /// <summary>
        /// A non-null fileName switches on test mode: config is read from that file under appBase
        /// instead of the shared static one, and Close then skips disposing MongodbAdapter.Mongodb.
        /// </summary>
        public RestConnector(string fileName = null)
        {
            if (fileName == null)
            {
                fileName = configFileName;
            }
            else
            {
                isTest = true;
            }
            // Regex.CacheSize is static, so setting it to 0 turns off the static Regex cache for
            // the whole process, not just this connector.
            System.Text.RegularExpressions.Regex.CacheSize = 0;

            // In normal mode every instance shares the one static ConfigParser, which is null if
            // config.json was absent.
            Config = !isTest
                ? config
                : new ConfigParser(Path.Combine(appBase, fileName), false);
            MongodbAdapter = new MongodbAdapter(Config);
        }

        public void OpenMetadata(ConnectionParameters connectionParameters)
        {
            log.Info($"{tag}: OpenMetadata");
            // Reaches OpenConnection with query still null unless OpenQuery was called earlier on
            // this instance, so the metadata path runs.
            OpenConnection(connectionParameters);
        }

        public Dictionary<string, string> GetConnectorDetails()
        {
            return null;
        }

        public List<string> GetDatabaseNames()
        {
            log.Info($"{tag}: GetDatabaseNames ");
            // Exposes a single database, named after the configured provider.
            return new List<string> { Config.RestConfig.Settings.Provider };
        }

        public List<TableSchema> GetAllTablesSchema(string schemaName)
        {
            log.Info($"{tag}: GetAllTablesSchema for schema = {schemaName}");
            // The connection field is only set by OpenConnection, so OpenMetadata or a first Read
            // must have run before this.
            return connection.GetAllTablesSchema();
        }

        public TableSchema GetTableSchema(string schemaName, string tableName, string sql, bool fetchRelations)
        {
            if (string.IsNullOrWhiteSpace(tableName))
                throw new ArgumentException($"'{nameof(tableName)}' cannot be empty.", nameof(tableName));

            log.Info($"{tag}: GetTableSchema for schemaName= {schemaName}, tableName = {tableName}, sql= {sql}, fetchRelations={fetchRelations}");
            return connection.GetTableSchema(tableName, sql);
        }

        public IDataReader GetPreviewData(Query previewQuery, int rowCount)
        {
            log.Info($"{tag}: GetPreviewData for schema= {previewQuery.Schema}, table= {previewQuery.Table}, sql= {previewQuery.SqlExpression}");
            return connection.CreatePreviewDataReader(previewQuery, rowCount);
        }

        public void OpenQuery(ConnectionParameters cp, Query myQuery)
        {
            log.Info($"{tag}: OpenQuery");
            // Storing the query here matters because OpenConnection later uses query == null to
            // tell metadata opens from query opens.
            query = myQuery ?? throw new ArgumentNullException(nameof(query));
            first = true;

            // Defers all connecting and fetching to the first Read; the delegate captures cp for
            // that later call.
            onFirstRead = delegate
            {
                OpenConnection(cp);
                reader = connection.CreateQueryDataReader(MongodbAdapter, query);
                return reader.Read();
            };
        }

        public bool Read()
        {
            // After the first call, reads go straight to the reader built by the delegate.
            if (!first) return reader.Read();

            try
            {
                // first is cleared before the delegate runs, so the delegate runs at most once per
                // OpenQuery even if it throws.
                first = false;
                return onFirstRead();
            }
            catch (Exception ex)
            {
                log.Error($"{tag}: Read", ex);
                // Rethrows the same exception, keeping its stack trace, after logging it.
                throw;
            }
        }

        public object[] GetValues()
        {
            // The array is sized by the query's column list, and IDataReader.GetValues fills at
            // most that many entries.
            var values = new object[query.Columns.Count];
            reader.GetValues(values);
            return values;
        }

        public void Close()
        {
            // Marked closed first so that Dispose, which calls Close only when not closed, does
            // not run the teardown twice.
            isClosed = true;
            CloseDataReader();
            MongodbAdapter?.Dispose();
            if (!isTest)
            {
                MongodbAdapter?.Mongodb?.Dispose();
            }
            // The connection is closed last, after the reader built on it has been disposed.
            connection?.Close();
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool isDisposing)
        {
            // OpenConnection resets isClosed to false, so an instance reopened after Close is
            // closed again on Dispose.
            if (isDisposing && !isClosed)
            {
                Close();
            }
        }
        #endregion

        #region variables

        private bool first;
        private Func<bool> onFirstRead;
        
        private IDataReader reader;
        private ConnectionWrapper connection;
        private Query query;
        private bool isClosed;
        private RestOAuth2Client oauth2 = null;
        /// <summary>
        /// Stays null until ExtractRestParameters finds "ParametersJson", and keeps its earlier
        /// value when a later open carries no parameters.
        /// </summary>
        private IDictionary<string, object> restParameters = null;
        #endregion
        #region IConnector functions

        public string GetManifest()
        {
            var manifestFile = Path.Combine(appBase, "manifest.json"); 
            // Returns an empty string when no manifest.json sits next to the assembly.
            return File.Exists(manifestFile) ? File.ReadAllText(manifestFile) : string.Empty;
        }

        public void TestConnection(ConnectionParameters parameters)
        {
            
        }

        public long Count(ConnectionParameters parameters, Query restQuery)
        {
            // Always returns 0, whatever the query.
            return 0;
        }

        #endregion

        #region RestConnector IDataReader

        private void CloseDataReader()
        {
            reader?.Dispose();
            reader = null;
        }
        #endregion

        #region Connection

        private void OpenConnection(ConnectionParameters connectionParameters)
        {
            // The steps below run in order: parameters, then OAuth2 client, then execution
            // context, because InitContext takes both restParameters and oauth2.
            if (connectionParameters == null) throw new ArgumentNullException(nameof(connectionParameters));
            ExtractRestParameters(connectionParameters);
            CreateOAuth2Client();

            // for metadata requests
            if (query == null)
            {
                // Each metadata open gets a fresh database named by a new GUID, so its fetched
                // data is kept apart from earlier opens.
                MongodbAdapter.SetDbName(Guid.NewGuid().ToString());
            }

            // A build session id is passed only for queries, and metadata opens get null.
            RestExecutionContext.InitContext(Config, oauth2, MongodbAdapter, restParameters,
                query == null ? null : connectionParameters.GetBuildSessionId());

            if (Config.RestConfig.Settings.IsAccumulativeSupported)
            {
                ExtractAccumulativeParameters();
            }

            // MaxDocs also bounds the ODBC SamplingLimit in the connection string built below.
            var maxDocs = MongodbAdapter.MaxDocs;

            if (query != null)
            {
                RestExecutionContext.Current.CurrentSchema = query.Schema;
                RestExecutionContext.Current.CurrentTable = query.Table;

                var timeoutInMs = GetTimeout(connectionParameters);

                RestExecutionContext.Current.QueryTimeout = connectionParameters.GetQueryTimeout();

                RestExecutionContext.Current.IsMetadata = false;

                // The schema wins when it is non-empty: Schema "orders" with Table "t" fetches
                // "orders", while an empty Schema fetches "t".
                var prefixedTableName = string.IsNullOrWhiteSpace(query.Schema) ? query.Table : query.Schema;

                // With no build context the table is cleared and refetched on every open; inside a
                // build the fetch is skipped once the context reports the table as already
                // fetched.
                if (RestExecutionContext.Current.BuildContext == null)
                {
                    MongodbAdapter.CleanTable(prefixedTableName);
                    var result = MongodbAdapter.FetchActionData(prefixedTableName, maxDocs);
                    // Wait(Timeout.Infinite) waits forever, which is what GetTimeout returns for a zero
                    // timeout.
                    if (!result.Wait(timeoutInMs))
                    {
                        // The message converts back to seconds, e.g. 30000 ms shows as 30.
                        throw new TimeoutException($"Timeout. Could not open connection in {timeoutInMs / 1000} seconds.");
                    }
                }
                else if (!RestExecutionContext.Current.BuildContext.IsTableFetched)
                {
                    log.Debug($"{tag}: OpenConnection: Fetching data for table {query.Schema ?? query.Table}");

                    var result = MongodbAdapter.FetchActionData(prefixedTableName, maxDocs);

                    if (!result.Wait(timeoutInMs))
                    {
                        throw new TimeoutException($"Timeout. Could not open connection in {timeoutInMs / 1000} seconds.");
                    }
                }
            }
            else
            {
                // The metadata path wipes all stored data and refetches every REST source, waiting
                // with no timeout.
                RestExecutionContext.Current.MaxDocs = maxDocs;
                RestExecutionContext.Current.IsMetadata = true;

                MongodbAdapter.CleanAll();
                MongodbAdapter.FetchRestDataToMongoDb(maxDocs).Wait();
            }

            isClosed = false;

            var connectionString = BuildGenericRestConnectionString();

            // With a schema map file, the wrapper gets two ODBC connections, one to the
            // schema-file DSN for metadata and one to Mongo for data.
            if (!string.IsNullOrEmpty(Config.RestConfig.Settings.SchemaMapFile))
            {
                var connectionStringMetadata = BuildMetadataConnectionString();
                connection = new PredefinedSchemaConnectionWrapper(new OdbcConnection(connectionStringMetadata), new OdbcConnection(connectionString), Config);
            }
            else
            {
                connection = new ConnectionWrapper(new OdbcConnection(connectionString), Config);
            }
        }

        private void ExtractRestParameters(ConnectionParameters connectionParameters)
        {
            // Returns without changes when parameters are missing or lack "ParametersJson", so a
            // value from an earlier open stays in place.
            if (connectionParameters.Parameters is null || connectionParameters.Parameters.Count == 0)
            {
                return;
            }

            const string key = "ParametersJson";

            if (!connectionParameters.Parameters.TryGetValue(key, out var restParamsJson) || string.IsNullOrWhiteSpace(restParamsJson))
            {
                return;
            }

            restParameters = JsonParamsExtractor.Deserialize(restParamsJson);
        }

        /// <summary>
        /// Converts seconds to a Wait timeout: 0 means infinite (Timeout.Infinite); other values are
        /// raised to at least Settings.MinRestTimeout. For example 30 seconds, if above the minimum,
        /// becomes 30000 ms.
        /// </summary>
        private static int GetTimeout(ConnectionParameters connectionParameters)
        {
            var timeout = connectionParameters.GetTimeout();
            // Only exactly 0 stays as infinite; any other value, negative ones included, is raised
            // to at least MinRestTimeout.
            timeout = timeout == 0 ? 0 : Math.Max(Settings.MinRestTimeout, timeout);
            timeout = timeout > 0 ? (int)TimeSpan.FromSeconds(timeout).TotalMilliseconds : Timeout.Infinite;

            return timeout;
        }

        /// <summary>
        /// Writes the "accumulative" entry into restParameters, either a per-table dictionary of
        /// defaults for metadata or a single string lower bound for a query.
        /// </summary>
        private void ExtractAccumulativeParameters()
        {
            if (restParameters is null)
            {
                log.Warn($"{tag}: ExtractAccumulativeParameters - {nameof(restParameters)} dictionary is empty.");
                return;
            }

            if (query == null) // Metadata API
            {
                // Every configured table with accumulative settings maps to its default value;
                // ToDictionary throws if two such tables share a name.
                var detectedVariables = Config.RestConfig.Tables
                    .Where(t => t.AccumulativeSettings != null)
                    .ToDictionary(t => t.Name, t => t.AccumulativeSettings.DefaultValue);
                // Set by key, so a dictionary kept from an earlier open is overwritten.
                restParameters["accumulative"] = detectedVariables;
                log.Debug($"{tag}: ExtractAccumulativeParameters - Metadata API is using (accumulative tables count is {detectedVariables.Count}).");
                return;
            }

            // Finds the table config case-insensitively, using the same schema-or-table name that
            // OpenConnection fetches.
            var actionConfig = Config.RestConfig.Tables.FirstOrDefault(t => string.Equals(t.Name, string.IsNullOrWhiteSpace(query.Schema) ? query.Table : query.Schema, StringComparison.OrdinalIgnoreCase));

            if (actionConfig?.AccumulativeSettings is null)
            {
                return;
            }

            var accumulativeSettings = actionConfig.AccumulativeSettings;
            var queryParams = query.WhereColumn;
            
            // No WhereColumn condition
            if (queryParams is null)
            {
                // A query with no WHERE condition falls back to the configured default, which must
                // be present.
                if (string.IsNullOrEmpty(accumulativeSettings.DefaultValue))
                {
                    throw new Exception($"Default accumulative value for '{actionConfig.Name}' table is not provided.");
                }

                restParameters["accumulative"] = accumulativeSettings.DefaultValue;
                log.Debug($"{tag}: ExtractAccumulativeParameters - Query API is using (WhereColumn not provided). Default value is using: {accumulativeSettings.DefaultValue}.");

                return;
            }
            
            // Has WhereColumn condition
            if (queryParams.Operator != ComparisonOperator.Greater && queryParams.Operator != ComparisonOperator.GreaterEquals)
            {
                throw new Exception($"Unsupported accumulative operator '{queryParams.Operator}'.");
            }

            // The WHERE column must also be selected by the query, since its DbType decides how
            // the value is formatted.
            var queryColumn = query.Columns.FirstOrDefault(c => c.ColumnName.Equals(queryParams.ColumnName, StringComparison.OrdinalIgnoreCase));

            if (queryColumn is null)
            {
                throw new Exception($"Column '{queryParams.ColumnName}' is not part of a query.");
            }

            var accumulativeValue = string.Empty;

            // Integer types give e.g. "42", or "0" when the long value is null; types not listed,
            // and a null or empty Text value, leave the string empty and throw below.
            switch (DbTypeConvertions.Normalize(queryColumn.DbType))
            {
                case SqlDbType.BigInt:
                case SqlDbType.Int:
                case SqlDbType.SmallInt:
                case SqlDbType.TinyInt:
                    accumulativeValue = $"{queryParams.ExpectedValueLong ?? 0L}";
                    break;
                case SqlDbType.Decimal:
                    accumulativeValue = $"{queryParams.ExpectedValueDecimal ?? decimal.Zero}";
                    break;
                case SqlDbType.Text:
                    accumulativeValue = queryParams.ExpectedValueString ?? string.Empty;
                    break;
                case SqlDbType.Timestamp:
                    var dateTimeValue = queryParams.ExpectedValueTimeStamp ?? DateTime.MinValue;
                    // With no format the invariant ToString is used; "UNIX" gives whole seconds
                    // since 1970-01-01 UTC, e.g. 1970-01-01 00:01:40 becomes "100"; any other
                    // format string is applied with the invariant culture.
                    accumulativeValue =
                        string.IsNullOrEmpty(accumulativeSettings.DateTimeFormat) ? dateTimeValue.ToString(System.Globalization.CultureInfo.InvariantCulture) :
                        accumulativeSettings.DateTimeFormat.Equals("UNIX", StringComparison.OrdinalIgnoreCase) ? ((int)dateTimeValue.Subtract(DateTime.UnixEpoch).TotalSeconds).ToString() :
                        dateTimeValue.ToString(accumulativeSettings.DateTimeFormat, System.Globalization.CultureInfo.InvariantCulture);
                    break;
            }

            if (string.IsNullOrEmpty(accumulativeValue))
            {
                throw new Exception($"Unsupported accumulative value data type - '${queryColumn.DbType}'.");
            }

            log.Debug($"{tag}: ExtractAccumulativeParameters - Query API is using. Accumulative value is '{accumulativeValue}'.");

            restParameters["accumulative"] = accumulativeValue;
        }

        /// <summary>
        /// Builds an OAuth2 client only when restParameters holds an access or refresh token;
        /// otherwise oauth2 keeps its current value.
        /// </summary>
        private void CreateOAuth2Client()
        {
            if (restParameters is null || restParameters.Count == 0)
            {
                return;
            }

            var storedToken = JsonParamsExtractor.TryGet(restParameters, "AccessToken", (string)null);
            var storedRefreshToken = JsonParamsExtractor.TryGet(restParameters, "RefreshToken", (string)null);

            var expireAtSource = JsonParamsExtractor.TryGet(restParameters, "ExpireAt", (string)null);
            // A blank ExpireAt becomes default(DateTime); otherwise it is parsed as a JSON date
            // and converted to local time.
            var expireAt = string.IsNullOrWhiteSpace(expireAtSource) ? default(DateTime) : JsonConvert.DeserializeObject<DateTime>(expireAtSource).ToLocalTime();

            if (string.IsNullOrWhiteSpace(storedToken) && string.IsNullOrWhiteSpace(storedRefreshToken))
            {
                return;
            }

            var oAuth2ConfigPath = Path.Combine(appBase, Config.RestConfig.Settings.OAuth2Config);
            var config = OAuth2ClientBuilder.Parse(oAuth2ConfigPath);

            // When the OAuth2 config file lacks a client id or secret, both must come from the
            // "clientid" and "clientsecret" parameters, or an ArgumentException names the first
            // one that is missing.
            if (string.IsNullOrWhiteSpace(config.ClientId) || string.IsNullOrWhiteSpace(config.ClientSecret))
            {
                if (restParameters.TryGetValue("clientid", out var clientIdRaw))
                {
                    var clientId = (string)clientIdRaw;

                    if (!string.IsNullOrWhiteSpace(clientId))
                    {
                        if (restParameters.TryGetValue("clientsecret", out var clientSecretRaw))
                        {
                            var clientSecret = (string)clientSecretRaw;

                            if (!string.IsNullOrWhiteSpace(clientSecret))
                            {
                                // A blank access token is passed as null, so the client starts
                                // with only the refresh token.
                                var oAuth2ClientBuilder = OAuth2ClientBuilder.GetOAuth2ClientBuilder(oAuth2ConfigPath, string.IsNullOrWhiteSpace(storedToken) ? null : storedToken, storedRefreshToken, expireAt);

                                oauth2 = (RestOAuth2Client)oAuth2ClientBuilder(clientId, clientSecret);
                                return;
                            }
                        }

                        var message = "Parameter 'ClientSecret' is not set.";

                        log.Error(message);
                        throw new ArgumentException(message);
                    }

                }

                var error = "Parameter 'ClientId' is not set.";

                log.Error(error);
                throw new ArgumentException(error);
            }

            // When the config file has both credentials, they are used, and any credential
            // parameters are ignored.
            oauth2 = (RestOAuth2Client)OAuth2ClientBuilder.CreateOAuth2Client(config, string.IsNullOrWhiteSpace(storedToken) ? null : storedToken, storedRefreshToken, expireAt);
        }

        private string BuildGenericRestConnectionString()
        {
            // Points the MongoDB ODBC driver at the local server and at the adapter's current
            // database, which is the GUID name after a metadata open.
            return
                // ODBC driver name
                $"Driver={Settings.MongodbOdbcDriver};Server=localhost;Database={MongodbAdapter.DbName};" +
                $"Port={Settings.MongodbPort};SamplingLimit={MongodbAdapter.MaxDocs};" +
                $"DEFAULTSTRINGCOLUMNLENGTH={MongodbAdapter.StringColumnLength};SamplingStepSize=1";
        }

        private string BuildMetadataConnectionString()
        {
            // The schema map path is resolved against the executing assembly's folder, and the
            // catalog defaults to "TablesSchema".
            var executingAssemblyPath = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);

            if (executingAssemblyPath == null)
            {
                throw new Exception("Can't get connector path.");
            }

            var metadataFilePath = Path.Combine(executingAssemblyPath, Config.RestConfig.Settings.SchemaMapFile);
            var metadataCatalog = Config.RestConfig.Settings.SchemaMapCatalog ?? "TablesSchema";

            if (!File.Exists(metadataFilePath))
            {
                // Fails before the DSN is used if the schema map file is not on disk.
                throw new Exception($"Couldn't find schema file: '{metadataFilePath}'.");
            }

            return $"FileDsn=.\\MetadataGRest.dsn;LOCALMETADATAFILE={metadataFilePath};Database={metadataCatalog}";
        }
        #endregion
    }
}
