/*
 * Reads table and column metadata from a DbConnection's GetSchema collections into TableSchema and
 * ColumnSchema objects. GetAllTablesSchema lists every table sorted by name, then moves child
 * tables under a parent by copying the parent's schema name (or its table name if that is blank)
 * into the child's SchemaName. GetTableSchema calls GetAllTablesSchema to find one table. It then
 * fills the columns either from the "Columns" collection or, when SQL is given, by running that
 * SQL for its result shape only.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Fenbeno.Connectors.Base;
using Fenbeno.Connectors.RestConnector.Configuration;

namespace Fenbeno.Connectors.RestConnector
{
	// ReSharper disable once InconsistentNaming
	internal static class MetadataHelper
	{
		public static List<TableSchema> GetAllTablesSchema(this DbConnection connection, ConfigParser config)
		{
			var result = connection.GetSchema("Tables")
				.Rows.Cast<DataRow>()
				.Select(row => new TableSchema
				{
					Catalog = (string) ValOrDefault(row, "table_cat", ""),
					SchemaName = (string) ValOrDefault(row, "table_schem", ""),
					TableName = (string) ValOrDefault(row, "table_name", ""),
					TableType = (string) ValOrDefault(row, "table_type", "")
				})
				.OrderBy(ts => ts.TableName).ToList();
			var total = result.Count;
			for (var i = 0; i < total; i++)
			{
				var tbl = result[i];
				// A parent listed in config wins: the first config table whose RelatedTables
				// contains this name, compared case-insensitively, is used.
				var parentTable = config.RestConfig.Tables
					.FirstOrDefault(tb =>
						tb.RelatedTables?.FirstOrDefault(rt => string.Equals(rt, tbl.TableName, StringComparison.OrdinalIgnoreCase)) != null)
					?.Name;
				if (string.IsNullOrWhiteSpace(parentTable))
				{
					// Otherwise the parent is the prefix before the first underscore, e.g.
					// "orders_items" gives "orders"; a missing underscore (-1) or a leading one
					// (0) leaves the table unchanged.
					var idx = tbl.TableName.IndexOf("_", StringComparison.Ordinal);
					if (idx <= 0)
						continue;
					parentTable = tbl.TableName.Substring(0, idx);
				}

				// Find Parent
				var parent = result.FirstOrDefault(t => t.TableName.Equals(parentTable, StringComparison.OrdinalIgnoreCase));
				if (parent != null)
					tbl.SchemaName = string.IsNullOrWhiteSpace(parent.SchemaName) ? parent.TableName : parent.SchemaName;
			}
			return result;
		}

		/// <summary>
		/// Rebuilds the full table list on each call, so column lookups pay for a full table scan
		/// plus parent resolution; returns null for an unknown table.
		/// </summary>
		public static TableSchema GetTableSchema(this DbConnection connection, ConfigParser config, string tableName, string sql = null)
		{
			if (string.IsNullOrWhiteSpace(tableName))
				throw new ArgumentException($"'{nameof(tableName)}' cannot be empty.", nameof(tableName));

			var table = GetAllTablesSchema(connection, config).FirstOrDefault(ts => ts.TableName.Equals(tableName, StringComparison.OrdinalIgnoreCase));
			if (table == null)
				return null;

			if (string.IsNullOrEmpty(sql))
			{
				var columns = connection.GetSchema("Columns")
					.Rows.Cast<DataRow>()
					.Where(row => tableName.Equals((string)row["table_name"], StringComparison.OrdinalIgnoreCase))
					.Select(row => new {row, ord = (int) row["ordinal_position"] - 1})
					.OrderBy(c => c.ord) //ordinal_position
					.Select(c => new ColumnSchema
					{
						ColumnName = (string) c.row["column_name"],
						ColumnOrder = c.ord,
						DbType = DbTypeConvertions.ObdcToSqlDbType((OdbcSqlType)(short) c.row["data_type"]),
						Size = Convert.ToInt32(ValOrDefault(c.row, "column_size", 0)),
						Precision = Convert.ToInt32(ValOrDefault(c.row, "column_size", 0)),
						Scale = Convert.ToInt32(ValOrDefault(c.row, "decimal_digits", 0))
					})
					.ToList();

				table.Columns = columns;
			}
			else
			{
				DataTable schemaTable;
				using (var cmd = connection.CreateCommand())
				{
					// Wrapping the SQL as a derived table aliased s lets the query's result
					// columns be read as if from a table; SchemaOnly returns metadata without
					// rows.
					cmd.CommandText = $"SELECT * FROM ({sql}) as s";
					cmd.Prepare();
					using (var reader = cmd.ExecuteReader(CommandBehavior.SchemaOnly))
					{
						schemaTable = reader.GetSchemaTable();
						// An empty schema table means no columns could be determined, so the
						// lookup fails instead of returning a table with no columns.
						if (schemaTable?.Rows == null || schemaTable.Rows.Count==0)
						{
							throw new Exception($"Couldn't retrieve columns schema for table '{tableName}'.");
						}
					}
				}
				table.Columns = new List<ColumnSchema>();
				table.Columns.AddRange(schemaTable.Rows.Cast<DataRow>()
					.Select(row => new {row, order = (int) row[SchemaTableColumn.ColumnOrdinal]})
					.OrderBy(c => c.order)
					.Select(c =>
						new ColumnSchema
						{
							ColumnName = (string) c.row[SchemaTableColumn.ColumnName],
							ColumnOrder = c.order,
							DbType = DbTypeConvertions.ToSqlDbType((Type) c.row[SchemaTableColumn.DataType]),
							Size = (int) c.row[SchemaTableColumn.ColumnSize],
							Precision = Convert.ToInt32(ValOrDefault(c.row, SchemaTableColumn.NumericPrecision, 0)),
							Scale = Convert.ToInt32(ValOrDefault(c.row, SchemaTableColumn.NumericScale, 0))
						}).ToList());
			}

			return table;
		}

		/// <summary>
		/// Substitutes the fallback when the cell holds DBNull, so optional metadata columns such
		/// as decimal_digits become 0 or "" instead of failing the cast.
		/// </summary>
		private static object ValOrDefault(DataRow row, string colName, object value) => row.IsNull(colName) ? value : row[colName];
	}
}
