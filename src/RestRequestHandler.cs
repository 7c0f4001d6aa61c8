/*
 * Fetches records for one configured REST action page by page, turns each response into BSON
 * records, transforms them and pushes them to callbacks, and drives nested requests for related
 * tables. A caller calls ExecuteActionAsync again and again; each call advances a lazily created
 * async enumerator that pulls pages through TryExecuteRequestAsync and NextAsync until roughly
 * numOfDocs records are gathered or paging ends, then yields whether more data remains. NextAsync
 * parses JSON, CSV or XML bodies and checks the configured status and error sections, and GetNext
 * reconfigures the shared HTTP client for the following page. Throttling codes surface as
 * ProviderThrottlingException and are replayed under a retry policy taken from the ambient
 * RestExecutionContext, which also carries cookies, page counters, parent ids and current
 * documents between handlers.
 */
namespace Fenbeno.Connectors.RestConnector
{
    using System;
    using System.Collections.Async;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using CsvHelper;
    using MongoDB.Bson;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Polly;
    using Diagnostics;
    using Core;
    using Fenbeno.Connectors.Base.Diagnostics;
    using Fenbeno.Connectors.Base.Logging;
    using Fenbeno.Connectors.RestConnector.Configuration;
    using Fenbeno.Connectors.RestConnector.Transform;

    /// <summary>
    /// Holds paging state across calls, so one instance serves one action for the whole run; child
    /// handlers for related tables are separate instances built per parent record.
    /// </summary>
    public class RestRequestHandler
    {
        #region logger

        private static readonly IConnectorLog logger = ConnectorLogManager.GetLogger(typeof(RestRequestHandler).Name);

        #endregion
        #region members
        /// <summary>
        /// Source of the request, paging, parsing, status and transformation settings; NextAsync
        /// overwrites its DataPath for CSV responses, so the change persists for later pages.
        /// </summary>
        private readonly ActionConfig actionConfig;
        /// <summary>
        /// Built once in the constructor and applied to every record before callbacks see it.
        /// </summary>
        private readonly ContainerTransformer transformer;
        /// <summary>
        /// Passed to NextAsync as its ignore flag: when true, HTTP failures and unhandled status
        /// codes end paging with no data instead of throwing. Child handlers are always created
        /// with true.
        /// </summary>
        private readonly bool ignoreError;
        /// <summary>
        /// Captured from the ambient context at construction; when set, the page counter is reset
        /// after every batch and child handlers are dropped after their first round.
        /// </summary>
        private readonly bool isForMetadata = false;

        /// <summary>
        /// The data of the latest page, written by NextAsync and read by the enumerator right after
        /// each request; NextAsync resets it to BSON null first, so a failed or empty page leaves
        /// it null.
        /// </summary>
        private BsonValue current;
        /// <summary>
        /// One client per handler; GetNext reconfigures it in place with the next page's URL or
        /// merged request settings.
        /// </summary>
        private readonly IHttpRestClient client; 
        /// <summary>
        /// Set by the status checks when a matching code names a retry policy, and read by
        /// TryExecuteRequestAsync after a throttling exception; it is cleared before every request.
        /// </summary>
        private Policy<bool> retryPolicy;
        /// <summary>
        /// Whether exhausting the retry policy should end paging quietly instead of raising an
        /// HttpErrorException; set alongside retryPolicy.
        /// </summary>
        private bool policyContinueOnError;
     
        /// <summary>
        /// Survives between ExecuteActionAsync calls so a batch interrupted by child-table yields
        /// resumes where it stopped.
        /// </summary>
        private System.Collections.Async.IAsyncEnumerator<bool> executeActionEnumeratorAsync;
        /// <summary>
        /// Running record count over all batches, used only for debug logging.
        /// </summary>
        private int totalCount;

        #endregion

        public RestRequestHandler(ActionConfig actionConfig,
            bool ignoreError)
        {
            this.actionConfig = actionConfig ?? throw new ArgumentNullException(nameof(actionConfig));
            this.ignoreError = ignoreError;

            IsClosed = false;
            // The client is created before the transformer and metadata flag, but none of these
            // steps depends on another.
            client = HttpRequestFactory.CreateRestClient(actionConfig);
            transformer = BuildTransformation(this.actionConfig);
            // A missing ambient context counts as a normal, non-metadata run.
            isForMetadata = RestExecutionContext.Current?.IsMetadata ?? false;
        }


        public bool IsClosed { get; private set; }

        /// <summary>
        /// Receives each page's raw data, before it is split into records or transformed.
        /// </summary>
        internal Func<string, BsonValue, Task> OnNewData { get; set; }

        /// <summary>
        /// Receives each transformed record; child handlers share the same delegate, so parent and
        /// child records arrive through one callback.
        /// </summary>
        internal Func<string, BsonDocument, Task> OnNewDocument { get; set; }



        /// <summary>
        /// Returns true while more work remains (a child round finished or the action has more
        /// pages) and false once the action is closed. When the current enumerator is exhausted it
        /// is disposed and, unless the last batch closed the handler, a fresh one starts the next
        /// batch of up to numOfDocs records.
        /// </summary>
        public async Task<bool> ExecuteActionAsync(int numOfDocs, CancellationToken cancellationToken)
        {
            do
            {
                logger.Debug($"ExecuteActionAsync - started fetching {actionConfig.ConfigPath}");

                // Created only when none is active; a new enumerator means a new batch, with
                // docCount starting again at zero.
                executeActionEnumeratorAsync ??= EnumActionAsync(numOfDocs);

                // Each value the enumerator yields is handed straight back to the caller; the
                // enumerator is kept so the next call resumes after that yield.
                if (await executeActionEnumeratorAsync.MoveNextAsync(cancellationToken))
                {
                    return executeActionEnumeratorAsync.Current;
                }

                // Reached after the batch's final yield; if IsClosed is still false the loop
                // starts another batch within this same call.
                DisposeEnumerator();

            } while (!IsClosed);

            // Only reached once the handler has closed, so a closed handler keeps answering false.
            return false;
        }

