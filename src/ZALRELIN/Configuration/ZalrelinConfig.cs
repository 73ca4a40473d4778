using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZALRELIN.Configuration
{
    /// <summary>
    /// The settings, read from one plain key=value file: the file that ZALRELIN_CONFIG names, else
    /// zalrelin.config beside the program. Relative paths in it are taken from the file's folder.
    /// </summary>
    public static class ZalrelinConfig
    {
        private static AppConfig appConfig;

        public static AppConfig AppConfig
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("ZALRELIN_CONFIG");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zalrelin.config");
                path = Path.GetFullPath(path);
                AppConfig config = appConfig;
                if (config == null || config.FilePath != path)
                    appConfig = config = new AppConfig(path);
                return config;
            }
        }
    }

    public class AppConfig
    {
        private readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();

        internal AppConfig(string path)
        {
            FilePath = path;
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0 && !line.TrimStart().StartsWith("#"))
                        values.Add(new KeyValuePair<string, string>(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
                }
            }
            Drivers = new DriversConfig(this);
        }

        internal string FilePath { get; private set; }

        public DriversConfig Drivers { get; private set; }

        /// <summary>The Android Debug Bridge program.</summary>
        public string AdbPath
        {
            get { return GetProgram("AdbPath"); }
        }

        internal string Get(string key)
        {
            lock (values)
                return values.Where(v => string.Equals(v.Key, key, StringComparison.OrdinalIgnoreCase)).Select(v => v.Value).FirstOrDefault() ?? string.Empty;
        }

        internal string GetPath(string key)
        {
            string value = Get(key);
            if (value.Length == 0 || Path.IsPathRooted(value))
                return value;
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(FilePath), value));
        }

        /// <summary>A program's path; a bare name is left for PATH to find.</summary>
        internal string GetProgram(string key)
        {
            return Get(key).Contains("/") ? GetPath(key) : Get(key);
        }

        /// <summary>Sets a value, or removes it when value is null, and writes the file back.</summary>
        internal void Set(string key, string value)
        {
            lock (values)
            {
                int index = values.FindIndex(v => string.Equals(v.Key, key, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                    values.RemoveAt(index);
                if (value != null)
                    values.Insert(index >= 0 ? index : values.Count, new KeyValuePair<string, string>(key, value));
                File.WriteAllLines(FilePath, values.Select(v => v.Key + "=" + v.Value));
            }
        }
    }
}
