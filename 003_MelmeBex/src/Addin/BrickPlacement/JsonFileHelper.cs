/*
 * Reads and writes JSON settings files through static helpers that share one pattern: make sure
 * the parent folder exists, serialize with indented formatting, and report each step through
 * ErrorLogger with messages taken from StringTable. The writers (SaveJsonIfMissing, SaveJson,
 * SetJsonProperty) log a failure and then rethrow it wrapped with the file path. The readers
 * (ReadJson, LoadJson, FileExists) log it and return null or false instead. SetJsonProperty builds
 * on SaveJson: it loads the whole file as a JObject, changes one key and hands the object to
 * SaveJson for a full rewrite, so it gets that method's folder creation and error wrapping.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using App.Resources;
using Diagnostics2;

namespace Addin.BrickPlacement
{
    /// <summary>
    /// Every member is static and works only on the path it is given, so no set-up or call order is
    /// needed.
    /// </summary>
    public class JsonFileHelper
    {
        /// <summary>
        /// Writes value as indented JSON to path only when no file exists there yet; an existing file
        /// is left untouched and only logged, so values already on disk are kept.
        /// </summary>
        public static void SaveJsonIfMissing<T>(string path, T value)
        {
            try
            {
                // For a bare name such as "settings.json" GetDirectoryName returns an empty
                // string, so no folder is created and the write goes to the current working
                // directory.
                string folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                    ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.PooledString5720() + folder);
                }

                if (!File.Exists(path))
                {
                    string json = JsonConvert.SerializeObject(value, Formatting.Indented);
                    File.WriteAllText(path, json);
                    ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.PooledString5721() + path);
                }
                else
                {
                    ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.PooledString5722() + path);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Each handler logs the original message, then throws a new exception of the same
                // type carrying the path, with the original as inner exception so its stack trace
                // is kept.
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.PooledString5723(), StringTable.PooledString5724() + ex.Message, ex);
                throw new UnauthorizedAccessException(StringTable.PooledString5725() + path, ex);
            }
            catch (DirectoryNotFoundException ex)
            {
                // DirectoryNotFoundException derives from IOException, so this handler must come
                // before the IOException one or it would never be reached.
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.PooledString5723(), StringTable.PooledString5726() + ex.Message, ex);
                throw new DirectoryNotFoundException(StringTable.PooledString5727() + path, ex);
            }
            catch (IOException ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.PooledString5723(), StringTable.PooledString5728() + ex.Message, ex);
                throw new IOException(StringTable.PooledString5729() + path, ex);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.PooledString5723(), StringTable.PooledString5730() + ex.Message, ex);
                // Any other failure, for example from the serializer, is rethrown as
                // InvalidOperationException.
                throw new InvalidOperationException(StringTable.PooledString5731() + ex.Message, ex);
            }
        }
        /// <summary>
        /// Always overwrites path with the serialized value. It has no handler for
        /// DirectoryNotFoundException, so that exception falls into the IOException branch.
        /// </summary>
        public static void SaveJson<T>(string path, T value)
        {
            try
            {
                string folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                    ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.PooledString5720() + folder);
                }

                // Serializing before writing means a serializer failure leaves the existing file
                // as it was.
                string json = JsonConvert.SerializeObject(value, Formatting.Indented);
                File.WriteAllText(path, json);
                ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.PooledString5732() + path);
            }
            catch (UnauthorizedAccessException ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.PooledString5733(), StringTable.PooledString5734() + ex.Message, ex);
                throw new UnauthorizedAccessException(StringTable.PooledString5735() + path, ex);
            }
            catch (IOException ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.PooledString5733(), StringTable.PooledString5736() + ex.Message, ex);
                throw new IOException(StringTable.PooledString5729() + path, ex);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.PooledString5733(), StringTable.PooledString5737() + ex.Message, ex);
                throw new InvalidOperationException(StringTable.PooledString5738() + ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns the value stored under top-level key in file path. It returns null when the file
        /// is missing or blank, holds the literal null, lacks the key, or cannot be read or parsed;
        /// errors are logged rather than thrown.
        /// </summary>
        public static object? ReadJson(string path, string key)
        {
            try
            {
                if (!File.Exists(path))
                {
                    ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.PooledString5739() + path);
                    return null;
                }

                string json = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json))
                {
                    ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.PooledString5740() + path);
                    return null;
                }

                // Deserializing to dynamic yields a Json.NET token (a JObject for an object root),
                // so the indexer below looks up key as a property name; for {"Rows": 4} and key =
                // "Rows" the result is a token wrapping 4 rather than a plain int.
                var result = JsonConvert.DeserializeObject<dynamic>(json);

                if (result == null)
                {
                    ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.PooledString5741());
                    return null;
                }

                var value = result[key];
                // A missing key is only logged; null is still returned by the next statement.
                if (value == null)
                {
                    ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.PooledString5742() + key);
                }

                return value;
            }
            catch (FileNotFoundException ex)
            {
                // This can still happen if the file disappears between the Exists check and the
                // read.
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.PooledString5743(), StringTable.PooledString5739() + ex.Message, ex);
                return null!;
            }
            catch (JsonException ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.PooledString5743(), StringTable.PooledString5744() + ex.Message, ex);
                return null!;
            }
            catch (IOException ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.PooledString5743(), StringTable.PooledString5745() + ex.Message, ex);
                return null!;
            }
            catch (Exception ex)
            {
                // The key is part of this message because the indexer on result is among the calls
                // that can fail in this method.
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.PooledString5743(), StringTable.PooledString5746() + key + StringTable.DecodedString368() + ex.Message, ex);
                return null!;
            }
        }

        /// <summary>
        /// Sets top-level key to value in file path. When the file is missing it is created with just
        /// that key; otherwise the key is replaced or added and all other properties are kept.
        /// </summary>
        public static void SetJsonProperty(string path, string key, object value)
        {
            try
            {
                if (!File.Exists(path))
                {
                    ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.PooledString5747() + path);
                    JObject newRoot = new JObject();
                    // A sequence of strings, such as a List<string>, is stored as a JSON array;
                    // any other value goes through JToken.FromObject, so numbers, bools and
                    // objects keep their JSON types. For value = new[] {"A", "B"} the key gets ["A",
                    // "B"].
                    if (value is IEnumerable<string> && !(value is string))
                    {
                        newRoot[key] = JArray.FromObject(value);
                    }
                    else
                    {
                        newRoot[key] = JToken.FromObject(value);
                    }

                    // SaveJson creates any missing folder. The early return skips the success log
                    // further down; the missing-file message logged above is the only log entry
                    // for this path.
                    SaveJson(path, newRoot);
                    return;
                }

                string json = File.ReadAllText(path);
                // JObject.Parse throws JsonReaderException for empty text, malformed JSON or a
                // root that is not an object, and the JsonException handler rethrows it with the
                // path.
                JObject root = JObject.Parse(json);

                if (value is IEnumerable<string> && !(value is string))
                {
                    root[key] = JArray.FromObject(value);
                }
                else
                {
                    root[key] = JToken.FromObject(value);
                }

                // The whole file is rewritten, so its original formatting is replaced by indented
                // output.
                SaveJson(path, root);
                ErrorLogger.LogException(StringTable.DecodedString268(), string.Format(StringTable.PooledString5748(), key, value));
            }
            catch (JsonException ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.PooledString5749(), StringTable.PooledString5744() + ex.Message, ex);
                throw new JsonException(StringTable.PooledString5750() + path, ex);
            }
            catch (IOException ex)
            {
                // Failures inside SaveJson arrive already wrapped: its IOException lands here and
                // its InvalidOperationException in the last handler, so each is wrapped a second
                // time.
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.PooledString5749(), StringTable.PooledString5751() + ex.Message, ex);
                throw new IOException(StringTable.PooledString5752() + path, ex);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.PooledString5749(), StringTable.PooledString5753() + key + StringTable.DecodedString368() + ex.Message, ex);
                throw new InvalidOperationException(StringTable.PooledString5754() + ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns false instead of throwing; File.Exists itself also reports false for null, empty
        /// or inaccessible paths.
        /// </summary>
        public static bool FileExists(string path)
        {
            try
            {
                return File.Exists(path);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.PooledString5755(), StringTable.PooledString5756() + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Deserializes the whole file path into T0. It returns null when the file is missing or
        /// blank, contains the literal null, or does not fit T0; failures are logged, never thrown.
        /// The class constraint is what makes default mean null here.
        /// </summary>
        public static T0? LoadJson<T0>(string path) where T0 : class
        {
            try
            {
                if (!File.Exists(path))
                {
                    ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.PooledString5739() + path);
                    return default!;
                }

                string json = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json))
                {
                    ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.PooledString5740() + path);
                    return default!;
                }

                // A type mismatch, for example an array where T0 expects an object, raises
                // JsonSerializationException, which is caught by the JsonException handler below.
                return JsonConvert.DeserializeObject<T0>(json);
            }
            catch (JsonException ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.PooledString5757(), StringTable.PooledString5758() + ex.Message, ex);
                return default!;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.PooledString5757(), StringTable.PooledString5759() + ex.Message, ex);
                return default!;
            }
        }
    }
}
