using System.Data.Odbc;

using Polly;

using Fenbeno.Connectors.Base.Logging;

namespace Fenbeno.Connectors.RestConnector
{
    public sealed partial class MongodbRestDataReader
    {
        private static readonly IConnectorLog log = ConnectorLogManager.GetLogger(typeof(MongodbRestDataReader).Name);

        /// <summary>
        /// Runs the query, limited to rows after lastId, into a new inner reader and drops the
        /// previous reader and command. A failing statement is tried twice more; then false is
        /// returned and the previous reader stays. Without a previous reader the error is thrown.
        /// </summary>
        private bool CreateCommand(string sql, string lastId)
        {
            var retry = Policy<bool>.Handle<OdbcException>().Retry(2, (result, attempt) => log.Debug($"CreateCommand: attempt {attempt} failed: {result.Exception.Message}"));
            var fallback = Policy<bool>.Handle<OdbcException>(ex => innerDataReader != null).Fallback(false);

            return fallback.Wrap(retry).Execute(() =>
            {
                var newCommand = connection.CreateCommand();
                newCommand.CommandText = AdjustSql(sql, lastId);
                newCommand.CommandTimeout = queryTimeout;
                var newReader = newCommand.ExecuteReader();

                innerDataReader?.Dispose();
                command?.Dispose();
                innerDataReader = newReader;
                command = newCommand;
                return true;
            });
        }
    }
}
