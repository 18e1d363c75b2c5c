/*
 * Builds error replies for device connections and reads lists and lookups from numbered INI keys.
 * GetDictionary enumerates keys from one section, then uses each key as the prefix for a numbered
 * value list in another section, mapping every value back to its key.
 */
using System;
using System.Collections.Generic;

namespace ObteVex
{
    internal static class ConnectReply
    {
        /// <summary>
        /// Make and model are set only when non-empty.
        /// </summary>
        public static NorlaZa.DeviceConnectReply Error(string message, string deviceMake = null, string deviceModel = null)
        {
            var reply = new NorlaZa.DeviceConnectReply
            {
                response = "Error",
                responsecode = "2",
                description = message
            };
            if (!string.IsNullOrEmpty(deviceMake)) reply.deviceMake = deviceMake;
            if (!string.IsNullOrEmpty(deviceModel)) reply.deviceModel = deviceModel;
            return reply;
        }
    }

    internal static class Extensions
    {
        public static bool TryConvertToEnum<T>(this int value, out T enumValue) where T:struct
        {
            // Scans the defined members in order; if none equals value, returns false with
            // default(T).
            foreach (T defined in Enum.GetValues(typeof(T)))
            {
                if ((int)(object)defined == value)
                {
                    enumValue = defined;
                    return true;
                }
            }
            enumValue = default(T);
            return false;
        }

        public static IEnumerable<string> GetEnumeration(this TalsaNex.IniFile ini, string section, string keyPrefix)
        {
            if (ini == null) yield break;
            int itemNumber = 1;
            while (true)
            {
                // Reads prefix1, prefix2 and so on, stopping at the first empty value, so with
                // Item1, Item2 and Item4 only two are returned.
                string value = ini.GetProfileString(section, keyPrefix + (itemNumber++), "");
                if (value.Length > 0) yield return value;
                else yield break;
            }
        }

        public static Dictionary<string, string> GetDictionary(this TalsaNex.IniFile ini, string keysSection, string valuesSection, string keysKeyPrefix)
        {
            var results = new Dictionary<string, string>();
            if (ini == null) return results;
            foreach (string key in GetEnumeration(ini, keysSection, keysKeyPrefix))
                foreach (string value in GetEnumeration(ini, valuesSection, key))
                    results[value] = key;
            return results;
        }
    }
}
