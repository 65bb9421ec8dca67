// Stand-in for the Nini configuration library, which no registry serves here: the INI source and
// config members the control calls, written from its callers. Nini.Ini reads and writes the file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Nini.Ini;

namespace Nini.Ini
{
    // "[Section]" lines open a section; "key = value" lines fill it in file order; ';' and '#' comment.
    public class IniDocument
    {
        public readonly List<KeyValuePair<string, List<KeyValuePair<string, string>>>> Sections =
            new List<KeyValuePair<string, List<KeyValuePair<string, string>>>>();

        public void Load(string fileName)
        {
            List<KeyValuePair<string, string>> current = null;
            foreach (string raw in File.ReadAllLines(fileName))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
                if (line[0] == '[' && line.EndsWith("]"))
                    Sections.Add(new KeyValuePair<string, List<KeyValuePair<string, string>>>(line.Substring(1, line.Length - 2).Trim(), current = new List<KeyValuePair<string, string>>()));
                else if (current != null && line.IndexOf('=') > 0)
                    current.Add(new KeyValuePair<string, string>(line.Substring(0, line.IndexOf('=')).Trim(), line.Substring(line.IndexOf('=') + 1).Trim()));
                else
                    throw new IOException("Bad INI line: " + raw);
            }
        }

        /// <summary>
        /// Comments and blank lines skipped by Load are not kept, so saving a loaded file drops
        /// them; Nini's IniDocument keeps comments when it writes the file.
        /// </summary>
        public void Save(string fileName) =>
            File.WriteAllLines(fileName, Sections.SelectMany(s => new[] { "[" + s.Key + "]" }.Concat(s.Value.Select(kv => kv.Key + " = " + kv.Value))));
    }
}

namespace Nini.Config
{
    public interface IConfig
    {
        string Name { get; }
        string Get(string key);
        int GetInt(string key);
        bool GetBoolean(string key);
        string[] GetKeys();
        void Set(string key, object value);
    }

    public interface IConfigSource
    {
        ConfigCollection Configs { get; }
        IConfig AddConfig(string name);
    }

    public class ConfigCollection
    {
        readonly List<IConfig> configs = new List<IConfig>();
        public IConfig this[string name] => configs.FirstOrDefault(c => c.Name == name);
        internal void Add(IConfig c) => configs.Add(c);
    }

    public class IniConfigSource : IConfigSource
    {
        readonly IniDocument document = new IniDocument();

        public IniConfigSource() { }

        public IniConfigSource(string fileName)
        {
            document.Load(fileName);
            foreach (var s in document.Sections) Configs.Add(new IniConfig(s.Key, s.Value));
        }

        public ConfigCollection Configs { get; } = new ConfigCollection();

        public IConfig AddConfig(string name)
        {
            var keys = new List<KeyValuePair<string, string>>();
            document.Sections.Add(new KeyValuePair<string, List<KeyValuePair<string, string>>>(name, keys));
            IConfig c = new IniConfig(name, keys);
            Configs.Add(c);
            return c;
        }

        public void Save(string fileName) => document.Save(fileName);
    }

    class IniConfig : IConfig
    {
        readonly List<KeyValuePair<string, string>> keys;

        public IniConfig(string name, List<KeyValuePair<string, string>> keys) { Name = name; this.keys = keys; }

        public string Name { get; }

        public string Get(string key) => keys.Where(k => k.Key == key).Select(k => k.Value).FirstOrDefault();

        public int GetInt(string key) => int.Parse(Get(key) ?? throw new ArgumentException("Missing key " + key));

        public bool GetBoolean(string key) => bool.Parse(Get(key) ?? throw new ArgumentException("Missing key " + key));

        public string[] GetKeys() => keys.Select(k => k.Key).ToArray();

        public void Set(string key, object value)
        {
            int i = keys.FindIndex(k => k.Key == key);
            var kv = new KeyValuePair<string, string>(key, value?.ToString() ?? "");
            if (i < 0) keys.Add(kv); else keys[i] = kv;
        }
    }
}
