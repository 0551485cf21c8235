/*
 * Stores settings in a plain INI file as sections of key/value strings. Typed accessors for
 * integers, packed colours, Base64 byte arrays and pipe-separated lists are layered over the
 * string get and set. The file on disk is the only state: every call reloads it through LoadIni,
 * and every write rewrites it in full through SaveIni. Comments and blank lines are therefore lost
 * on the first save. Section and key names match regardless of case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GallaRo
{
    public class GACommonIniSettingsManager
    {
        private readonly string _iniFilePath;

        /// <summary>
        /// Creates the folder and an empty file up front so that later loads find a file. A bare
        /// file name has no directory part and skips folder creation.
        /// </summary>
        public GACommonIniSettingsManager(string iniFilePath)
        {
            if (string.IsNullOrWhiteSpace(iniFilePath))
                throw new ArgumentException("INI file path cannot be null or empty.", nameof(iniFilePath));

            _iniFilePath = iniFilePath;

            // Ensure the containing folder exists
            string directory = Path.GetDirectoryName(_iniFilePath);
            if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Ensure file exists (create if not exists)
            if (!File.Exists(_iniFilePath))
            {
                File.WriteAllText(_iniFilePath, "", Encoding.UTF8);
            }
        }

        public void DeleteValue(string sectionName, string keyName)
        {
            try
            {
                var sections = LoadIni();
                if (sections.TryGetValue(sectionName, out var keys))
                {
                    // Nothing is written when the section or key is absent. Exceptions, including
                    // I/O failures, are only printed to the console, so the caller cannot tell
                    // whether the delete happened.
                    if (keys.Remove(keyName)) // removes the key if it exists
                    {
                        SaveIni(sections);
                        Console.WriteLine($"Value '{keyName}' deleted successfully from section '{sectionName}'.");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error deleting INI value: " + ex.Message);
            }
        }

        public void DeleteSection(string sectionName)
        {
            try
            {
                var sections = LoadIni();
                if (sections.Remove(sectionName))
                {
                    SaveIni(sections);
                    Console.WriteLine($"Section '{sectionName}' deleted successfully.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error deleting INI section: " + ex.Message);
            }
        }

        #region WriteGetProfileString
        /// <summary>
        /// A null value is stored as empty, which the three-argument GetStringValue treats the same
        /// as a missing key.
        /// </summary>
        public void SetStringValue(string sectionName, string keyName, string value)
        {
            var sections = LoadIni();
            if (!sections.ContainsKey(sectionName))
                sections[sectionName] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            sections[sectionName][keyName] = value ?? string.Empty;
            SaveIni(sections);
        }

        /// <summary>
        /// Returns null when the section or key is missing. When the key exists it returns the raw
        /// text, possibly empty and untrimmed, so "Key= 5" yields " 5".
        /// </summary>
        public string GetStringValue(string sectionName, string keyName)
        {
            var sections = LoadIni();
            if (sections.TryGetValue(sectionName, out var keys) &&
                keys.TryGetValue(keyName, out var value))
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// Reads a string value from the INI file.
        /// </summary>
        /// <param name="sectionName">The section name in the INI file (e.g. [Settings])</param>
        /// <param name="keyName">The key name under the section</param>
        /// <param name="defaultValue">Returned if key not found</param>
        /// <returns>The value from INI file or defaultValue if not found</returns>
        public string GetStringValue(string sectionName, string keyName, string defaultValue = null)
        {
            // With only two arguments, this call binds to the exact two-parameter overload rather
            // than back to this one, so there is no recursion.
            string value = GetStringValue(sectionName, keyName);

            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }
        #endregion

        #region SetDwordValue
        public void SetDWordValue(string sectionName, string keyName, int value)
        {
            // INI files don’t have native DWORD type — store as decimal string
            SetStringValue(sectionName, keyName, value.ToString());
        }

        public int? GetDWordValue(string sectionName, string keyName)
        {
            var str = GetStringValue(sectionName, keyName);
            // Missing, empty, non-numeric and out-of-range text all come back as null; leading and
            // trailing spaces are accepted by TryParse.
            if (int.TryParse(str, out int result))
                return result;
            return null;
        }
        #endregion

        #region SetColorValue
        public void SetColorValue(string sectionName, string keyName, int red, int green, int blue, int alpha)
        {
            // Packs the colour as AABBGGRR, with red in the low byte. For example, red 255, green
            // 128, blue 0 and alpha 255 give 0xFF0080FF, which is stored as the signed decimal
            // -16744193. Each component is expected in the range 0–255.
            int argb = (alpha << 24) | (blue << 16) | (green << 8) | red;
            SetDWordValue(sectionName, keyName, argb);
        }

        public (int R, int G, int B, int A) GetColorValue(string sectionName, string keyName)
        {
            int? value = GetDWordValue(sectionName, keyName);
            if (value.HasValue)
            {
                // Unpacks in the same byte order. The & 0xFF masks remove the sign extension that
                // the arithmetic shift adds when alpha is 128 or more.
                int r = value.Value & 0xFF;
                int g = (value.Value >> 8) & 0xFF;
                int b = (value.Value >> 16) & 0xFF;
                int a = (value.Value >> 24) & 0xFF;
                return (r, g, b, a);
            }
            // All -1 marks a missing or unparsable value, since no real component can be negative.
            return (-1, -1, -1, -1);
        }
        #endregion

        #region GetperValue_Binary
        public void SetBinaryValue(string sectionName, string keyName, byte[] value)
        {
            // Null and empty arrays are both stored as an empty string, and both read back as
            // null.
            if (value == null)
            {
                SetStringValue(sectionName, keyName, "");
                return;
            }

            // Convert byte[] to Base64 for safe text storage
            string base64 = Convert.ToBase64String(value);
            SetStringValue(sectionName, keyName, base64);
        }

        public byte[] GetBinaryValue(string sectionName, string keyName)
        {
            string base64 = GetStringValue(sectionName, keyName);
            if (string.IsNullOrWhiteSpace(base64))
                return null;

            try
            {
                // Malformed Base64 reads as null instead of throwing.
                return Convert.FromBase64String(base64);
            }
            catch
            {
                return null;
            }
        }
        #endregion

        #region GetperValue_String
        /// <summary>
        /// Splits on pipes not preceded by a backslash, then turns \| back into |, reversing
        /// SetStringList. For example, a|b\|c reads as ["a", "b|c"].
        /// </summary>
        public List<string> GetStringList(string sectionName, string keyName)
        {
            var str = GetStringValue(sectionName, keyName);
            if (string.IsNullOrWhiteSpace(str))
                return new List<string>();

            // Split on unescaped pipes
            return Regex.Split(str, @"(?<!\\)\|")
                      .Select(x => x.Replace("\\|", "|")) // Handle escaped pipes
                      .ToList();
        }

        public void SetStringList(string sectionName, string keyName, List<string> stringList)
        {
            // A null list, an empty list and a list holding one empty string all store an empty
            // value, which reads back as an empty list.
            if (stringList == null || stringList.Count == 0)
            {
                SetStringValue(sectionName, keyName, "");
                return;
            }

            // Escape pipes and join with '|'
            string joined = string.Join("|", stringList.Select(x => (x ?? "").Replace("|", "\\|")));
            SetStringValue(sectionName, keyName, joined);
        }
        #endregion

        #region Common
        /// <summary>
        /// Lines before any header go into the section named "". A repeated header merges into one
        /// section, and a repeated key keeps its last value. Lines with no '=' or starting with '='
        /// are skipped.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> LoadIni()
        {
            var data = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(_iniFilePath))
                return data;

            string currentSection = "";
            foreach (var line in File.ReadAllLines(_iniFilePath, Encoding.UTF8))
            {
                string trimmed = line.Trim();

                // Skip empty lines or comments
                if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith(";") || trimmed.StartsWith("#"))
                    continue;

                // Section header
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    currentSection = trimmed.Substring(1, trimmed.Length - 2).Trim();
                    if (!data.ContainsKey(currentSection))
                        data[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                else
                {
                    int equalIndex = trimmed.IndexOf('=');
                    if (equalIndex > 0)
                    {
                        string key = trimmed.Substring(0, equalIndex).Trim();
                        string value = trimmed.Substring(equalIndex + 1);

                        if (!data.ContainsKey(currentSection))
                            data[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                        data[currentSection][key] = value;
                    }
                }
            }

            return data;
        }

        /// <summary>
        /// Writes sections in dictionary enumeration order with a blank line after each, and omits
        /// the header for the section named "".
        /// </summary>
        private void SaveIni(Dictionary<string, Dictionary<string, string>> data)
        {
            var sb = new StringBuilder();

            foreach (KeyValuePair<string, Dictionary<string, string>> section in data)
            {
                if (!string.IsNullOrWhiteSpace(section.Key))
                    sb.AppendLine($"[{section.Key}]");
                foreach (KeyValuePair<string, string> entry in section.Value)
                {
                    sb.AppendLine($"{entry.Key}={entry.Value}");
                }
                sb.AppendLine();
            }

            // Replaces the whole file in one call. Encoding.UTF8 writes a byte-order mark, which
            // ReadAllLines with the same encoding strips when reading.
            File.WriteAllText(_iniFilePath, sb.ToString(), Encoding.UTF8);
        }
        #endregion

    }
}
