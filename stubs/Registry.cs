// Stand-in for the Windows registry (Microsoft.Win32) off Windows: the installer's csproj compiles it
// in only when not building on Windows. Each hive is one JSON file, ~/.registry/HKEY_CURRENT_USER.json
// and HKEY_LOCAL_MACHINE.json: an object from key path (backslashes, below the hive) to an object of
// that key's values (strings; numbers for DWORDs). Key paths and value names ignore case, as on
// Windows. The file is read on each call and written on each change, so a run can be seeded and read
// back by hand.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.Win32
{
    public static class Registry
    {
        public static readonly RegistryKey CurrentUser = new RegistryKey("HKEY_CURRENT_USER", "");
        public static readonly RegistryKey LocalMachine = new RegistryKey("HKEY_LOCAL_MACHINE", "");
    }

    /// <summary>
    /// Only three kinds exist in this stub, with the same numbers as in .NET, which also has kinds
    /// such as Binary, MultiString and QWord.
    /// </summary>
    public enum RegistryValueKind { String = 1, ExpandString = 2, DWord = 4 }

    public sealed class RegistryKey : IDisposable
    {
        static readonly JsonNodeOptions IgnoreCase = new JsonNodeOptions { PropertyNameCaseInsensitive = true };
        readonly string hive;
        readonly string path;

        internal RegistryKey(string hive, string path)
        {
            this.hive = hive;
            this.path = path;
        }

        public string Name => path == "" ? hive : hive + "\\" + path;

        public RegistryKey OpenSubKey(string name) => OpenSubKey(name, false);

        /// <summary>
        /// The writable flag is ignored here, so a key opened read-only can still be changed; in
        /// .NET, SetValue on such a key throws UnauthorizedAccessException.
        /// </summary>
        public RegistryKey OpenSubKey(string name, bool writable)
        {
            string sub = SubPath(name);
            return KeysAt(Load(), sub).Any() ? new RegistryKey(hive, sub) : null;
        }

        public RegistryKey CreateSubKey(string name)
        {
            string sub = SubPath(name);
            var root = Load();
            if (!KeysAt(root, sub).Any())
            {
                root[sub] = new JsonObject();
                Save(root);
            }
            return new RegistryKey(hive, sub);
        }

        public string[] GetSubKeyNames()
        {
            string prefix = path == "" ? "" : path + "\\";
            return KeysAt(Load(), path)
                .Where(key => key.Length > prefix.Length)
                .Select(key => key.Substring(prefix.Length).Split('\\')[0])
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        public object GetValue(string name)
        {
            var value = (Load()[path] as JsonObject)?[name];
            if (value == null) return null;
            return value.GetValueKind() == JsonValueKind.Number ? value.GetValue<int>() : value.GetValue<string>();
        }

        public void SetValue(string name, object value) =>
            SetValue(name, value, value is int ? RegistryValueKind.DWord : RegistryValueKind.String);

        public void SetValue(string name, object value, RegistryValueKind valueKind)
        {
            var root = Load();
            if (root[path] is not JsonObject values)
                root[path] = values = new JsonObject(IgnoreCase);
            values[name] = valueKind == RegistryValueKind.DWord
                ? JsonValue.Create(Convert.ToInt32(value))
                : JsonValue.Create(value.ToString());
            Save(root);
        }

        public void DeleteValue(string name, bool throwOnMissingValue)
        {
            var root = Load();
            if ((root[path] as JsonObject)?.Remove(name) == true)
                Save(root);
            else if (throwOnMissingValue)
                throw new ArgumentException($"No value named {name} in {Name}.");
        }

        public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
        {
            var root = Load();
            var keys = KeysAt(root, SubPath(subkey)).ToList();
            if (keys.Count == 0)
            {
                if (throwOnMissingSubKey)
                    throw new ArgumentException($"No subkey {subkey} in {Name}.");
                return;
            }
            foreach (var key in keys)
                root.Remove(key);
            Save(root);
        }

        /// <summary>
        /// Does nothing in this stub, while .NET closes the key's handle; here each call reopens
        /// the hive file anyway.
        /// </summary>
        public void Dispose() { }

        string SubPath(string name)
        {
            name = name.Trim('\\');
            return path == "" ? name : path + "\\" + name;
        }

        // The key paths in the file that are this key or lie below it.
        static IEnumerable<string> KeysAt(JsonObject root, string key) =>
            root.Select(entry => entry.Key).Where(name =>
                key == "" ||
                string.Equals(name, key, StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith(key + "\\", StringComparison.OrdinalIgnoreCase));

        string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".registry", hive + ".json");

        JsonObject Load() => File.Exists(FilePath)
            ? JsonNode.Parse(File.ReadAllText(FilePath), IgnoreCase).AsObject()
            : new JsonObject(IgnoreCase);

        void Save(JsonObject root)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, root.ToJsonString(new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            }));
        }
    }
}
