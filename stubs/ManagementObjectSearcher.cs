// Stand-in for WMI (System.Management), which works only on Windows. It serves the instances of
// each WMI class from the JSON file named by the environment variable WMI_DATA: an object of class
// names, each a list of instances, each an object of property values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace System.Management {
    public class ManagementObjectSearcher {
        private readonly string table;

        public ManagementObjectSearcher(string scope, string query) {
            // "SELECT Field FROM Table": the class is the word after FROM.
            string[] words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            table = words[Array.FindIndex(words, w => w.Equals("FROM", StringComparison.OrdinalIgnoreCase)) + 1];
        }

        public IEnumerable<ManagementObject> Get() {
            string file = Environment.GetEnvironmentVariable("WMI_DATA");
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) yield break;
            var options = new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip };
            var data = JsonSerializer.Deserialize<Dictionary<string, List<Dictionary<string, JsonElement>>>>(File.ReadAllText(file), options);
            if (!data.TryGetValue(table, out var instances)) yield break;
            foreach (var properties in instances)
                yield return new ManagementObject(properties);
        }
    }

    public class ManagementObject {
        private readonly Dictionary<string, JsonElement> properties;

        internal ManagementObject(Dictionary<string, JsonElement> properties) {
            this.properties = properties;
        }

        // The property's value, or null where the instance has none.
        public object this[string name] {
            get {
                if (!properties.TryGetValue(name, out var value) || value.ValueKind == JsonValueKind.Null) return null;
                return value.ToString();
            }
        }
    }
}
