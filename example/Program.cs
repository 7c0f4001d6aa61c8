// The host's part: builds the connector (its config.json beside the assembly), calls it through
// IConnectorDataReader and prints what comes back.
//   example [command] [--params <json>] [--build <id>] [--since <column>=<value>]
//   commands: tables | schema <table> [sql] | preview <table> [rows] | read <table> | manifest
//   without a command: the tables, then a schema, a preview and the rows of each.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Fenbeno.Connectors.Base;

var options = new Dictionary<string, string>();
var words = new List<string>();
for (var i = 0; i < args.Length; i++)
{
    if (args[i].StartsWith("--") && i + 1 < args.Length) options[args[i].Substring(2)] = args[++i];
    else words.Add(args[i]);
}

ConnectionParameters Parameters()
{
    var parameters = new ConnectionParameters { BuildSessionId = options.GetValueOrDefault("build") };
    if (options.TryGetValue("params", out var json)) parameters.Parameters["ParametersJson"] = json;
    return parameters;
}

// Each step runs on a connector of its own, closed at the end; metadata steps open it first.
T Run<T>(Func<IConnectorDataReader, T> step)
{
    var connector = new Fenbeno.Connectors.RestConnector.RestConnector();
    try { return step(connector); }
    finally { connector.Close(); }
}

T Metadata<T>(Func<IConnectorDataReader, T> step) => Run(c =>
{
    c.OpenMetadata(Parameters());
    return step(c);
});

List<TableSchema> Tables(IConnectorDataReader c)
{
    Console.WriteLine($"Database: {string.Join(", ", c.GetDatabaseNames())}");
    var tables = c.GetAllTablesSchema(null);
    foreach (var table in tables) Console.WriteLine($"Table {table.TableName} (schema {table.SchemaName})");
    return tables;
}

TableSchema Describe(IConnectorDataReader c, string table, string sql)
{
    var schema = c.GetTableSchema(null, table, sql, false);
    Console.WriteLine(schema == null
        ? $"No table {table}"
        : $"Schema of {table}: {string.Join(", ", schema.Columns.Select(col => $"{col.ColumnName} {col.DbType}"))}");
    return schema;
}

int Preview(IConnectorDataReader c, TableSchema schema, int rows)
{
    using var reader = c.GetPreviewData(new Query { Table = schema.TableName, Columns = schema.Columns }, rows);
    Console.WriteLine($"Preview of {schema.TableName}:");
    while (reader.Read()) Console.WriteLine("  " + string.Join(" | ", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
    return 0;
}

void Read(TableSchema schema)
{
    var query = new Query { Table = schema.TableName, Schema = schema.SchemaName, Columns = schema.Columns };
    if (options.TryGetValue("since", out var condition))
    {
        // The host picks the incremental column: <column>=<value>, split at the first '='.
        var parts = condition.Split('=', 2);
        var since = parts[1];
        query.WhereColumn = new WhereColumn
        {
            ColumnName = parts[0], Operator = ComparisonOperator.Greater, ExpectedValueString = since,
            ExpectedValueLong = long.TryParse(since, out var l) ? l : null,
            ExpectedValueDecimal = decimal.TryParse(since, out var d) ? d : null,
            ExpectedValueTimeStamp = DateTime.TryParse(since, out var t) ? t : null
        };
    }

    Run(c =>
    {
        c.OpenQuery(Parameters(), query);
        Console.WriteLine($"Rows of {schema.TableName}: {string.Join(" | ", query.Columns.Select(col => col.ColumnName))}");
        var count = 0;
        while (c.Read())
        {
            Console.WriteLine("  " + string.Join(" | ", c.GetValues()));
            count++;
        }

        Console.WriteLine($"  ({count} rows)");
        return count;
    });
}

var command = words.FirstOrDefault() ?? "all";
var name = words.Skip(1).FirstOrDefault() ?? "";
try
{
    switch (command)
    {
        case "tables": Metadata(Tables); break;
        case "schema": Metadata(c => Describe(c, name, words.Skip(2).FirstOrDefault())); break;
        case "preview": Metadata(c => Describe(c, name, null) is { } schema ? Preview(c, schema, int.Parse(words.Skip(2).FirstOrDefault() ?? "5")) : 0); break;
        case "read":
            if (Metadata(c => Describe(c, name, null)) is { } table) Read(table);
            break;
        case "manifest": Console.WriteLine(Run(c => c.GetManifest())); break;
        case "all":
            // One metadata connection describes and previews every table; each import has its own.
            var schemas = Metadata(c => Tables(c).Select(table =>
            {
                var schema = Describe(c, table.TableName, null);
                Preview(c, schema, 3);
                return schema;
            }).ToList());
            schemas.ForEach(Read);
            break;
        default: Console.Error.WriteLine($"Unknown command {command}"); return 1;
    }
}
catch (Exception ex)
{
    Console.Error.WriteLine($"Error: {ex.GetBaseException().Message}");
    return 1;
}

return 0;