        /// <summary>
        /// Disposal errors are swallowed because the enumerator is finished either way; the field
        /// is cleared in finally so ExecuteActionAsync builds a new one next time.
        /// </summary>
        private void DisposeEnumerator()
        {
            try
            {
                executeActionEnumeratorAsync?.Dispose();
            }
            catch{}
            finally
            {
                executeActionEnumeratorAsync = null;
            }
        }

        /// <summary>
        /// Each enumeration is one batch: it requests pages until docCount reaches numOfDocs or
        /// paging ends. With numOfDocs 100 and 40-record pages it fetches three pages and stops at
        /// 120, so a batch can exceed numOfDocs by up to one page. It yields true after each round
        /// of child tables and finally yields hasMore, which also decides IsClosed.
        /// </summary>
        private System.Collections.Async.IAsyncEnumerator<bool> EnumActionAsync(int numOfDocs)
        {
            return new AsyncEnumerator<bool>(async yield =>
            {
                // A closed handler ends the enumeration at once, so ExecuteActionAsync sees no
                // value and returns false.
                if (IsClosed)
                {
                    yield.Break();
                }

                var docCount = 0;
                bool hasMore;
                do
                {
                    if (yield.CancellationToken.IsCancellationRequested)
                        throw new TaskCanceledException();

                    // Performs one request with retry handling and leaves the page's data in
                    // current; the return value says whether another page can be requested.
                    hasMore = await TryExecuteRequestAsync(yield.CancellationToken);

                    // Current stays null when the page failed quietly, was empty or failed its
                    // status check; in each of those paths the request returned false, so the
                    // handler closes after this batch.
                    if (current == null || current.IsBsonNull) break;

                    if (OnNewData != null)
                    {
                        await OnNewData.Invoke(actionConfig.Name, current);
                    }

                    bool isDoc = current.BsonType == BsonType.Document;
                    // A single JSON object is treated as one record; any other value is read as an
                    // array of records.
                    IEnumerable<BsonValue> currentItems = isDoc ? (IEnumerable<BsonValue>)new[] { current } : current.AsBsonArray;

                    foreach (var item in currentItems.ToArray())
                    {
                        // Scalars in an array are wrapped as { value: item } so every record
                        // reaching the transformer is a document.
                        var doc = !item.IsBsonDocument
                            ? new BsonDocument { { "value", item } }
                            : item.AsBsonDocument;
                        var transformed = await transformer.Transform(doc);
                        // Counted per record, not per page, so one page of 50 items adds 50 toward
                        // numOfDocs.
                        docCount++;

                        ObjectId lastId = default;
                        // For a related (child) table, each record is tagged with the id most
                        // recently recorded by the leading table, linking it to the parent record
                        // being processed.
                        if (RestExecutionContext.Current.IsRelatedTable(actionConfig.Name))
                        {
                            var parentId = RestExecutionContext.Current.LastId;
                            if (parentId != default)
                            {
                                transformed["__parent_id"] = BsonValue.Create(parentId);
                            }
                        }

                        if (OnNewDocument != null)
                        {
                            await OnNewDocument.Invoke(actionConfig.Name, transformed);
                        }

                        // For the leading table, the record's _id becomes the parent id for child
                        // records; a non-ObjectId _id is converted through its string form with
                        // ObjectId.Parse.
                        if (RestExecutionContext.Current.IsLeadingTable(actionConfig.Name))
                        {
                            var bsonId = transformed.GetValue("_id", BsonNull.Value);
                            if (bsonId != BsonNull.Value)
                            {
                                lastId = bsonId.IsObjectId
                                    ? bsonId.AsObjectId
                                    : ObjectId.Parse(bsonId.AsBsonValue.ToString());
                            }
                        }

                        // Only a found id is written, so a record without _id leaves the previous
                        // parent id in place.
                        if (lastId != default)
                        {
                            RestExecutionContext.Current.LastId = lastId;
                        }

                        // Stored, like LastId, before child handlers are created and run, so the
                        // context holds this record while its children execute.
                        RestExecutionContext.Current?.AddCurrentDocToContext(actionConfig.ConfigPath,
                            transformed);

                        // New child handlers are built for every parent record, so each child
                        // starts its own paging from scratch for that record.
                        var childHandlers = CollectChildHandlers();
                        if (childHandlers.Count <= 0)
                        {
                            continue;
                        }

                        // Runs every child for one batch at a time and yields true after each
                        // round, letting the caller consume child records before the parent
                        // continues; the loop ends once no child reports more data.
                        while (await HandleChildTablesAsync(childHandlers, numOfDocs, isForMetadata, yield.CancellationToken))
                        {
                            await yield.ReturnAsync(true);
                        }
                    }

                    // if json object is single object no need to go next, the collection in one item
                    if (isDoc)
                    {
                        // The whole response was one object, so there is no further page to
                        // request in this batch.
                        break;
                    }

                    // Used only for the debug message; the loop condition below repeats the same
                    // test together with hasMore.
                    var proceed = docCount < numOfDocs;

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug($"ExecuteActionAsync: {actionConfig.ConfigPath}, records = {docCount}, proceed= {proceed && hasMore}");
                    }
                } while (docCount < numOfDocs && hasMore);

                // Added once per batch, after the page loop has finished.
                totalCount += docCount;

                if (logger.IsDebugEnabled)
                {
                    logger.Debug($"ExecuteActionAsync: {actionConfig.ConfigPath}, stopped, retreived {docCount} document(s), totally retreived {totalCount} document(s),  hasMore = {hasMore}");
                }

                // Resets paging for this action either when it has run out of data or after every
                // batch in metadata mode, so the next request starts from the first page again.
                if (!hasMore || isForMetadata)
                {
                    logger.Debug(
                        $"ExecuteActionAsync - reset page counter for {actionConfig?.ConfigPath} , hasMore = {hasMore} , isMetadata = {isForMetadata}");
                    RestExecutionContext.Current?.ResetPageCounter(actionConfig?.PagingConfig);
                }

                // Set before the final yield so a subsequent ExecuteActionAsync call ends
                // immediately once data is exhausted.
                IsClosed = !hasMore;

                // The last value of the batch: true tells the caller to call again for the next
                // batch, false that this action is finished.
                await yield.ReturnAsync(hasMore);
            }, null);
        }

