/*
 * Keeps Raven's settings in one JSON file under the application-data folder and serializes
 * in-process access to it. Each public call takes SettingsLock, loads the whole file into a
 * JObject, changes it, and writes the whole object back, so the Unsafe helpers must only run while
 * that lock is held. Plain string settings such as the token are top-level keys matched
 * case-insensitively, while user preferences are stored as one UserSettingsV2 object under a
 * single key; a file that holds the older separate top-level preference keys instead is migrated
 * into that object on first read and the old keys are removed. Writes go through a temporary file
 * that then takes the real file's place.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Services
{
    /// <summary>
    /// Manages persisted Raven settings stored on disk.
    /// </summary>
    public class TokenManager
    {
        /// <summary>
        /// Key under which the whole UserSettingsV2 object is stored as a nested JSON object.
        /// </summary>
        private const string UserSettingsStorageKey = "UserSettingsV2";
        /// <summary>
        /// Resolves to Raven\settings.json inside the current user's application-data folder, e.g.
        /// under %APPDATA% on Windows.
        /// </summary>
        private static readonly string DefaultSettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Raven",
            "settings.json");
        /// <summary>
        /// Top-level keys of the older preference layout. They are read only when no stored
        /// UserSettingsV2 object is usable, and every one of them is removed whenever user settings
        /// are persisted. "SelectedSubgroups" here feeds SelectedSubgroupIds.
        /// </summary>
        private static readonly string[] LegacyUserSettingsKeys =
        {
            "CustomInstructions",
            "SelectedSubgroups",
            "SelectedProfileId",
            "SelectedProfileTitle",
            "AutoProfile",
            "ModelMode",
            "AllowScriptComponents"
        };
        /// <summary>
        /// Serializes load-modify-save cycles between threads of this process; it does not
        /// coordinate with other processes writing the same file.
        /// </summary>
        private static readonly object SettingsLock = new object();

        /// <summary>
        /// When non-blank, every read and write uses this path instead of the default; null or
        /// whitespace means the default path.
        /// </summary>
        private static string _settingsPathOverride;

        private static string SettingsPath
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_settingsPathOverride))
                    return _settingsPathOverride;

                return DefaultSettingsPath;
            }
        }

        /// <summary>
        /// SettingsPath reads the override on each access, so the new path takes effect on the next
        /// call.
        /// </summary>
        internal static void SetSettingsPathOverrideForTesting(string settingsPath)
        {
            _settingsPathOverride = settingsPath;
        }

        internal static void ClearSettingsPathOverrideForTesting()
        {
            _settingsPathOverride = null;
        }

        /// <summary>
        /// Load the entire settings JSON. Must call under lock.
        /// </summary>
        private static JObject LoadSettingsUnsafe()
        {
            // A missing file and a whitespace-only file both give an empty object. Malformed JSON
            // is logged and also gives an empty object, so a following save replaces the
            // unparseable content with the new object. Any other read error is rethrown.
            try
            {
                if (File.Exists(SettingsPath))
                {
                    string json = File.ReadAllText(SettingsPath);
                    if (string.IsNullOrWhiteSpace(json))
                    {
                        Log.Debug("Settings file is empty, creating new JObject.");
                        return new JObject();
                    }

                    return JObject.Parse(json);
                }
            }
            catch (JsonReaderException jsonEx)
            {
                Log.Error($"Error parsing settings file at \"{SettingsPath}\": {jsonEx.Message}. Returning new JObject.");
            }
            catch (Exception ex)
            {
                // A file that exists but cannot be read now is not an empty one: the failure goes
                // to the caller, so no save writes an empty object over the stored settings.
                Log.Error($"Error reading settings file at \"{SettingsPath}\": {ex.Message}");
                throw;
            }

            return new JObject();
        }

        /// <summary>
        /// Save the settings JSON back to disk. Must call under lock.
        /// </summary>
        private static void SaveSettingsUnsafe(JObject settings)
        {
            try
            {
                // Creates the Raven folder so the first save on a fresh machine can write the
                // file.
                string directory = Path.GetDirectoryName(SettingsPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                string json = settings.ToString(Formatting.Indented);
                string tempPath = SettingsPath + ".tmp";
                // The full content goes to a sibling ".tmp" file first; the real file is touched
                // only after this write completes, so a failed write leaves the existing settings
                // unchanged.
                File.WriteAllText(tempPath, json);

                try
                {
                    if (File.Exists(SettingsPath))
                    {
                        // The null argument means no backup copy is kept. File.Move is used when
                        // no settings file exists yet, since Replace needs an existing
                        // destination.
                        File.Replace(tempPath, SettingsPath, null);
                    }
                    else
                    {
                        File.Move(tempPath, SettingsPath);
                    }
                }
                catch (PlatformNotSupportedException)
                {
                    // Only these two exception types use the delete-and-move fallback; any other
                    // failure reaches the outer catch and is rethrown.
                    ReplaceSettingsFileFallback(tempPath);
                }
                catch (UnauthorizedAccessException)
                {
                    ReplaceSettingsFileFallback(tempPath);
                }
                finally
                {
                    // Removes a leftover temp file after a failed replace or move; after a success
                    // the temp name no longer exists, so nothing is deleted.
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error writing settings file at \"{SettingsPath}\": {ex.Message}");
                // The error is rethrown after logging, so a failed save reaches the caller, as a
                // failed read does.
                throw;
            }
        }

        /// <summary>
        /// Unlike File.Replace this takes two steps, so between the delete and the move no settings
        /// file exists at the target path.
        /// </summary>
        private static void ReplaceSettingsFileFallback(string tempPath)
        {
            if (File.Exists(SettingsPath))
                File.Delete(SettingsPath);

            File.Move(tempPath, SettingsPath);
        }

        private static void SetProperty(JObject settings, string key, JToken value)
        {
            // An existing key is matched regardless of case and overwritten in place, so "token"
            // and "Token" never end up as two properties; a new key keeps the spelling given.
            var existing = settings.Properties()
                .FirstOrDefault(p => string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                existing.Value = value;
            else
                settings[key] = value;
        }

        private static bool RemoveProperty(JObject settings, string key)
        {
            // Removes only the first property whose name matches case-insensitively, and reports
            // false when none does.
            var existing = settings.Properties()
                .FirstOrDefault(p => string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
                return false;

            existing.Remove();
            return true;
        }

        private static string ReadLegacyString(JObject settings, string key)
        {
            // Missing keys, JSON null and non-string values all read as empty; a number such as 5
            // stored here also gives "".
            if (!settings.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var token) ||
                token.Type == JTokenType.Null)
            {
                return string.Empty;
            }

            return token.Type == JTokenType.String ? token.ToString() : string.Empty;
        }

        /// <summary>
        /// Accepts the list either as a JSON array or as a string holding a serialized array, e.g.
        /// the string ["a"," b"] gives {"a","b"}. Other token types, blank strings and unparseable
        /// strings give an empty array.
        /// </summary>
        private static string[] ReadLegacyStringArray(JObject settings, string key)
        {
            if (!settings.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var token) ||
                token.Type == JTokenType.Null)
            {
                return Array.Empty<string>();
            }

            if (token.Type == JTokenType.Array)
                return NormalizeStringArray(token.Values<string>());

            if (token.Type != JTokenType.String)
                return Array.Empty<string>();

            string raw = token.ToString();
            if (string.IsNullOrWhiteSpace(raw))
                return Array.Empty<string>();

            try
            {
                return NormalizeStringArray(JsonConvert.DeserializeObject<string[]>(raw));
            }
            catch (JsonException ex)
            {
                Log.Error($"Error parsing legacy subgroup setting '{key}': {ex.Message}");
                return Array.Empty<string>();
            }
        }

        private static bool ReadLegacyBool(JObject settings, string key, bool defaultValue)
        {
            string raw = ReadLegacyString(settings, key);
            if (string.IsNullOrWhiteSpace(raw))
                return defaultValue;

            // Any non-empty value other than "false" in any case counts as true, so "no" or "0"
            // read as true.
            return !string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeModelMode(string value)
        {
            // Only "reasoning", in any case, is kept; every other value, including null and empty,
            // becomes "fast".
            return string.Equals(value, "reasoning", StringComparison.OrdinalIgnoreCase)
                ? "reasoning"
                : "fast";
        }

        private static string NormalizeString(string value)
        {
            return value ?? string.Empty;
        }

        private static string NormalizeNullableString(string value)
        {
            // Blank values become null rather than empty, so an unselected profile is stored as
            // null; other values are trimmed.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private static string[] NormalizeStringArray(System.Collections.Generic.IEnumerable<string> values)
        {
            if (values == null)
                return Array.Empty<string>();

            // Blanks are dropped and the rest trimmed before de-duplication, which is
            // case-sensitive: " a", "a", "", "A" gives "a" and "A".
            return values
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// Builds a new object instead of editing the argument; a null argument is replaced by a
        /// fresh UserSettingsV2 and normalized from there. The two booleans are copied unchanged.
        /// </summary>
        private static UserSettingsV2 NormalizeUserSettings(UserSettingsV2 userSettings)
        {
            if (userSettings == null)
                userSettings = new UserSettingsV2();

            return new UserSettingsV2
            {
                CustomInstructions = NormalizeString(userSettings.CustomInstructions),
                SelectedSubgroupIds = NormalizeStringArray(userSettings.SelectedSubgroupIds),
                SelectedProfileId = NormalizeNullableString(userSettings.SelectedProfileId),
                SelectedProfileTitle = NormalizeNullableString(userSettings.SelectedProfileTitle),
                AutoProfile = userSettings.AutoProfile,
                ModelMode = NormalizeModelMode(userSettings.ModelMode),
                AllowScriptComponents = userSettings.AllowScriptComponents
            };
        }

        private static UserSettingsV2 TryReadStoredUserSettings(JObject settings)
        {
            // A missing key, a JSON null and a parse failure return null, which sends the caller
            // to the legacy keys. The object may be stored inline or as a JSON string holding it;
            // a token of any other type, such as a number, yields normalized defaults rather than
            // null.
            if (!settings.TryGetValue(UserSettingsStorageKey, StringComparison.OrdinalIgnoreCase, out var token) ||
                token.Type == JTokenType.Null)
            {
                return null;
            }

            try
            {
                UserSettingsV2 stored = token.Type switch
                {
                    JTokenType.Object => token.ToObject<UserSettingsV2>(),
                    JTokenType.String => JsonConvert.DeserializeObject<UserSettingsV2>(token.ToString()),
                    _ => null
                };
                return NormalizeUserSettings(stored);
            }
            catch (Exception ex)
            {
                Log.Error($"Error parsing '{UserSettingsStorageKey}' from settings file: {ex.Message}");
                return null;
            }
        }

        private static UserSettingsV2 ReadUserSettingsV2Unsafe(JObject settings, out bool migratedFromLegacy)
        {
            UserSettingsV2 stored = TryReadStoredUserSettings(settings);
            if (stored != null)
            {
                migratedFromLegacy = false;
                return stored;
            }

            // Also reached when the file has none of the legacy keys, for instance a new file; the
            // result is then the defaults (AutoProfile and AllowScriptComponents true, ModelMode
            // "fast"), and the flag still asks the caller to write them.
            migratedFromLegacy = true;

            return NormalizeUserSettings(new UserSettingsV2
            {
                CustomInstructions = ReadLegacyString(settings, "CustomInstructions"),
                SelectedSubgroupIds = ReadLegacyStringArray(settings, "SelectedSubgroups"),
                SelectedProfileId = NormalizeNullableString(ReadLegacyString(settings, "SelectedProfileId")),
                SelectedProfileTitle = NormalizeNullableString(ReadLegacyString(settings, "SelectedProfileTitle")),
                AutoProfile = ReadLegacyBool(settings, "AutoProfile", defaultValue: true),
                ModelMode = ReadLegacyString(settings, "ModelMode"),
                AllowScriptComponents = ReadLegacyBool(settings, "AllowScriptComponents", defaultValue: true)
            });
        }

        private static void PersistUserSettingsV2Unsafe(JObject settings, UserSettingsV2 userSettings)
        {
            // Removing every legacy key before storing the object means the next read finds the
            // object and does not migrate again.
            foreach (string legacyKey in LegacyUserSettingsKeys)
                RemoveProperty(settings, legacyKey);

            SetProperty(settings, UserSettingsStorageKey, JToken.FromObject(userSettings));
            SaveSettingsUnsafe(settings);
        }

        /// <summary>
        /// Get a string setting from the JSON. Returns string.Empty if missing.
        /// </summary>
        public static string GetSetting(string key)
        {
            lock (SettingsLock)
            {
                var settings = LoadSettingsUnsafe();
                // Only string values are returned; a number or boolean stored under the key reads
                // as empty.
                if (settings.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var tok) && tok.Type == JTokenType.String)
                    return tok.ToString();
                return string.Empty;
            }
        }

        /// <summary>
        /// Set a string setting in the JSON. Creates or overwrites the key.
        /// </summary>
        public static void SetSetting(string key, string value)
        {
            lock (SettingsLock)
            {
                var settings = LoadSettingsUnsafe();
                // A null value is stored as an empty string, never as JSON null.
                SetProperty(settings, key, NormalizeString(value));
                SaveSettingsUnsafe(settings);
            }
        }

        public static UserSettingsV2 GetUserSettingsV2()
        {
            lock (SettingsLock)
            {
                var settings = LoadSettingsUnsafe();
                // The first read of a file without a stored object writes the migrated result
                // back, so this getter can throw a write error from SaveSettingsUnsafe.
                UserSettingsV2 userSettings = ReadUserSettingsV2Unsafe(settings, out bool migratedFromLegacy);
                if (migratedFromLegacy)
                    PersistUserSettingsV2Unsafe(settings, userSettings);

                return userSettings;
            }
        }

        public static void SetUserSettingsV2(UserSettingsV2 userSettings)
        {
            lock (SettingsLock)
            {
                var settings = LoadSettingsUnsafe();
                // Normalizing before storing means what is written matches what a later
                // GetUserSettingsV2 returns.
                PersistUserSettingsV2Unsafe(settings, NormalizeUserSettings(userSettings));
            }
        }

        /// <summary>
        /// Convenience wrapper for the existing "Token" setting.
        /// </summary>
        public static string GetToken()
        {
            // The lookup is case-insensitive, so a stored "token" key is found as well.
            return GetSetting("Token");
        }

        /// <summary>
        /// Convenience wrapper to set the existing "Token" setting.
        /// </summary>
        public static void SetToken(string token)
        {
            SetSetting("Token", token);
        }
    }
}
