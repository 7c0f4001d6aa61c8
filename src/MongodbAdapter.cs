/*
 * Stages REST data in MongoDB, one collection per table, inside a database whose name is an MD5
 * hex hash. Each table fetch runs through a RestRequestHandler kept in actionExecMap under the
 * table name, so later calls for that table reuse the same handler. Each document the handler
 * produces is inserted as it arrives and then passed to an optional callback.
 * FetchRestDataToMongoDb starts every public table's fetch together and awaits them in completion
 * order. The first failure cancels the rest, drops the database and clears the handlers. CleanAll
 * and Dispose drop the database unless ResetDbName has marked it to be kept.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Fenbeno.Connectors.Base.Logging;
using Fenbeno.Connectors.RestConnector.Configuration;
using MongoDB.Bson;

namespace Fenbeno.Connectors.RestConnector
{
    public sealed class MongodbAdapter : IDisposable
    {
        private static readonly IConnectorLog log = ConnectorLogManager.GetLogger(typeof(MongodbAdapter).Name);

        public int MaxDocs { get; }
        public int StringColumnLength { get; }
        public string DbName { get; private set; }
        public ConfigParser Config { get; }
        public MongodbHelper Mongodb { get; }
        //Key is the tableName
        private readonly ConcurrentDictionary<string, RestRequestHandler> actionExecMap = new ConcurrentDictionary<string, RestRequestHandler>();
        /// <summary>
        /// This flag is set only by ResetDbName. It stops CleanAll, and so Dispose, from dropping
        /// the database, but the failure path in FetchRestDataToMongoDb drops it regardless.
        /// </summary>
        private bool keepDatabase;

        public MongodbAdapter(ConfigParser config)
        {
            Config = config;
            // The database name is a hash of the provider and a new id, so each adapter has a
            // database of its own that it may drop.
            var mongodbUrl = $"{Base.Settings.MongodbConnectionString}:{Base.Settings.MongodbPort}";
            // The result is always 32 lowercase hex characters, whatever the length of the
            // provider name.
            DbName = GenerateDbName(Config.RestConfig.Settings.Provider + Guid.NewGuid());
            MaxDocs = Config.RestConfig.Settings.MaxDocs;
            StringColumnLength = Config.RestConfig.Settings.StringColumnLength;
            Mongodb = new MongodbHelper(mongodbUrl, DbName);
        }

        /// <summary>
        /// Unlike ResetDbName, this leaves keepDatabase unchanged, so CleanAll still drops the
        /// newly named database.
        /// </summary>
        public void SetDbName(string dbName)
        {
            DbName = dbName;
            Mongodb.SetDbName(dbName);
        }

        /// <summary>
        /// rowCount is passed straight on as the fetch size, and 0 means MaxDocs is used for every
        /// table.
        /// </summary>
        public async Task FetchRestDataToMongoDb(int rowCount = 0, Action<ActionConfig, BsonValue> action = null)
        {
            log.Debug("Fetching data");

            var failed = false;
            Exception finalException = null;
            var cancellationTokenSource = new CancellationTokenSource();
            // OrderByCompletion enumerates the Select at once, so every public table's fetch
            // starts together. A table with a stored handler continues with it, and the others get
            // a new one.
            var tasks = OrderByCompletion(Config.RestConfig.Tables                
                .Where(tc => tc.Public)
                .Select(tc =>
                {
                    actionExecMap.TryGetValue(tc.Name, out RestRequestHandler actionExec);
                    return FetchTableDataToMongoDb(tc, actionExec, action, cancellationTokenSource.Token, rowCount);
                })).ToList();
            
            // Tasks are awaited in the order they finish, so a failure is seen as soon as it
            // happens, while other fetches may still be running and can be cancelled.
            foreach(var task in tasks)
            {
                try
                {
                    var res = await task;
                    log.Debug($"Data Fetched {res}");
                }
                catch (OperationCanceledException)
                {
                    // A cancellation is only logged and does not count as a failure. Any
                    // cancellation here follows an earlier failure, which has already set failed.
                    log.Debug("FetchRestDataToMongoDb : Operation cancelled");
                }
                catch(Exception ex)
                {
                    failed = true;
                    // Later failures call Cancel again, which has no further effect. Only the
                    // first failure's exception is kept to throw.
                    cancellationTokenSource.Cancel();

                    var error = HandleException(ex);
                    if(finalException == null)
                    {
                        finalException = error;
                    }
                }
            }

            if(failed)
            {
                // The whole database and every handler are discarded, so the next fetch starts
                // every table from its beginning with new handlers.
                Mongodb.DropDatabase(DbName);
                actionExecMap.Clear();

                throw finalException;
            }
        }

        public async Task<bool> FetchActionData(string actionName, int rowCount = 0, Action<ActionConfig, BsonValue> action = null)
        {
            // The name matches case-insensitively, and First throws if no table matches. The
            // handler map is then keyed by the configured name.
            var actionConfig = Config.RestConfig.Tables.First(tc => tc.Name.Equals(actionName, StringComparison.OrdinalIgnoreCase));
            // A positive rowCount wins. Otherwise the configured FetchSize is used, and MaxDocs
            // applies only when that is not positive.
            var fetchSize = rowCount > 0 ? rowCount : Config.RestConfig.Settings.FetchSize;
            actionExecMap.TryGetValue(actionConfig.Name, out RestRequestHandler actionExec);

            // No cancellation token is passed, so this single-table fetch is not stopped by
            // failures in other fetches.
            return await FetchTableDataToMongoDb(actionConfig, actionExec, action, default(CancellationToken), fetchSize);
        }

        public void CleanAll()
        {
            if (!keepDatabase)
            {
                Mongodb.DropDatabase(DbName);
            }
            actionExecMap.Clear();
        }

        public void CleanTable(string tableName)
        {
            // Only the collection's documents are removed, while the table's handler stays in the
            // map, so the next fetch continues from where the handler stopped.
            Mongodb.RemoveAll(tableName);
        }

        public void ResetDbName(string buildSessionId)
        {
            // The name is a hash of the session id, so every adapter given the same id uses the
            // same database.
            DbName = GenerateDbName(buildSessionId);
            Mongodb.SetDbName(DbName);
            keepDatabase = true;
        }

        private async Task<bool> FetchTableDataToMongoDb(ActionConfig actionConfig, RestRequestHandler handler, Action<ActionConfig, BsonValue> action, CancellationToken token, int fetchSize = 0)
        {
            var name = actionConfig.Name;
            var max = fetchSize > 0 ? fetchSize : MaxDocs;

            // A closed handler means the table has nothing more to give. False is returned without
            // fetching, and the map is unchanged.
            if (handler != null && handler.IsClosed)
            {
                return false;
            }

            if (handler == null)
            {
                handler = new RestRequestHandler(actionConfig, false)
                {
                    OnNewDocument = async (actionName, doc) => {
                        await Mongodb.InsertOneAsync(actionName, doc);
                        action?.Invoke(actionConfig, doc);
                        }
                };
            }

            var toReturn = await handler.ExecuteActionAsync(max, token);
            // The handler is stored only after the fetch returns, so if ExecuteActionAsync throws,
            // nothing is stored and the next call creates a new handler.
            actionExecMap[name] = handler;

            return toReturn;
        }

        /// <summary>
        /// The name is hashed as UTF-8 bytes with MD5, and each of the 16 bytes is written as two
        /// lowercase hex digits, so a byte of 10 becomes "0a".
        /// </summary>
        internal static string GenerateDbName(string dbName)
        {
            using (var hashAlgorithm = MD5.Create())
            {
                var hash = hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(dbName));

                var sb = new StringBuilder();
                for (var i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// For an AggregateException, every inner exception is logged and the first is returned.
        /// Any other exception is logged and returned as it is.
        /// </summary>
        private static Exception HandleException(Exception ex)
        {
            Exception toReturn = ex;

            log.Error("Error fetching data:");
            if(ex is AggregateException ae)
            {
                toReturn = ae.InnerExceptions[0];

                foreach(var innerEx in ae.InnerExceptions)
                {
                    log.Error(innerEx);
                }
            } else
            {
                log.Error(ex);
            }

            return toReturn;
        }

        /// <summary>
        /// Returns one task per source, where the n-th returned task completes with whichever
        /// source finished n-th. Each continuation claims the next free slot through
        /// Interlocked.Increment.
        /// </summary>
        private static Task<Task<T>>[] Interleaved<T>(IEnumerable<Task<T>> tasks)
        {
            // Copy the sources to a list where we can iterate over them multiple times.
            var inputTasks = tasks.ToList();

            // Get a task completion source for each input task.
            var buckets = new TaskCompletionSource<Task<T>>[inputTasks.Count];

            // Construct a list of the outputs that we return to the caller.
            var results = new Task<Task<T>>[buckets.Length];

            // Prepopulate all of the output task sources and put the tasks in the array.
            for (int i = 0; i < buckets.Length; i++)
            {
                buckets[i] = new TaskCompletionSource<Task<T>>();
                results[i] = buckets[i].Task;
            }

            // Make sure we can identify the next slot to write to.
            var nextTaskIndex = -1;

            // Declare a continuation function.
            Action<Task<T>> continuation = completed =>
            {
                // Find the next bucket to write to, and write the result.
                var bucket = buckets[Interlocked.Increment(ref nextTaskIndex)];
                bucket.TrySetResult(completed);
            };

            // Attach the continuation to each source task.
            foreach (var inputTask in inputTasks)
            {
                inputTask.ContinueWith(continuation, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }

            // Return the ordered list of output tasks.
            return results;
        }

        /// <summary>
        /// Returns tasks ordered by completion.
        /// </summary>
        /// <typeparam name="T">Type of return of input and output tasks.</typeparam>
        /// <param name="inputTasks">Tasks to order by completion.</param>
        /// <returns>Tasks ordered by completion.</returns>
        private static IEnumerable<Task<T>> OrderByCompletion<T>(IEnumerable<Task<T>> inputTasks)
        {
            // Listing the input forces the caller's Select to run once, which starts each fetch
            // exactly once before continuations are attached.
            var inputTasksList = inputTasks.ToList();
            // Source: https://blogs.msdn.microsoft.com/pfxteam/2012/08/15/processing-tasks-as-they-complete/
            List<TaskCompletionSource<T>> completionSourceList = new List<TaskCompletionSource<T>>(inputTasksList.Count);
            for (int i = 0; i < inputTasksList.Count; i++)
            {
                completionSourceList.Add(new TaskCompletionSource<T>());
            }

            int prevIndex = -1;
            inputTasksList.ForEach(inputTask =>
                inputTask.ContinueWith(completedTask =>
                {
                    //The max value of the prevIndex would be count of the inputTasks--as thats the count of the completionSourceList.
                    //Prefix increment--increment the value of first then return
                    var bucket = completionSourceList[Interlocked.Increment(ref prevIndex)];
                    // The bucket is claimed in the order the sources finish, so the first finisher
                    // fills the first returned task whatever its position in the input.
                    PropagateResult(completedTask, bucket);
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default));

            // The returned tasks are the same completion-source tasks on every enumeration, so the
            // sources are never restarted.
            return completionSourceList.Select(source => source.Task);
        }

        private static void PropagateResult<T>(Task<T> completedTask, TaskCompletionSource<T> completionSource)
        {
            // ContinueWith runs only after the source has finished, so one of the three cases
            // applies. Passing InnerExceptions lets an awaiting caller see the original exception
            // rather than a nested AggregateException.
            switch (completedTask.Status)
            {
                case TaskStatus.Canceled:
                    completionSource.TrySetCanceled();
                    break;
                case TaskStatus.Faulted:
                    completionSource.TrySetException(completedTask.Exception.InnerExceptions);
                    break;
                case TaskStatus.RanToCompletion:
                    completionSource.TrySetResult(completedTask.Result);
                    break;
                default:
                    throw new ArgumentException("Task was not completed");
            }
        }
        private bool isDisposed = false;
        public void Dispose()
        {
            // The flag makes repeated Dispose calls clean up only once. CleanAll still honours
            // keepDatabase.
            if (isDisposed)
                return;
            CleanAll();
            this.isDisposed = true;
        }
    }
}