        /// <summary>
        /// Builds one handler per related-table path that the context can resolve; unresolved paths
        /// are skipped, and a path listed twice makes Dictionary.Add throw.
        /// </summary>
        private IDictionary<string, RestRequestHandler> CollectChildHandlers()
        {
            var handlers = new Dictionary<string, RestRequestHandler>();

            var relatedTables = actionConfig.RelatedTables ?? new List<string>();
            foreach (var relativeTableConfigPath in relatedTables)
            {
                var subActionConfig = RestExecutionContext.Current?.GetActionConfig(relativeTableConfigPath);

                if (subActionConfig != null)
                {
                    // Children always ignore HTTP and status errors, so a failing child ends its
                    // own paging without stopping the parent.
                    handlers.Add(relativeTableConfigPath, new RestRequestHandler(subActionConfig, true)
                    {
                        OnNewDocument = OnNewDocument
                    });
                }
            }

            return handlers;
        }

        /// <summary>
        /// Starts one batch on every remaining child in parallel, waits for all of them, and
        /// removes each child that faulted, reported no more data, or runs in metadata mode. It
        /// returns true while any child remains, so in metadata mode at most one round is run.
        /// </summary>
        private static async Task<bool> HandleChildTablesAsync(
            IDictionary<string, RestRequestHandler> childHandlers,
            int numOfDocs,
            bool isMetadata,
            CancellationToken cancellationToken)
        {
            // All child calls are started before awaiting, so their requests overlap.
            var handlerPairs = childHandlers.Select(pair =>
                (key: pair.Key, task: pair.Value.ExecuteActionAsync(numOfDocs, cancellationToken))).ToArray();

            var tasks = Task.WhenAll(handlerPairs.Select(p => p.task));

            // Child exceptions are swallowed here and handled by removing the faulted child below;
            // only a cancellation of the combined task is turned into TaskCanceledException.
            try { await tasks; }
            catch (Exception)
            {
                if (tasks.Status == TaskStatus.Canceled)
                {
                    throw new TaskCanceledException();
                }
            }

            foreach (var t in handlerPairs)
            {
                // The fault check comes first so Result is not read from a faulted task.
                if (t.task.IsFaulted || !t.task.Result || isMetadata)
                {
                    childHandlers.Remove(t.key);
                }
            }

            return childHandlers.Count > 0;
        }

        #region private methods

