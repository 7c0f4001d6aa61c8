// The host's part: builds the connector (its config.json beside the assembly), calls it through
// IConnectorDataReader and prints what comes back.
//   example [command] [--params <json>] [--build <id>] [--since <value>]
//   commands: tables | schema <table> [sql] | preview <table> [rows] | read <table> | manifest
//   without a command: the tables, then a schema, a preview and the rows of each.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Fenbeno.Connectors.Base;

const string accumulativeColumn = "updated"; // the field the shipped config's Orders table filters on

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

// Each step runs on a connector of its own, closed at the end.
T Run<T>(Func<IConnectorDataReader, T> step)
{
    var connector = new Fenbeno.Connectors.RestConnector.RestConnector();
    try { return step(connector); }
    finally { connector.Close(); }
}

TableSchema Schema(string table, string sql) => Run(c =>
{
    c.OpenMetadata(Parameters());
    return c.GetTableSchema(null, table, sql, false);
});

List<TableSchema> Tables()
{
    var tables = Run(c =>
    {
        c.OpenMetadata(Parameters());
        Console.WriteLine($"Database: {string.Join(", ", c.GetDatabaseNames())}");
        return c.GetAllTablesSchema(null);
    });
    foreach (var table in tables) Console.WriteLine($"Table {table.TableName} (schema {table.SchemaName})");
    return tables;
}

void PrintSchema(string table, string sql)
{
    var schema = Schema(table, sql);
    if (schema == null) { Console.WriteLine($"No table {table}"); return; }
    Console.WriteLine($"Schema of {table}: {string.Join(", ", schema.Columns.Select(c => $"{c.ColumnName} {c.DbType}"))}");
}

void Preview(string table, int rows)
{
    Run(c =>
    {
        c.OpenMetadata(Parameters());
        var columns = c.GetTableSchema(null, table, null, false).Columns;
        using var reader = c.GetPreviewData(new Query { Table = table, Columns = columns }, rows);
        Console.WriteLine($"Preview of {table}:");
        while (reader.Read()) Console.WriteLine("  " + string.Join(" | ", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
        return 0;
    });
}

void Read(string table)
{
    var schema = Schema(table, null);
    var query = new Query { Table = table, Schema = schema.SchemaName, Columns = schema.Columns };
    if (options.TryGetValue("since", out var since))
    {
        var column = query.Columns.FirstOrDefault(c => c.ColumnName == accumulativeColumn)?.ColumnName ?? accumulativeColumn;
        query.WhereColumn = new WhereColumn
        {
            ColumnName = column, Operator = ComparisonOperator.Greater, ExpectedValueString = since,
            ExpectedValueLong = long.TryParse(since, out var l) ? l : null,
            ExpectedValueDecimal = decimal.TryParse(since, out var d) ? d : null,
            ExpectedValueTimeStamp = DateTime.TryParse(since, out var t) ? t : null
        };
    }

    Run(c =>
    {
        c.OpenQuery(Parameters(), query);
        Console.WriteLine($"Rows of {table}: {string.Join(" | ", query.Columns.Select(col => col.ColumnName))}");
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
        case "tables": Tables(); break;
        case "schema": PrintSchema(name, words.Skip(2).FirstOrDefault()); break;
        case "preview": Preview(name, int.Parse(words.Skip(2).FirstOrDefault() ?? "5")); break;
        case "read": Read(name); break;
        case "manifest": Console.WriteLine(Run(c => c.GetManifest())); break;
        case "all":
            foreach (var table in Tables())
            {
                PrintSchema(table.TableName, null);
                Preview(table.TableName, 3);
                Read(table.TableName);
            }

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
