/*
 * Keeps the first document of a YAML file as a static mapping root, which each
 * LoadYamlConfiguration call replaces. Lookups use colon-separated paths walked down through
 * nested mappings from that root. Before any load the root is empty, so every lookup misses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using YamlDotNet.RepresentationModel;

namespace Dorrevio.Net.Utility
{
    /// <summary>
    /// The service's YAML configuration: sections of scalars and lists, read by path.
    /// </summary>
    public static class YamlConfManager
    {
        private static YamlMappingNode mRoot = new YamlMappingNode();

        public static void LoadYamlConfiguration(string path)
        {
            var stream = new YamlStream();
            using (var reader = new StreamReader(path))
                stream.Load(reader);
            // An empty file, or a root that is not a mapping, resets to an empty mapping; a read
            // that fails throws before this line and keeps the old root.
            mRoot = stream.Documents.Count > 0 && stream.Documents[0].RootNode is YamlMappingNode m ? m : new YamlMappingNode();
        }

        private static YamlNode Find(string path)
        {
            YamlNode node = mRoot;
            foreach (var part in path.Split(':'))
            {
                // Returns null at a missing key or at a node that is not a mapping partway down;
                // for example, a scalar at "a" stops the path "a:b".
                if (!(node is YamlMappingNode map) || !map.Children.TryGetValue(new YamlScalarNode(part), out node))
                    return null;
            }
            return node;
        }

        public static string GetScalarValue(string section, string key) => Get(section + ":" + key);

        public static string Get(string path, string defaultValue = null)
        {
            return Find(path) is YamlScalarNode s ? s.Value : defaultValue;
        }

        public static List<string> GetList(string section, string key)
        {
            // Items of the sequence that are not scalars are skipped.
            return Find(section + ":" + key) is YamlSequenceNode seq
                ? seq.Children.OfType<YamlScalarNode>().Select(n => n.Value).ToList()
                : new List<string>();
        }
    }
}