        /// <summary>
        /// Sends one request, validates and parses the response, records cookies, raw content and
        /// results in the context, and leaves the page's data in current. It returns true only when
        /// paging is configured and GetNext has prepared the next request; every failure or empty
        /// path returns false with current still null.
        /// </summary>
        private async Task<bool> NextAsync(CancellationToken cancellationToken, bool ignore = false)
        {
            // BsonValue.Create(null) gives BSON null, which the enumerator treats as no data.
            current = BsonValue.Create(null);

            var response = await client.RestExecuteAsync(cancellationToken).ConfigureAwait(false);

            var content = response.Content?.Trim();
            // For a failed HTTP status, a configured error section may classify the body: a
            // success value there ends paging with no data, and a throttling code throws
            // ProviderThrottlingException from inside the check.
            if (!response.IsSuccessful)
            {
                if (CheckForErrorsInContext(content) || ignore)
                {
                    return false;
                }

                // Only the summary message is thrown; status and exception details go to the error
                // log in HandleErrorResponse.
                throw new HttpErrorException(HandleErrorResponse(response));
            }

            // Trimmed content also guarantees ParseJsonResponse gets a non-empty string, since it
            // indexes the first and last characters.
            if (string.IsNullOrWhiteSpace(content)) return false;

            // A false here means a status section reported failure while errors are ignored;
            // unhandled failures throw from inside the check.
            if (!CheckForStatusInContext(content, ignore)) return false;

            // Cookies are kept only for actions the context marks as needing them.
            if (!string.IsNullOrWhiteSpace(response.Cookies))
            {
                // add cookies to context
                if (RestExecutionContext.Current?.IsCookiesRequired(this.actionConfig.ConfigPath) ?? false)
                {
                    RestExecutionContext.Current?.AddCookiesToContext(this.actionConfig.ConfigPath, response.Cookies);
                }
            }


            BsonDocument token;
            // Every format ends up as a BsonDocument, so GetData and GetNext work the same way for
            // JSON, CSV and XML.
            switch (actionConfig.ResponseFormat)
            {
                case ResponseFormat.Json:
                    token = ParseJsonResponse(content, actionConfig);
                    break;
                case ResponseFormat.Csv:
                    token = ParseCsvResponse(actionConfig.CvsHeader, content);
                    // The CSV parser always puts rows under "results", so the data path is pointed
                    // there; this also keeps the whole-document branch below from being taken for
                    // CSV.
                    actionConfig.DataPath = "results";
                    break;
                case ResponseFormat.Xml:
                    token = ParseXmlResponse(content, actionConfig);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // The full parsed response is stored whether or not data is later found in it.
            RestExecutionContext.Current?.AddContentToContext(actionConfig.ConfigPath, token);

            // With neither a data path nor paging, the whole response is the result and only one
            // request is made.
            if (string.IsNullOrEmpty(actionConfig.DataPath)
                && actionConfig.PagingConfig == null)
            {
                RestExecutionContext.Current?.AddCurrentResultsToContext(actionConfig.ConfigPath, token);
                current = token.AsBsonValue;
                return false;
            }

            // Walks DataPath through the parsed document; a missing segment yields null.
            var data = GetData(actionConfig, token);

            // An empty array or missing data counts as the end of the data and stops paging.
            if (data == null || data.IsBsonNull || (data.IsBsonArray && data.AsBsonArray.Count == 0))
            {
                return false;
            }

            RestExecutionContext.Current?.AddCurrentResultsToContext(actionConfig.ConfigPath, data);
            current = data;

            // GetNext both decides whether to continue and reconfigures the client, so it runs
            // only when paging is configured and data was found.
            return actionConfig.PagingConfig != null && GetNext(token);
        }

        /// <summary>
        /// Chooses between two paging modes: a next-page URL read from the response, or the
        /// configured NextPage or NextToken settings merged into the request. It returns true only
        /// after reconfiguring the client for the following request.
        /// </summary>
        private bool GetNext(BsonDocument resultDocument)
        {
            var nextPageUrl = actionConfig.PagingConfig.NextPageUrl;
            // URL mode: the response itself names the next page, for example a path "links.next"
            // read from { links: { next: "..." } }.
            if (!string.IsNullOrWhiteSpace(nextPageUrl))
            {
                if (resultDocument.BsonType != BsonType.Document)
                    throw new NotSupportedException();
                var pageUrlValue = GetJsonValueByPath(nextPageUrl, resultDocument);
                // A missing or BSON-null value means there is no next page; any other value is
                // read as a string.
                var nextUri = pageUrlValue == null || pageUrlValue.BsonType == BsonType.Null ? null : pageUrlValue.AsString;
                if (string.IsNullOrWhiteSpace(nextUri))
                {
                    return false;
                }

                // The client now points at the URL from the response for the next NextAsync call.
                client.ConfigureHttpClient(actionConfig, nextUri);

                var proceed = pageUrlValue.BsonType != BsonType.Null && !string.IsNullOrWhiteSpace(nextUri);
                logger.Debug($"GetNext: nextPageUrl = {nextPageUrl} , proceed = {proceed} , nextUri = {nextUri}");
                return proceed;
            }

            // Without KeepUrl the second mode is off and paging stops after the first page.
            if (!actionConfig.PagingConfig.KeepUrl)
            {
                return false;
            }


            // A NextPage setting lets paging continue; otherwise a NextToken must be present, else
            // there is no more data.
            if (!string.IsNullOrWhiteSpace(actionConfig.PagingConfig.NextPage))
            {
                logger.Debug($"GetNext: nextPage={actionConfig.PagingConfig.NextPage}, proceed= true");
            }
            else
            {
                var nextToken = actionConfig.PagingConfig.NextToken;
                if (string.IsNullOrWhiteSpace(nextToken))
                {
                    logger.Debug("GetNext: stopping, no more data.");
                    return false;
                }

                logger.Debug($"GetNext: nextToken={nextToken}, proceed= true");
            }


            // Merge overrided configuration.
            IRequestConfig mergedConfig = actionConfig.PagingConfig.MergeConfig(actionConfig, actionConfig.PagingConfig.OverrideOptions);

            // The merged settings must pass both query and post validation; otherwise paging stops
            // instead of sending an incomplete request.
            if (!RequestConfigValidator.ValidateQueryParameters(mergedConfig) ||
                !RequestConfigValidator.ValidatePostParameters(mergedConfig))
            {
                logger.Debug("GetNext: request config didn't pass validation.");
                return false;
            }
            // Applies the merged settings so the next request carries the paging parameters.
            client.ConfigureHttpClient(mergedConfig);

            return true;
        }

        /// <summary>
        /// Logs the full status, with any transport exception, and returns a shorter message for
        /// the thrown exception.
        /// </summary>
        private string HandleErrorResponse(IHttpRestResponse response)
        {
            // Numeric code followed by name and description, e.g. a 429 gives "429 TooManyRequests
            // - " plus the server's description.
            var status =
                $"{(int)response.StatusCode} {response.StatusCode} - {response.StatusDescription}";

            var responseStatus = "Response status: " + status;
            var message =
                $"Rest Action [{actionConfig.Name}] : An error occurred while processing the request - {response.StatusDescription}";

            if (response.ErrorException != null)
            {
                responseStatus +=
                    $", Exception: {response.ErrorException}";
            }

            logger.ErrorFormat($"Error response: {responseStatus}");
            return message;
        }

        #endregion

        #region Policies
        /// <summary>
        /// Looked up by the policy name from the matched code entry, alongside the retry policy of
        /// the same name.
        /// </summary>
        private static bool GetPolicyContinueOnError(string policyName)
        {
            return RestExecutionContext.Current.ContinueOnError(policyName);
        }

        /// <summary>
        /// A null result means the named entry has no retry policy, which the status checks treat
        /// as a plain failure.
        /// </summary>
        private static Policy<bool> GetRetryPolicy(string policyName)
        {
            // Allow to retry upon error.
            // Need to return true if succeeded
            // false if should be retried
            // and exception if there's action required.
            return RestExecutionContext.Current.CreateRetryPolicy<bool>(policyName, logger);
        }
        #endregion

        #region status parsing
        /// <summary>
        /// Examines the body of a failed HTTP response against ErrorStatusConfig. It returns true
        /// only when the status value counts as success; it throws ProviderThrottlingException for
        /// a configured code that has a retry policy; in every other case it returns false, which
        /// makes NextAsync throw unless errors are ignored.
        /// </summary>
        private bool CheckForErrorsInContext(string context)
        {
            if (string.IsNullOrEmpty(context)) return false;

            // 1. Do we have status config?
            var status = actionConfig.ErrorStatusConfig;
            // Without a configured reference path there is no error section to read.
            if (string.IsNullOrWhiteSpace(status?.Reference)) return false;


            // Bodies that do not parse as a BSON document, such as XML or plain text, are left to
            // the normal HTTP error handling.
            if (!BsonDocument.TryParse(context, out var bodyDoc)) return false;

            // 2. Do we have status section in response?
            if (GetJsonValueByPath(status.Reference, bodyDoc) == null) return false;


            logger.Debug($"CheckForErrorsInContext found status section in response for action {actionConfig.Name}");
            // get status code from the response template
            var jsonValueCode = GetJsonValueByPath(status.StatusCode, bodyDoc);

            // get error from the response template
            string error = $"Failed to execute call for {actionConfig.Name}.";
            if (!string.IsNullOrWhiteSpace(status.Errors))
            {
                error = GetJsonValueByPath(status.Errors, bodyDoc)?.ToString() ?? error;
            }

            logger.Debug($"CheckForErrorsInContext : {error}");

            // The status value is compared as text, so a BSON true or "OK" both go through
            // Succeeded.
            var result = jsonValueCode?.ToString();

            // 3. Does action was succeeded.
            if (Succeeded(status, result))
            {
                return true;
            }

            // Once error message is there is no retry.
            var code = GetJsonValueByPath(status.Code, bodyDoc)?.ToString();
            // A failure without a code cannot be matched to a retry rule.
            if (string.IsNullOrWhiteSpace(code))
            {
                logger.Debug($"CheckForErrorsInContext : {error} ");
                return false;
            }

            // Codes match configured values ignoring case, so "throttled" matches "THROTTLED";
            // only the first match is used.
            var action = status.CodeValues?.FirstOrDefault(c =>
                code.Equals(c.CodeVal, StringComparison.InvariantCultureIgnoreCase));

            if (action == null)
            {
                logger.Debug($"CheckForErrorsInContext : {error} , code = {code}");
                return false;
            }


            // Both fields are set before throwing so TryExecuteRequestAsync can read them when it
            // catches the exception.
            retryPolicy = GetRetryPolicy(action.RetryConfig);
            policyContinueOnError = GetPolicyContinueOnError(action.RetryConfig);

            // A retry policy turns this code into a throttling case, retried by
            // TryExecuteRequestAsync.
            if (retryPolicy != null)
            {
                logger.Debug($"CheckForErrorsInContext : {error}");

                throw new ProviderThrottlingException(error);
            }

            // No policy means no retry, so the continue flag is cleared as well.
            policyContinueOnError = false;
            logger.Debug($"CheckForErrorsInContext : {error}");
            return false;
        }

        /// <summary>
        /// Same classification as CheckForErrorsInContext, but for successful HTTP responses using
        /// StatusConfig. Returning true lets parsing continue; this happens when no status section
        /// is configured or present, the body is not a BSON document, or the status counts as
        /// success. Failures return false when ignore is set and throw HttpErrorException
        /// otherwise, except throttling codes, which throw ProviderThrottlingException either way.
        /// </summary>
        private bool CheckForStatusInContext(string context, bool ignore)
        {
            if (string.IsNullOrEmpty(context)) return false;

            var status = actionConfig.StatusConfig;
            // No configured status section means every successful HTTP response is accepted.
            if (string.IsNullOrWhiteSpace(status?.Reference)) return true;

            // Json Path
            if (!BsonDocument.TryParse(context, out var bodyDoc)) return true;

            // if no status section then should move on
            if (GetJsonValueByPath(status.Reference, bodyDoc) == null) return true;
            logger.Debug($"CheckForStatusInContext found status section in response for action {actionConfig.Name}");
            // get bool value form status's StatusCode path
            var jsonValueCode = GetJsonValueByPath(status.StatusCode, bodyDoc);

            // get error from the response template

            string error = $"Failed to execute call for {actionConfig.Name}.";
            if (!string.IsNullOrWhiteSpace(status.Errors))
            {
                error = GetJsonValueByPath(status.Errors, bodyDoc)?.ToString() ?? error;
            }
            logger.Debug($"CheckForStatusInContext : {error}");
            var result = jsonValueCode?.ToString();

            // A success value lets the response be parsed as data.
            if (Succeeded(status, result))
            {
                return true;
            }

            // Once error message is there is no retry.
            var code = GetJsonValueByPath(status.Code, bodyDoc)?.ToString();
            // A failed status without a code cannot be retried, so it ends or fails the request at
            // once.
            if (string.IsNullOrWhiteSpace(code))
            {
                logger.Debug($"CheckForStatusInContext : {error} ");
                // if no code then error cannot be handled with retry.

                if (ignore)
                {
                    return false;
                }

                throw new HttpErrorException(error);
            }

            // Matched case-insensitively; only the first matching entry is used.
            var action = status.CodeValues?.FirstOrDefault(c =>
                code.Equals(c.CodeVal, StringComparison.InvariantCultureIgnoreCase));

            if (action == null)
            {
                logger.Debug($"CheckForStatusInContext : {error} , code = {code}");
                // no such code to handle.

                if (ignore)
                {
                    return false;
                }

                throw new HttpErrorException(error);
            }

            // Stored before throwing so the retry logic in TryExecuteRequestAsync can use them.
            retryPolicy = GetRetryPolicy(action.RetryConfig);
            policyContinueOnError = GetPolicyContinueOnError(action.RetryConfig);

            // Throttling is thrown even when errors are ignored, so ignored handlers still get
            // retries.
            if (retryPolicy != null)
            {
                logger.Debug($"CheckForStatusInContext : {error}");

                throw new ProviderThrottlingException(error);
            }

            policyContinueOnError = false;

            logger.Debug($"CheckForStatusInContext : {error}");

            // A matched code without retry policy is a plain failure.
            if (ignore)
            {
                return false;
            }

            throw new HttpErrorException(error);
        }

        /// <summary>
        /// Decides whether a status value means success: blank is failure, "true" or "false" in any
        /// letter case decide directly, and other text must equal a configured success value
        /// ignoring case. So "OK" succeeds with SuccessValues ["ok"], while "false" fails even if
        /// "false" is listed there.
        /// </summary>
        private static bool Succeeded(Status actionStatus, string result)
        {
            if (string.IsNullOrWhiteSpace(result)) return false;

            // bool.TryParse ignores case, so "True" and "TRUE" are read as true.
            if (bool.TryParse(result, out var boolRes))
            {
                return boolRes;
            }

            // A null SuccessValues list means no non-boolean value counts as success.
            var success = actionStatus.SuccessValues?.FirstOrDefault(c =>
                result.Equals(c, StringComparison.InvariantCultureIgnoreCase));

            return success != null;
        }
        #endregion

        #region private static methods

        /// <summary>
        /// Returns the value at DataPath inside the parsed document, or null if a segment is
        /// missing. Top-level JSON arrays arrive already wrapped under "results", so a DataPath of
        /// "results" reaches them.
        /// </summary>
        private static BsonValue GetData(ActionConfig actionConfig, BsonDocument resultDocument)
        {
            // Without a data path the document is returned only if its BSON type is Array;
            // otherwise NotSupportedException is thrown after a warning.
            if (string.IsNullOrEmpty(actionConfig.DataPath))
            {
                if (resultDocument.BsonType != BsonType.Array)
                {
                    var error = $"Action {actionConfig.Name}: Wrong data returned." +
                            $"Only json array is suported when DataPath has value. DataPath = {actionConfig.DataPath}";
                    
                    logger.Warn(error);
                    throw new NotSupportedException(error);
                }
                
                return resultDocument;
            }

            // With a data path, only document-typed values are searched.
            if (resultDocument.BsonType == BsonType.Document)
                return GetJsonValueByPath(actionConfig.DataPath, resultDocument);

            {
                var error = $"Action {actionConfig.Name}: Wrong data returned." +
                            "Only json document is suported when DataPath is empty.";

                logger.Warn(error);
                throw new NotSupportedException(error);
            }
        }
        
        /// <summary>
        /// Parses a trimmed, non-empty JSON body into a BsonDocument. A top-level array such as
        /// [1,2] becomes { "results" : [1,2] }, because a BsonDocument must be an object.
        /// </summary>
        private static BsonDocument ParseJsonResponse(string content, ActionConfig actionConfig)
        {
            // Only the first and last characters are checked, so the body must already be trimmed.
            if (content[0] == '[' && content[content.Length - 1] == ']')
            {
                content = $"{{\"results\" : {content} }}";
            }

            // With neither option set, the body is parsed directly; either option sends it through
            // Newtonsoft.Json first.
            if (!actionConfig.AllowDuplicateElementNames && !actionConfig.ValidateJsonPropertyName)
            {
                return BsonDocument.Parse(content);
            }

            // The parsed Newtonsoft token is serialized back to text and parsed again as BSON at
            // the end.
            var jsonResult = JsonConvert.DeserializeObject(content);

            if (actionConfig.ValidateJsonPropertyName && jsonResult is JObject jObject)
            {
                JsonPropertyNameResolver.ResolveProperties(jObject);
            }

            return BsonDocument.Parse(jsonResult.ToString());
        }
        
        /// <summary>
        /// Converts CSV text into { "results": [ ... ] }, one document per row with every field as
        /// a string. Without a header row, columns are named col0, col1 and so on, and the first
        /// row is data: "a,b\n1,2" gives { col0: "a", col1: "b" } and { col0: "1", col1: "2" }.
        /// Empty input gives an empty results array.
        /// </summary>
        private static BsonDocument ParseCsvResponse(bool hasHeader, string content)
        {
            // The invariant culture keeps parsing the same whatever the machine's regional
            // settings.
            var configuration = new CsvHelper.Configuration.CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture) { HasHeaderRecord = hasHeader };
            var resultArray = new BsonArray();

            using (var csv = new CsvReader(new System.IO.StringReader(content), configuration))
            {
                string[] headers;
                // header of generated iteam are colx, where x defines ordinal number of value
                if (hasHeader && csv.Read() && csv.ReadHeader())
                {
                    // With a header, field names come from the first record and the first row is
                    // not stored as data.
                    headers = csv.HeaderRecord;
                }
                else
                {
                    // read first row to detect how many columns we have
                    if (csv.Read())
                    {
                        // The first row fixes the column count for the generated names, e.g. three
                        // fields give col0, col1 and col2.
                        var length = csv.Parser.Record.Length;

                        headers = new string[length];
                        var calculatedRecord = new Dictionary<string, string>();
                        for (var i = 0; i < length; i++)
                        {
                            // The first row is stored here because it has already been read and
                            // would otherwise be skipped by the loop below.
                            headers[i] = $"col{i}";
                            calculatedRecord[headers[i]] = csv.Parser.Record[i];
                        }
                        var firstRecord = new BsonDocument(calculatedRecord);

                        resultArray.Add(firstRecord);
                    }
                    else
                    {
                        // No rows at all yields an empty results array, so GetData later treats
                        // the page as empty.
                        return new BsonDocument
                        {
                            { "results", resultArray }
                        };
                    }
                }

                // Remaining rows are mapped to the header names by position.
                while (csv.Read())
                {
                    var record = new Dictionary<string, string>();
                    for (var i = 0; i < csv.Parser.Record.Length; i++)
                    {
                        record[headers[i]] = csv.Parser.Record[i];
                    }

                    var doc = new BsonDocument(record);
                    resultArray.Add(doc);
                }
            }

            // Rows are always wrapped under "results", matching the DataPath that NextAsync sets
            // for CSV.
            return new BsonDocument
            {
                { "results", resultArray }
            };
        }

