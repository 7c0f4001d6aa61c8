using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Fenbeno.Connectors.RestConnector.Configuration;

namespace Fenbeno.Connectors.RestConnector
{
    /// <summary>
    /// Reads the connector's JSON configuration, marks every section with its ConfigPath and hands
    /// out the proxied copy, whose getters resolve placeholders on every read.
    /// </summary>
    public class ConfigParser
    {
        public RestConfig RestConfig { get; }

        /// <summary>
        /// The file's text as written, placeholders unresolved.
        /// </summary>
        internal string RawText { get; }

        /// <param name="path">the configuration file</param>
        /// <param name="dynamicCodeGeneration">whether Json.NET may generate code while it reads</param>
        public ConfigParser(string path, bool dynamicCodeGeneration)
        {
            ReflectionContractResolver.TrySetDynamicGeneration(dynamicCodeGeneration);
            RawText = File.ReadAllText(path);
            var config = JsonConvert.DeserializeObject<RestConfig>(RawText, new JsonSerializerSettings { ContractResolver = new DefaultValuesResolver() });

            foreach (var table in config.Tables ?? new ActionConfig[0])
            {
                SetPaths(table, $"Tables.{table.Name}");
            }

            if (config.Credentials?.Auth != null)
            {
                SetPaths(config.Credentials.Auth, "Credentials.Auth");
            }

            RestConfig = config.GenerateProxy();
        }

        private static void SetPaths(ActionConfig action, string path)
        {
            action.ConfigPath = path;
            if (action.PagingConfig != null)
            {
                action.PagingConfig.ConfigPath = $"{path}.PagingConfig";
                SetPath(action.PagingConfig.BodyConfiguration, $"{path}.PagingConfig.BodyConfig");
            }

            SetPath(action.BodyConfiguration, $"{path}.BodyConfig");
            SetPath(action.AccumulativeSettings, $"{path}.AccumulativeSettings");

            var transformation = action.Transformation;
            if (transformation == null)
            {
                return;
            }

            transformation.ConfigPath = $"{path}.Transformation";
            foreach (var linkedTable in transformation.LinkedTables ?? new LinkedTable[0])
            {
                linkedTable.ConfigPath = $"{path}.Transformation.LinkedTables.{linkedTable.Name}";
            }
        }

        /// <summary>
        /// Every object starts with the values of its DefaultValue attributes, so a property that
        /// the file leaves out, or sets to its default (which Json.NET then skips), has that value.
        /// </summary>
        private sealed class DefaultValuesResolver : DefaultContractResolver
        {
            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var contract = base.CreateObjectContract(objectType);
                var create = contract.DefaultCreator;
                var defaults = contract.Properties.Where(p => p.DefaultValue != null && p.Writable).ToList();
                if (create != null && defaults.Count > 0)
                {
                    contract.DefaultCreator = () =>
                    {
                        var instance = create();
                        defaults.ForEach(p => p.ValueProvider.SetValue(instance, p.DefaultValue));
                        return instance;
                    };
                }

                return contract;
            }
        }

        private static void SetPath(IDefaultSection section, string path)
        {
            if (section != null)
            {
                section.ConfigPath = path;
            }
        }
    }
}
