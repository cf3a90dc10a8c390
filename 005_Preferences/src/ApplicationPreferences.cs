/*
 * Keeps string key/value preferences in memory and mirrors them to a JSON file. The constructor
 * loads the file once. After that, each change rewrites the whole file through Serialize: Set,
 * Remove, Clear, or a defaulted Get that adds a key. A static lock, shared by every instance,
 * serializes file reads and writes. With a null path nothing is loaded or saved.
 */
using System.IO;

using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

namespace Preferences
{
    public class ApplicationPreferences
    {
        /// <summary>
        /// Path of the JSON file; null keeps preferences in memory only.
        /// </summary>
        private string file;
        /// <summary>
        /// Starts empty so a missing file yields no preferences; Deserialize replaces it wholesale
        /// rather than merging.
        /// </summary>
        private Dictionary<string, string> preferences = new Dictionary<string, string>();

        // backends may write to preferences at the same time, so we need a top level
        // lock for all access to preferences file
        static object prefsLock = new object();
        
        public ApplicationPreferences(string file)
        {
            this.file = file;
            // Loads at construction, so values already on disk are available before any call.
            Deserialize();
        }

        public void Serialize()
        {
            if (file != null)
            {
                // Monitor locks are reentrant, so GetPreference and SetPreference can call this
                // while already holding prefsLock without deadlocking.
                lock (prefsLock)
                {
                    // FileMode.OpenOrCreate below does not truncate, so deleting first stops a
                    // shorter JSON body leaving stale bytes of the old one at the end.
                    if (File.Exists(file))
                        File.Delete(file);

                    JsonSerializer serializer = new JsonSerializer
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    };

                    using (FileStream outputFile = new FileStream(file, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                    {
                        using (StreamWriter writer = new StreamWriter(outputFile))
                        {
                            using (JsonTextWriter jsonWriter = new JsonTextWriter(writer))
                            {
                                // Writes the whole dictionary as one JSON object, e.g.
                                // {"theme":"dark"}.
                                serializer.Serialize(jsonWriter, preferences);
                            }
                        }
                    }
                }
            }
        }

        private void Deserialize()
        {
            if (file != null)
            {
                // A missing file keeps whatever dictionary is already held, here the empty
                // initializer.
                if (File.Exists(file))
                {
                    lock (prefsLock)
                    {
                        JsonSerializer serializer = new JsonSerializer
                        {
                            NullValueHandling = NullValueHandling.Ignore
                        };

                        using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                using (JsonTextReader jsonReader = new JsonTextReader(reader))
                                {
                                    Dictionary<string, string> serializedDictionary = serializer.Deserialize<Dictionary<string, string>>(jsonReader);
                                    // A file holding only JSON null deserializes to null, which
                                    // becomes an empty dictionary.
                                    if (serializedDictionary != null)
                                    {
                                        preferences = serializedDictionary;
                                    }
                                    else
                                    {
                                        preferences = new Dictionary<string, string>();
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        public void Clear()
        {
            // Swaps in a new empty dictionary, then saves it so the file holds an empty object.
            preferences = new Dictionary<string, string>();
            Serialize();
        }

        public string GetPreference(string key, string defaultVal)
        {
            lock (prefsLock)
            {
                if (preferences.TryGetValue(key, out string value) == true)
                    return value;
            
                // On a miss the default is stored and saved, so GetPreference("theme", "light")
                // after an earlier GetPreference("theme", "dark") still returns "dark".
                preferences.Add(key, defaultVal);
                Serialize();

                return defaultVal;
            }
        }

        public string GetPreference(string key)
        {
            lock (prefsLock)
            {
                // Unlike the defaulted overload, a miss returns null and writes nothing.
                return preferences.TryGetValue(key, out string value) ? value : null;
            }
        }

        public string[] GetPreferenceKeys()
        {
            // Returns a copied array, so later changes don't alter it.
            return preferences.Keys.ToArray();
        }        

        public void SetPreference(string key, string value)
        {
            lock (prefsLock)
            {
                // Remove then Add acts as an overwrite; Add alone throws on an existing key.
                if (preferences.ContainsKey(key))
                    preferences.Remove(key);
            
                preferences.Add(key, value);
                Serialize();
            }
        }

        public void RemovePreference(string key)
        {
            if (preferences.ContainsKey(key))
                preferences.Remove(key);

            // Saves even when the key was absent.
            Serialize();
        }
    }
}
