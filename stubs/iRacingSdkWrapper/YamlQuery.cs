// Stands in for the SDK wrapper's query over the simulator's YAML, parsed with YamlDotNet.
using System;
using System.IO;
using System.Linq;
using YamlDotNet.RepresentationModel;

namespace iRacingSdkWrapper
{
    public class YamlQuery
    {
        private readonly YamlNode node;

        public YamlQuery(string yaml)
        {
            var stream = new YamlStream();
            stream.Load(new StringReader(yaml));
            this.node = stream.Documents.FirstOrDefault()?.RootNode;
        }

        private YamlQuery(YamlNode node)
        {
            this.node = node;
        }

        public YamlQuery this[string key] => new YamlQuery(Child(this.node, key) ?? throw new YamlQueryException("No key " + key));

        public YamlQuery this[string key, object value] =>
            new YamlQuery((this.node as YamlSequenceNode)?.Children.FirstOrDefault(item => value != null && (Child(item, key) as YamlScalarNode)?.Value == value.ToString())
                ?? throw new YamlQueryException("No item whose " + key + " is " + value));

        public string Value => (this.node as YamlScalarNode)?.Value ?? throw new YamlQueryException("No value");

        private static YamlNode Child(YamlNode node, string key)
        {
            return node is YamlMappingNode mapping && mapping.Children.TryGetValue(new YamlScalarNode(key), out var child) ? child : null;
        }

        public class YamlQueryException : Exception
        {
            public YamlQueryException(string message)
                : base(message)
            {
            }
        }
    }
}