        /// <summary>
        /// Converts XML to JSON text with Newtonsoft.Json and then to BSON, so the root element
        /// becomes the single top-level property: &lt;r&gt;&lt;a&gt;1&lt;/a&gt;&lt;/r&gt; becomes {
        /// "r": { "a": "1" } }.
        /// </summary>
        private static BsonDocument ParseXmlResponse(string content, ActionConfig actionConfig)
        {
            // A null XmlResolver means external resources referenced by the document are not
            // fetched while loading.
            var doc = new System.Xml.XmlDocument { XmlResolver = null };
            doc.LoadXml(content);
            // XML values come out as strings in the JSON text.
            var xmlNodeString = JsonConvert.SerializeXmlNode(doc);

            // Property names are adjusted only when the converted value is a JSON object.
            if (actionConfig.ValidateJsonPropertyName)
            {
                if (JsonConvert.DeserializeObject(xmlNodeString) is JObject jObj)
                {
                    JsonPropertyNameResolver.ResolveProperties(jObj);
                    xmlNodeString = jObj.ToString();
                }
            }

            return BsonDocument.Parse(xmlNodeString);
        }

        #region Linked Table helper functions
        /// <summary>
        /// Returns the linked table currently being executed, or null. It applies only when this
        /// action is the current schema, compared ignoring case; the linked table is the one whose
        /// "action_linked" name equals the current table, e.g. action "orders" with linked table
        /// "items" when the current table is "orders_items".
        /// </summary>
        private static LinkedTable FindCurrentLinkedTable(ActionConfig actionCfg)
        {
            if (!actionCfg.Name.Equals(RestExecutionContext.Current.CurrentSchema, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // No linked tables gives null, as does a current table that matches none of them.
            var linkedTables = actionCfg.Transformation?.LinkedTables;
            // this table has linked table and we are executing that lnked table.
            return linkedTables != null && linkedTables.Count > 0
                ? linkedTables.FirstOrDefault(
                    t => $"{actionCfg.Name}_{t.Name}".Equals(RestExecutionContext.Current.CurrentTable,
                        StringComparison.OrdinalIgnoreCase))
                : null;
        }

        /// <summary>
        /// Assembles the record pipeline in a fixed order: excluded properties, include-only
        /// properties, renames, type conversions, then linked-table handling. Each step is added
        /// only when its list is non-empty, so an action without transformation settings gets an
        /// empty container.
        /// </summary>
        private static ContainerTransformer BuildTransformation(ActionConfig actConfig)
        {
            // build transformer
            var transformer = new ContainerTransformer();
            // No transformation settings means records pass through unchanged.
            if (actConfig.Transformation == null)
            {
                return transformer;
            }

            // build transformation definition from the config 
            var exclude = actConfig.Transformation.ExcludeList;
            if (exclude != null && exclude.Count > 0)
            {
                transformer.AddTransformer(new ExcludedPropertiesTransformer(exclude));
            }

            var include = actConfig.Transformation.IncludeList;
            if (include != null && include.Count > 0)
            {
                transformer.AddTransformer(new IncludeOnlyPropertiesTransformer(include));
            }

            var transformProperties = actConfig.Transformation.TransformProperties;
            if (transformProperties != null && transformProperties.Count > 0)
            {
                // Keyed by source property name; two entries with the same name make ToDictionary
                // throw.
                var transforms = transformProperties.ToDictionary(
                    tp => tp.Name,
                    tp => tp.TargetName);

                transformer.AddTransformer(new PropertiesTransformer(transforms));
            }

            var transformTypes = actConfig.Transformation.TransformTypes;
            if (transformTypes != null && transformTypes.Count > 0)
            {
                var transforms = transformTypes.ToDictionary(
                    tp => tp.Name,
                    tp => tp.TargetType);

                transformer.AddTransformer(new TypesTransformer(transforms));
            }

            // Linked-table transformers are the last step, added only when linked tables exist.
            var linkedTables = actConfig.Transformation.LinkedTables;
            if (linkedTables == null || linkedTables.Count <= 0)
            {
                return transformer;
            }

            // With no build context, executing one linked table adds just that table's
            // transformer; otherwise every linked table gets one.
            if (RestExecutionContext.Current.BuildContext == null)
            {
                // this table has linked table and we are executing that lnked table.
                var current = FindCurrentLinkedTable(actConfig);
                // Executing a linked table itself: only that table's link transformer is needed.
                if (current is not null)
                {
                    transformer.AddTransformer(new LinkTableTransformer(current, actConfig));
                }
                else
                {
                    // we are getting one of the parent tables so we need to remove all linking tables.
                    // we are making a clean startup
                    foreach (var linkedTable in linkedTables)
                    {
                        // Executing the parent table: every linked table gets a transformer.
                        transformer.AddTransformer(new LinkTableTransformer(linkedTable, actConfig));
                    }
                }
            }
            else
            {
                // we are building the table from in actions execution 
                foreach (var currentLinkedTable in linkedTables)
                {
                    // With a build context, every linked table gets a transformer regardless of
                    // the current table.
                    transformer.AddTransformer(
                        new LinkTableTransformer(currentLinkedTable, actConfig));
                }
            }

            return transformer;
        }
        #endregion

        #region execution (with and without retry).

        /// <summary>
        /// Runs NextAsync once; if that throws ProviderThrottlingException and the status check has
        /// set a retry policy, the request is run again under that policy. When the policy gives
        /// up, paging ends quietly if the matched code allows continuing on error, otherwise an
        /// HttpErrorException is raised. Other exceptions propagate.
        /// </summary>
        private async Task<bool> TryExecuteRequestAsync(CancellationToken cancellationToken)
        {
            bool repeat = false;
            // Cleared so a policy from an earlier page cannot be reused unless this request's
            // status check sets it again.
            retryPolicy = null;
            policyContinueOnError = false;
            // The first attempt's fallback only records that throttling occurred and returns
            // false.
            var proceed = await TryExecuteAsync(() => NextAsync(cancellationToken, ignoreError),
                ptex =>
                {
                    logger.Debug(
                        $"ExecuteActionAsync - {ptex.Message}, action = {actionConfig.ConfigPath}");
                    repeat = true;
                    return false;
                });

            // No throttling, or throttling without a policy, keeps the first attempt's result.
            if (!repeat || retryPolicy == null)
            {
                return proceed;
            }

            // Copied because NextAsync, run again inside the policy, can overwrite the field
            // through the status checks.
            var policy = retryPolicy;
            // The policy re-runs NextAsync with its own cancellation token; the final argument
            // tells Polly to continue on the captured context.
            proceed = await TryExecuteAsync(
                () => policy.ExecuteAsync(token => NextAsync(token, ignoreError), cancellationToken, true),
                ptex =>
                {
                    //Throttling policy reached retry count then error will be thrown or proceed with false if flag is set.
                    logger.Debug(
                        $"ExecuteActionAsync - {ptex.Message}, action = {actionConfig.ConfigPath}");

                    // The flag read here is the one set by the latest status check during the
                    // retries.
                    if (!policyContinueOnError)
                    {
                        throw new HttpErrorException(ptex.Message);
                    }

                    return false;
                });

            return proceed;
        }

        /// <summary>
        /// Routes throttling exceptions to the caller's fallback, whose return value becomes the
        /// result, and logs every other exception's message and stack trace before rethrowing it
        /// unchanged.
        /// </summary>
        private static async Task<bool> TryExecuteAsync(Func<Task<bool>> func,
            Func<ProviderThrottlingException, bool> fallback)
        {
            try
            {
                return await func();
            }
            catch (ProviderThrottlingException ptex)
            {
                return fallback(ptex);
            }
            catch (Exception ex)
            {
                logger.Warn($"ExecuteActionAsync : {ex.Message}");
                logger.Warn($"ExecuteActionAsync : {ex.StackTrace}");
                // A bare throw keeps the original stack trace for callers.
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Resolves a dotted path such as "data.items" by following document fields: on { data: {
        /// items: [...] } } it returns the array, while on { data: [...] } it returns null because
        /// arrays cannot be stepped into. A null path gives null.
        /// </summary>
        private static BsonValue GetJsonValueByPath(string jsonPath, BsonDocument document)
        {
            if (jsonPath == null) return null;
            // Empty segments are dropped, so "" or "." returns the document itself.
            var tokens = jsonPath.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            BsonValue retValue = document;
            foreach (var key in tokens)
            {
                // Stepping into a non-document value is treated as not found.
                if (retValue.BsonType != BsonType.Document)
                    return null;

                // A missing field gives null rather than an exception from the indexer.
                if (retValue.AsBsonDocument.IndexOfName(key) == -1)
                {
                    return null;
                }

                retValue = retValue[key];
            }

            // A field holding BSON null is returned as that value, not as C# null, so callers
            // check both.
            return retValue;
        }
        #endregion
    }
}
