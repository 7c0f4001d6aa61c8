/*
 * Extends ConnectionWrapper with a second, dynamic connection that is opened in the constructor
 * and closed before the base connection in Close. Table lists merge both sources, adding a dynamic
 * table only when no base table has the same name and schema. A single-table lookup tries the base
 * first and falls back to the dynamic connection when the base returns null. Preview and query
 * readers get their metadata and data only from the dynamic connection. GetTableSchema and both
 * reader methods throw when custom SQL is supplied.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Fenbeno.Connectors.Base;

namespace Fenbeno.Connectors.RestConnector
{
	/// <summary>
	/// Same behavior as ConnectionWrapper, but uses predefined schema instead of using metadata queries.
	/// </summary>
	class PredefinedSchemaConnectionWrapper : ConnectionWrapper
	{
		private readonly DbConnection dynamicConnection;
		public PredefinedSchemaConnectionWrapper(DbConnection metaConnection, DbConnection dynConnection, ConfigParser config)
		: base(metaConnection, config)
		{
			this.dynamicConnection = dynConnection;
			dynamicConnection.Open();
		}

		public override void Close()
		{
			dynamicConnection?.Close();
			base.Close();
		}

		public override List<TableSchema> GetAllTablesSchema()
		{
			var dataTables = base.GetAllTablesSchema();
			List<TableSchema> dynamicTables = MetadataHelper.GetAllTablesSchema(dynamicConnection, config);
			foreach (var table in dynamicTables)
				if (!dataTables.Any(t => t.TableName.Equals(table.TableName) && t.SchemaName.Equals(table.SchemaName)))
					dataTables.Add(table);
			return dataTables;
		}

		public override TableSchema GetTableSchema(string tableName, string sql)
		{
			// Custom SQL not supported with predefined schema
			if (!string.IsNullOrEmpty(sql))
				ThrowCustomQueryNotSupportedException();

			// sql is null or empty here because of the check above, so the fallback reads columns
			// from the "Columns" metadata collection.
			return base.GetTableSchema(tableName, sql) ?? MetadataHelper.GetTableSchema(dynamicConnection, config, tableName, sql);
		}

		public override IDataReader CreatePreviewDataReader(Query query, int rowCount)
		{
			// Custom SQL not supported with predefined schema
			if (!string.IsNullOrEmpty(query.SqlExpression))
				ThrowCustomQueryNotSupportedException();

			var table = MetadataHelper.GetTableSchema(dynamicConnection, config, query.Table);
			if (table == null)
			{
				// An unknown table yields an empty reader rather than null or an exception.
				return new EmptyDataReader(query);
			}

			var sql = BuildPreviewSql(query.Table, table.Columns, null, rowCount);

			var command = dynamicConnection.CreateCommand();
			command.CommandText = sql;
			command.Prepare();

			return new DataReaderWrapper(query.Table, command.ExecuteReader(), query.Columns, table.Columns);
		}

		public override IDataReader CreateQueryDataReader(MongodbAdapter adapter, Query query)
		{
			// Custom SQL not supported with predefined schema
			if (!string.IsNullOrEmpty(query.SqlExpression))
				ThrowCustomQueryNotSupportedException();

			var table = MetadataHelper.GetTableSchema(dynamicConnection, adapter.Config, query.Table);
			if (table == null)
			{
				return new EmptyDataReader(query);
			}

			// The returned wrapper is labelled with query.Schema when one is set, otherwise with
			// the table name, while the SQL still targets query.Table.
			var queryTable = String.IsNullOrWhiteSpace(query.Schema) ? query.Table : query.Schema;

			var sql = BuildQuerySql(query.Table, table.Columns, null, false);

			var reader = new MongodbRestDataReader(dynamicConnection, sql, query, adapter);

			return new DataReaderWrapper(queryTable, reader, query.Columns, table.Columns);
		}

		private static void ThrowCustomQueryNotSupportedException()
		{
			throw new Exception("Custom SQL is not supported with predefined schema.");
		}
	}
}
