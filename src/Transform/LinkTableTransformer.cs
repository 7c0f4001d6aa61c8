/*
 * Attaches a child table to a parent document under the linked table's name. The data comes from
 * an inline JSON array reference or from a child REST request whose path has the parent's linking
 * field value substituted in. That request reuses the parent action's settings, and a callback
 * writes its results back into the parent.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using Fenbeno.Connectors.Base.Logging;
using Fenbeno.Connectors.RestConnector.Configuration;
using System;
using System.Threading.Tasks;

namespace Fenbeno.Connectors.RestConnector.Transform
{
	public class LinkTableTransformer : ITransformer
	{
		private static readonly IConnectorLog log = ConnectorLogManager.GetLogger(typeof(LinkTableTransformer).FullName);
		private readonly LinkedTable linkedTableConfig;
		private readonly ActionConfig baseActionConfig;

		public LinkTableTransformer(LinkedTable linkedTableConfig, ActionConfig baseActionConfig)
		{
			this.baseActionConfig = baseActionConfig;
			this.linkedTableConfig = linkedTableConfig;
		}

		public async Task<BsonDocument> Transform(BsonDocument token)
		{
			if (token == null)
			{
				throw new ArgumentNullException("token");
			}

			log.Debug($"Linked table: parent table {baseActionConfig.Name} , child table : {linkedTableConfig.Name}, field = {linkedTableConfig.FieldId} .");
			// The parent is registered in the current execution context, if there is one, under
			// its config path before any child data is fetched.
			RestExecutionContext.Current?.AddCurrentDocToContext(baseActionConfig.ConfigPath, token);
			string newTableName = linkedTableConfig.Name;
			string linkedTableReference = linkedTableConfig.LinkedTableReference;
			if (!string.IsNullOrWhiteSpace(linkedTableReference))
			{
				log.Debug($"Linked table: parent table {baseActionConfig.Name} , child table : {linkedTableConfig.Name}, applying referenced table .");
				// An inline reference wins: its JSON text is read as an array and stored directly,
				// and no request is made.
				var linkedTableData = BsonSerializer.Deserialize<BsonArray>(linkedTableReference);
				token[newTableName] = linkedTableData;
				log.Debug($"Linked table: parent table {baseActionConfig.Name} , child table : {linkedTableConfig.Name} succeeded .");
				return token;
			}
			var fieldId = linkedTableConfig.FieldId;
			if (fieldId == null) return token;
			// A parent that lacks this field gets null and is returned unlinked.
			var linkedIdValue = token.GetValue(fieldId, null);
			if (linkedIdValue == null) return token;
			// Example: path "/users/{id}/orders", field id and value 42 give "/users/42/orders".
			var path = BuildTablePath(linkedTableConfig.LinkedTablePath, fieldId, linkedIdValue.ToString());
			var dataPath = linkedTableConfig.LinkedTableDataPath;

			// Without a data path no child request is made and the document is returned unlinked.
			if (string.IsNullOrWhiteSpace(dataPath)) return token;

			var restRequestHandler = new RestRequestHandler(LinkedTableConfig(baseActionConfig, path, newTableName, dataPath), true)
			{
				OnNewData = (name, data) =>
				{
					// The callback writes into the captured parent document; a null result keeps
					// any existing value, and each non-null delivery overwrites the previous one.
					if (data != null) token[newTableName] = data;
					return Task.FromResult(0);
				}
			};

			// The child action is capped at the context's maximum document count, or int.MaxValue
			// with no context; the parent is returned only after the action completes.
			await restRequestHandler.ExecuteActionAsync(RestExecutionContext.Current?.MaxDocs ?? int.MaxValue, default);
			return token;
		}

		private static string BuildTablePath(string tablePath, string fieldId, string linkedIdValue)
		{
			return tablePath.Replace("{" + fieldId + "}", linkedIdValue);
		}

		private static ActionConfig LinkedTableConfig(ActionConfig baseConfig, string path, string newTableName, string dataPath)
		{
			// Example: config path "Actions.Users" and table "Orders" give
			// "Actions.Users.Transformation.LinkedTables.Orders"; every other setting except name,
			// path and data path is copied.
			var configPath = $"{baseConfig.ConfigPath}.Transformation.LinkedTables.{newTableName}";
			return new ActionConfig
			{
				Name = newTableName,
				ConfigPath = configPath,
				Base = baseConfig.Base,
				Method = baseConfig.Method,
				Timeout = baseConfig.Timeout,
				AccumulativeSettings = baseConfig.AccumulativeSettings,
				Headers = baseConfig.Headers,
				QueryParameters = baseConfig.QueryParameters,
				ArrayQueryParameters = baseConfig.ArrayQueryParameters,
				PostParameters = baseConfig.PostParameters,
				ArrayPostParameters = baseConfig.ArrayPostParameters,
				Body = baseConfig.Body,
				BodyConfiguration = baseConfig.BodyConfiguration,
				BodyXml = baseConfig.BodyXml,
				BodyParameters = baseConfig.BodyParameters,
				Path = path,
				ResponseFormat = baseConfig.ResponseFormat,
				AllowDuplicateElementNames = baseConfig.AllowDuplicateElementNames,
				ValidateJsonPropertyName = baseConfig.ValidateJsonPropertyName,
				DataPath = dataPath
			};
		}
	}
}
