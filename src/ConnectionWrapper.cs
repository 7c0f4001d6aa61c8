/*
 * Wraps a database connection for a REST data source: it opens the connection on construction,
 * reads table metadata with logging, and builds the SQL text for preview and full queries. Schema
 * lookups delegate to MetadataHelper, log their results only when debug logging is on, and log
 * then rethrow any failure. Preview readers run a "top N" command on the connection directly.
 * Query readers pass the SQL to MongodbRestDataReader and take column names and ordinals from its
 * schema table before wrapping it in DataReaderWrapper.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;

using Fenbeno.Connectors.Base;
using Fenbeno.Connectors.Base.Logging;

namespace Fenbeno.Connectors.RestConnector
{
    internal class ConnectionWrapper
    {
        private readonly DbConnection connection;
        protected readonly ConfigParser config;
        private static readonly IConnectorLog log = ConnectorLogManager.GetLogger("Connector.RestConnector");
        private const string tag = "Rest";

        public ConnectionWrapper(DbConnection dbConnection, ConfigParser config)
        {
            connection = dbConnection;
            this.config = config;
            // The connection is opened here, so a wrapper is usable as soon as it exists and Close
            // must be called to release it; an Open failure escapes the constructor.
            connection.Open();
        }

        public virtual void Close()
        {
            connection?.Close();
        }

        public virtual List<TableSchema> GetAllTablesSchema()
        {

            try
            {
                var tablesSchema = MetadataHelper.GetAllTablesSchema(connection, config);
                if (log.IsDebugEnabled)
                {
                    tablesSchema.ForEach(etlSchema => log.Debug($"{tag}: GetAllTablesSchema :: Schema= {etlSchema.Catalog}, Table= {etlSchema.TableName}, TableType={etlSchema.TableType}"));
                }

                return tablesSchema;
            }
            catch (Exception ex)
            {
                log.Warn(ex);
                // A bare throw keeps the original stack trace after the warning has been logged.
                throw;
            }
        }

        public virtual TableSchema GetTableSchema(string tableName, string sql)
        {
            try
            {
                var tableSchema = MetadataHelper.GetTableSchema(connection, config, tableName, sql);
                // Returns early when no schema was found or debug logging is off, so the Info line
                // below is written only when debug is enabled.
                if (tableSchema == null || !log.IsDebugEnabled)
                {
                    return tableSchema;
                }

                log.Info($"{tag}: GetTableSchema:: Schema= {tableSchema.Catalog}, Table= {tableSchema.TableName}, TableType={tableSchema.TableType}");
                log.Debug($"{tag}: GetTableSchema:: Columns");
                tableSchema.Columns.ForEach(col => log.Debug($"{tag}: GetTableSchema:: ColumnName= {col.ColumnName}, ColumnOrder= {col.ColumnOrder}, DbType= {col.DbType}"));

                return tableSchema;
            }
            catch (Exception ex)
            {
                log.Warn(ex);
                throw;
            }
        }

        public virtual IDataReader CreatePreviewDataReader(Query query, int rowCount)
        {
            var sql = BuildPreviewSql(query.Table, query.Columns, query.SqlExpression, rowCount);
            var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.Prepare();
            return new DataReaderWrapper(query.Table, cmd.ExecuteReader(), query.Columns);
        }

        public virtual IDataReader CreateQueryDataReader(MongodbAdapter adapter, Query query)
        {
            // A blank query schema falls back to the table name, and that value becomes the name
            // given to the wrapper.
            var schema = string.IsNullOrWhiteSpace(query.Schema) ? query.Table : query.Schema;
            var sql = BuildQuerySql(query.Table, query.Columns, query.SqlExpression);

            var dataReader = new MongodbRestDataReader(connection, sql, query, adapter);
            // Column names and ordinals come from the reader's own schema table, not from the
            // query's columns.
            var adapterSchema = DataTableToColumnSchemaList(dataReader.GetSchemaTable());
            return new DataReaderWrapper(schema, dataReader, query.Columns, adapterSchema);
        }

        protected static string BuildPreviewSql(string tableName, IList<ColumnSchema> columns, string sql, int restrictRows)
        {

            // Custom SQL is wrapped as a derived table and the column list is ignored, e.g. sql
            // "select a from t" with 10 rows gives "select top 10 x.* from (select a from t) x".
            if (!string.IsNullOrWhiteSpace(sql))
            {
                return $"select top {restrictRows} x.* from ({sql}) x";
            }

            var table = $"[{tableName}]";

            var sb = new StringBuilder($"select top {restrictRows} ");
            var i = 0;
            foreach (var column in columns)
            {
                if (i > 0)
                {
                    sb.Append(", ");
                }

                // Unsupported types are still selected as null under the same bracketed name, so
                // the result keeps the column count and order, e.g. A supported and B not, 5 rows,
                // table T gives "select top 5 [A], null as [B] from [T]".
                if (DbTypeConvertions.IsSupported(column.DbType))
                {
                    sb.Append($"[{column.ColumnName}]");
                }
                else
                {
                    sb.Append("null as ").Append($"[{column.ColumnName}]");
                }

                i++;
            }
            sb.Append(" from ").Append(table);

            return sb.ToString();
        }

        protected static string BuildQuerySql(string tableName, IList<ColumnSchema> columns, string sql = null, bool selectAllFlag = false)
        {

            // Custom SQL is returned unchanged, without the table or column list.
            if (!string.IsNullOrWhiteSpace(sql))
            {
                return sql;
            }

            var table = $"[{tableName}]";

            var sb = new StringBuilder("select ");
            var i = 0;
            // selectAllFlag defaults to false, and CreateQueryDataReader does not pass it, so that
            // path always lists the columns.
            if (!selectAllFlag)
            {
                foreach (var column in columns)
                {
                    if (i > 0)
                    {
                        sb.Append(", ");
                    }

                    if (DbTypeConvertions.IsSupported(column.DbType))
                    {
                        sb.Append("[" + column.ColumnName + "]");
                    }
                    else
                    {
                        sb.Append("null as ").Append("[" + column.ColumnName + "]");
                    }

                    i++;
                }
            }
            else
            {
                sb.Append("*");
            }

            sb.Append(" from ").Append(table);

            return sb.ToString();

        }

        /// <summary>
        /// The schema table must have ColumnName and ColumnOrdinal columns, or a generic exception
        /// is thrown; each row becomes a ColumnSchema with only its name and order set.
        /// </summary>
        private static IList<ColumnSchema> DataTableToColumnSchemaList(DataTable schemaTable)
        {
            var colNameIndex = schemaTable.Columns.IndexOf("ColumnName");
            var colOrderIndex = schemaTable.Columns.IndexOf("ColumnOrdinal");

            if (colNameIndex == -1 || colOrderIndex == -1)
            {
                throw new Exception("Wrong format of table schema.");
            }

            var columns = new List<ColumnSchema>();
            foreach (DataRow row in schemaTable.Rows)
            {
                columns.Add(new ColumnSchema { ColumnName = (string)row.ItemArray[colNameIndex], ColumnOrder = (int)row.ItemArray[colOrderIndex] });
            }
            return columns;
        }
    }
}
