// Stand-in for the REST API that the shipped config.json reads: serves the records of the data
// files beside it on 127.0.0.1, and prints each request line and its Authorization header to stderr.
//   GET /customers?page=N&size=M       a page of customers and the link to the next one
//   GET /orders?updated_since=T        the orders updated after T (all when T is empty)
//   GET /orders/{id}/lines             the lines of one order
//   GET /products, /products/{id}/reviews   the same, for a bearer token only
// Usage: rest-source [port] (5080 by default).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var dataDir = Path.Combine(AppContext.BaseDirectory, "data");
JsonArray Load(string name) => JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, name + ".json"))).AsArray();
JsonNode Without(JsonNode record, string field)
{
    var copy = record.DeepClone().AsObject();
    copy.Remove(field);
    return copy;
}

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.Error.WriteLine($"rest-source stand-in listening on 127.0.0.1:{port}");

while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    var response = context.Response;
    var authorization = request.Headers["Authorization"];
    Console.Error.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} Authorization: {authorization ?? "-"}");

    var parts = request.Url.AbsolutePath.Trim('/').Split('/');
    var status = 200;
    JsonNode body;
    JsonNode Find(JsonArray records) => records.FirstOrDefault(r => r["id"].ToString() == parts[1]);
    switch (parts[0])
    {
        case "customers" when parts.Length == 1:
        {
            var customers = Load("customers");
            var size = int.TryParse(request.QueryString["size"], out var s) && s > 0 ? s : 3;
            var page = int.TryParse(request.QueryString["page"], out var p) && p > 0 ? p : 1;
            var next = page * size < customers.Count ? $"{request.Url.GetLeftPart(UriPartial.Path)}?page={page + 1}&size={size}" : null;
            body = new JsonObject { ["data"] = new JsonArray(customers.Skip((page - 1) * size).Take(size).Select(c => c.DeepClone()).ToArray()), ["next"] = next };
            break;
        }
        case "orders" when parts.Length == 1:
        {
            var since = request.QueryString["updated_since"] ?? "";
            var orders = Load("orders").Where(o => string.CompareOrdinal(o["updated"].ToString(), since) > 0);
            body = new JsonObject { ["orders"] = new JsonArray(orders.Select(o => Without(o, "lines")).ToArray()) };
            break;
        }
        case "orders" when parts.Length == 3 && parts[2] == "lines" && Find(Load("orders")) is JsonNode order:
            body = new JsonObject { ["lines"] = order["lines"].DeepClone() };
            break;
        case "products" when authorization == null || !authorization.StartsWith("Bearer ") || authorization.Length <= 7:
            status = 401;
            body = new JsonObject { ["error"] = "a bearer token is required" };
            break;
        case "products" when parts.Length == 1:
            body = new JsonObject { ["products"] = new JsonArray(Load("products").Select(p => Without(p, "reviews")).ToArray()) };
            break;
        case "products" when parts.Length == 3 && parts[2] == "reviews" && Find(Load("products")) is JsonNode product:
            body = new JsonObject { ["reviews"] = product["reviews"].DeepClone() };
            break;
        default:
            status = 404;
            body = new JsonObject { ["error"] = "not found" };
            break;
    }

    response.StatusCode = status;
    response.ContentType = "application/json";
    var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
    response.OutputStream.Write(bytes, 0, bytes.Length);
    response.Close();
}
