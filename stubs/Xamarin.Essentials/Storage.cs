// Stand-in for Xamarin.Essentials (the served package is a reference assembly whose device members
// throw off the phone): Preferences, SecureStorage and FileSystem.
// Host feed: set FileSystem.AppDataDirectory (and CacheDirectory) before the app starts. Preferences
// and SecureStorage live in preferences.json and securestorage.json in that folder, so they last
// across starts; changing the folder switches to the files there. SecureStorage is not encrypted here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    /// <summary>App folders; the host may set them.</summary>
    public static class FileSystem
    {
        private static string _appDataDirectory;
        private static string _cacheDirectory;

        /// <summary>Folder for the app's own files (created on first use).</summary>
        public static string AppDataDirectory
        {
            get => Ensure(_appDataDirectory ??= Path.Combine(DefaultRoot(), "data"));
            set => _appDataDirectory = value;
        }

        /// <summary>Folder for files the app may lose (created on first use).</summary>
        public static string CacheDirectory
        {
            get => Ensure(_cacheDirectory ??= Path.Combine(DefaultRoot(), "cache"));
            set => _cacheDirectory = value;
        }

        private static string DefaultRoot()
        {
            string name = Assembly.GetEntryAssembly()?.GetName().Name ?? "app";
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), name);
        }

        private static string Ensure(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>Key/value settings kept in the app data folder.</summary>
    public static class Preferences
    {
        private static readonly KeyStore _store = new KeyStore("preferences.json");
        private static readonly CultureInfo _inv = CultureInfo.InvariantCulture;

        /// <summary>Removes every key.</summary>
        public static void Clear() => _store.Clear();

        /// <summary>Reads a string.</summary>
        public static string Get(string key, string defaultValue) => _store.Get(key) ?? defaultValue;

        /// <summary>Reads a bool.</summary>
        public static bool Get(string key, bool defaultValue) => bool.TryParse(_store.Get(key), out bool v) ? v : defaultValue;

        /// <summary>Reads an int.</summary>
        public static int Get(string key, int defaultValue) => int.TryParse(_store.Get(key), NumberStyles.Integer, _inv, out int v) ? v : defaultValue;

        /// <summary>Reads a DateTime (kind kept).</summary>
        public static DateTime Get(string key, DateTime defaultValue) =>
            DateTime.TryParse(_store.Get(key), _inv, DateTimeStyles.RoundtripKind, out DateTime v) ? v : defaultValue;

        /// <summary>Stores a string; null removes the key.</summary>
        public static void Set(string key, string value) => _store.Set(key, value);

        /// <summary>Stores a bool.</summary>
        public static void Set(string key, bool value) => _store.Set(key, value.ToString());

        /// <summary>Stores an int.</summary>
        public static void Set(string key, int value) => _store.Set(key, value.ToString(_inv));

        /// <summary>Stores a DateTime.</summary>
        public static void Set(string key, DateTime value) => _store.Set(key, value.ToString("o", _inv));
    }

    /// <summary>Secret key/value store (a plain file here).</summary>
    public static class SecureStorage
    {
        private static readonly KeyStore _store = new KeyStore("securestorage.json");

        /// <summary>Reads a value, null when none.</summary>
        public static Task<string> GetAsync(string key) => Task.FromResult(_store.Get(key));

        /// <summary>Stores a value.</summary>
        public static Task SetAsync(string key, string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            _store.Set(key, value);
            return Task.CompletedTask;
        }

        /// <summary>Removes a value; true when it was there.</summary>
        public static bool Remove(string key) => _store.Remove(key);
    }

    /// <summary>String pairs in a JSON file under FileSystem.AppDataDirectory, written on each change.</summary>
    internal sealed class KeyStore
    {
        private readonly string _fileName;
        private readonly object _lock = new object();
        private Dictionary<string, string> _values;
        private string _path;

        public KeyStore(string fileName)
        {
            _fileName = fileName;
        }

        public string Get(string key)
        {
            lock (_lock)
            {
                return Load().TryGetValue(key, out string v) ? v : null;
            }
        }

        public void Set(string key, string value)
        {
            lock (_lock)
            {
                if (value == null)
                {
                    Load().Remove(key);
                }
                else
                {
                    Load()[key] = value;
                }
                Save();
            }
        }

        public bool Remove(string key)
        {
            lock (_lock)
            {
                bool removed = Load().Remove(key);
                Save();
                return removed;
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                Load().Clear();
                Save();
            }
        }

        private Dictionary<string, string> Load()
        {
            string path = Path.Combine(FileSystem.AppDataDirectory, _fileName);
            if (_values == null || path != _path)
            {
                _path = path;
                _values = null;
                if (File.Exists(path))
                {
                    try
                    {
                        _values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
                    }
                    catch (JsonException)
                    {
                        // A damaged file starts over empty.
                    }
                }
                _values ??= new Dictionary<string, string>();
            }
            return _values;
        }

        private void Save()
        {
            string temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_values));
            File.Move(temp, _path, true);
        }
    }
}
