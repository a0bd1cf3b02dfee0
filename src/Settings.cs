/*
 * Keeps preferences in memory as a string dictionary, loaded once from a key=value text file under
 * the local application data folder. The whole file is written back only when Save is called. Set
 * changes only memory, so a change is lost unless Save follows it.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FenviVio
{
    // Preferencias como texto «clave=valor», en la carpeta local de la aplicación.
    internal static class Settings
    {
        private static Dictionary<string, string> _values;

        private static string FilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "FenviVio", "ajustes.txt");
            }
        }

        /// <summary>Read from the file on first use; a missing or unreadable file gives no values.</summary>
        private static Dictionary<string, string> Values
        {
            get
            {
                if (_values != null) return _values;
                _values = new Dictionary<string, string>();
                try
                {
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        int eq = line.IndexOf('=');
                        // Splits at the first '=', so a value may itself contain '='. Lines with
                        // no '=' or an empty key are skipped, and a repeated key keeps its last
                        // value.
                        if (eq > 0) _values[line.Substring(0, eq)] = line.Substring(eq + 1);
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                return _values;
            }
        }

        public static string Get(string key, string def)
        {
            return Values.TryGetValue(key, out string v) ? v : def;
        }

        public static void Set(string key, string value)
        {
            // A null value is stored as empty text.
            Values[key] = value ?? "";
        }

        public static void Save()
        {
            // Creates the folder if needed, then rewrites the whole file from the dictionary;
            // unlike reading, errors here reach the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            var lines = new List<string>();
            foreach (var kv in Values) lines.Add(kv.Key + "=" + kv.Value);
            File.WriteAllLines(FilePath, lines);
        }
    }
}
