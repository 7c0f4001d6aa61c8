// Stand-in for the data-import host's SDK (Fenbeno.Connectors.Base), which is not served:
// the connector interfaces and the query and schema types the host hands to a connector.
using System;
using System.Collections.Generic;
using System.Data;

namespace Fenbeno.Connectors.Base
{
    /// <summary>
    /// What the host calls to read metadata and rows from a connector.
    /// </summary>
    public interface IConnectorDataReader
    {
        void OpenMetadata(ConnectionParameters connectionParameters);
        List<string> GetDatabaseNames();
        List<TableSchema> GetAllTablesSchema(string schemaName);
        TableSchema GetTableSchema(string schemaName, string tableName, string sql, bool fetchRelations);
        IDataReader GetPreviewData(Query previewQuery, int rowCount);
        void OpenQuery(ConnectionParameters cp, Query myQuery);
        bool Read();
        object[] GetValues();
        void Close();
        string GetManifest();
        void TestConnection(ConnectionParameters parameters);
        long Count(ConnectionParameters parameters, Query restQuery);
    }

    /// <summary>
    /// Optional details a live connector reports to the host.
    /// </summary>
    public interface IConnectorLiveExtension
    {
        Dictionary<string, string> GetConnectorDetails();
    }

    /// <summary>
    /// The connection settings the host passes; timeouts are in seconds.
    /// </summary>
    public class ConnectionParameters
    {
        public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string BuildSessionId { get; set; }
        public int Timeout { get; set; }
        public int QueryTimeout { get; set; }

        public string GetBuildSessionId() => BuildSessionId;
        public int GetTimeout() => Timeout;
        public int GetQueryTimeout() => QueryTimeout;
    }

    public enum ComparisonOperator
    {
        Equal,
        NotEqual,
        Greater,
        GreaterEquals,
        Less,
        LessEquals
    }

    /// <summary>
    /// A condition on one column; the expected value is given in the field of the column's type.
    /// </summary>
    public class WhereColumn
    {
        public string ColumnName { get; set; }
        public ComparisonOperator Operator { get; set; }
        public long? ExpectedValueLong { get; set; }
        public decimal? ExpectedValueDecimal { get; set; }
        public string ExpectedValueString { get; set; }
        public DateTime? ExpectedValueTimeStamp { get; set; }
    }

    public class Query
    {
        public string Schema { get; set; }
        public string Table { get; set; }
        public string SqlExpression { get; set; }
        public List<ColumnSchema> Columns { get; set; } = new List<ColumnSchema>();
        public WhereColumn WhereColumn { get; set; }
    }

    public class TableSchema
    {
        public string Catalog { get; set; }
        public string SchemaName { get; set; }
        public string TableName { get; set; }
        public string TableType { get; set; }
        public List<ColumnSchema> Columns { get; set; } = new List<ColumnSchema>();
    }

    public class ColumnSchema
    {
        public string ColumnName { get; set; }
        public int ColumnOrder { get; set; }
        public SqlDbType DbType { get; set; }
        public int Size { get; set; }
        public int Precision { get; set; }
        public int Scale { get; set; }
    }

    /// <summary>
    /// The host's settings for the staging store; they point at this machine.
    /// </summary>
    public static class Settings
    {
        public static string MongodbConnectionString { get; set; } = "mongodb://127.0.0.1";
        public static int MongodbPort { get; set; } = 27017;
        public static string MongodbOdbcDriver { get; set; } = "MongoSqlOdbc";
        public static int MinRestTimeout { get; set; } = 30;
    }

    /// <summary>
    /// Registers a connector and its providers with the host's monitoring: here, a log line.
    /// </summary>
    public class ConnectorMonitoringManager
    {
        private readonly string name;
        private readonly List<string> providers = new List<string>();

        private ConnectorMonitoringManager(string name)
        {
            this.name = name;
        }

        public static ConnectorMonitoringManager For(string name) => new ConnectorMonitoringManager(name);

        public ConnectorMonitoringManager AddDbProvider(string provider)
        {
            providers.Add(provider);
            return this;
        }

        public void Register()
        {
            Logging.ConnectorLogManager.GetLogger(nameof(ConnectorMonitoringManager)).Info($"Registered {name}: {string.Join(", ", providers)}");
        }
    }
}
