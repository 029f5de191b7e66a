// Stand-in for the maker's utility library VZUtils, which can't be had: XML settings files
// and INI reading.
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace VZUtils
{
    /// <summary>
    /// XML serialization of settings objects.
    /// </summary>
    public static class XmlUtil
    {
        /// <summary>
        /// Returns null when the file is missing or cannot be read as the given type.
        /// </summary>
        public static object LoadXml(string path, Type type)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    return new XmlSerializer(type).Deserialize(stream);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes obj over path. The folder is not created here: callers make sure it exists.
        /// A failure returns false, or is thrown when throwOnError is set.
        /// </summary>
        public static bool SaveXml(string path, object obj, bool indent, bool throwOnError)
        {
            try
            {
                var settings = new XmlWriterSettings { Indent = indent };
                using (var writer = XmlWriter.Create(path, settings))
                {
                    new XmlSerializer(obj.GetType()).Serialize(writer, obj);
                }
                return true;
            }
            catch (Exception)
            {
                if (throwOnError)
                {
                    throw;
                }
                return false;
            }
        }
    }

    /// <summary>
    /// Reads values from INI files.
    /// </summary>
    public static class IniConfigHelper
    {
        /// <summary>
        /// The value of key in [section], both matched case-insensitively; defaultValue when the
        /// file, the section or the key is missing.
        /// </summary>
        public static string GetValue(string section, string key, string defaultValue, string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return defaultValue;
                }
                string current = null;
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        current = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    var eq = line.IndexOf('=');
                    if (eq > 0 && string.Equals(current, section, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        return line.Substring(eq + 1).Trim();
                    }
                }
            }
            catch (Exception)
            {
            }
            return defaultValue;
        }
    }
}
