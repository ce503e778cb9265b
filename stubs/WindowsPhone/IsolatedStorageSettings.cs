// Stand-in for the phone app's settings store (System.IO.IsolatedStorage.IsolatedStorageSettings):
// Save writes the values with their types to a file beside the program, read back on the next start.
using System.Collections.Generic;
using System.Text.Json;

namespace System.IO.IsolatedStorage
{
    /// <summary>
    /// Only the indexer, a non-generic TryGetValue and Save exist, where the phone class is a full
    /// dictionary with a generic TryGetValue&lt;T&gt;. Values are read back typed by their saved
    /// type name.
    /// </summary>
    public class IsolatedStorageSettings
    {
        private static readonly string FilePath = Path.Combine(AppContext.BaseDirectory, "IsolatedStorageSettings.json");

        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        private IsolatedStorageSettings()
        {
            if (!File.Exists(FilePath))
                return;
            Dictionary<string, KeyValuePair<string, JsonElement>> saved = JsonSerializer.Deserialize<Dictionary<string, KeyValuePair<string, JsonElement>>>(File.ReadAllText(FilePath));
            foreach (KeyValuePair<string, KeyValuePair<string, JsonElement>> entry in saved)
                values[entry.Key] = entry.Value.Value.Deserialize(Type.GetType(entry.Value.Key));
        }

        public static IsolatedStorageSettings ApplicationSettings { get; } = new IsolatedStorageSettings();

        public object this[string key]
        {
            get { lock (values) return values[key]; }
            set { lock (values) values[key] = value; }
        }

        public bool TryGetValue(string key, out object value)
        {
            lock (values)
                return values.TryGetValue(key, out value);
        }

        public void Save()
        {
            lock (values)
            {
                Dictionary<string, KeyValuePair<string, object>> saved = new Dictionary<string, KeyValuePair<string, object>>();
                foreach (KeyValuePair<string, object> entry in values)
                    saved[entry.Key] = new KeyValuePair<string, object>(entry.Value.GetType().FullName, entry.Value);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(saved));
            }
        }
    }
}
