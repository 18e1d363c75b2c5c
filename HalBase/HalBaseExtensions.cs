using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Threading;
using NorlaZa;

namespace FenviLin
{
    /// <summary>
    /// The HAL's small helpers: config flags, text search, the cancel semaphores, log dumps.
    /// </summary>
    internal static class HalBaseExtensions
    {
        /// <summary>
        /// A configuration flag is on for "1", "yes", "y" or "true" (any case); anything else,
        /// null included, is off.
        /// </summary>
        public static bool IsSet(this string value)
        {
            var text = value?.Trim();
            return text == "1" || string.Equals(text, "yes", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(text, "y", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// string.Contains with a comparison, which .NET Framework lacks.
        /// </summary>
        public static bool Contains(this string text, string value, StringComparison comparison)
        {
            return text.IndexOf(value, comparison) >= 0;
        }

        /// <summary>
        /// Gives back the one slot of a semaphore created with a count of one.
        /// </summary>
        public static void ReleaseOne(this Semaphore semaphore)
        {
            semaphore.Release(1);
        }

        /// <summary>
        /// The bytes right-aligned in length bytes, the rest filled with padding: {0x12}
        /// .PadLeft(0, 3) is {0, 0, 0x12}. Data as long as length or longer is returned as it is.
        /// </summary>
        public static byte[] PadLeft(this byte[] data, byte padding, int length)
        {
            if (data.Length >= length)
                return data;
            var padded = Enumerable.Repeat(padding, length).ToArray();
            Array.Copy(data, 0, padded, length - data.Length, data.Length);
            return padded;
        }
    }

    /// <summary>
    /// Object dumps for the log: ParsePropsToString on one line, ReflectProperties one property a
    /// line.
    /// </summary>
    internal static class LoggerExtensions
    {
        public static string ParsePropsToString(this object obj)
        {
            if (obj == null)
                return "null";
            if (obj is IDictionary dictionary)
                return "{" + string.Join("; ", dictionary.Keys.Cast<object>().Select(key => $"{key}: '{dictionary[key]}'")) + "}";
            return "{" + string.Join("; ", GetValues(obj).Select(p => $"{p.Item1}: '{p.Item2}'")) + "}";
        }

        public static string ReflectProperties(this object obj)
        {
            return obj == null ? "null" : string.Join(Environment.NewLine, GetValues(obj).Select(p => $"    {p.Item1} = {p.Item2}"));
        }

        private static Tuple<string, object>[] GetValues(object obj)
        {
            var type = obj.GetType();
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0)
                .Select(p => Tuple.Create(p.Name, p.GetValue(obj, null)))
                .Concat(type.GetFields(BindingFlags.Public | BindingFlags.Instance).Select(f => Tuple.Create(f.Name, f.GetValue(obj))))
                .ToArray();
        }
    }

    /// <summary>
    /// The gateway's transaction reply (public fields) as the host's DeviceTransactionReply:
    /// each field goes to the reply property of the same name.
    /// </summary>
    internal static class Conversion
    {
        public static DeviceTransactionReply ToDeviceTransactionReply(object gatewayReply)
        {
            var reply = new DeviceTransactionReply();
            foreach (var field in gatewayReply.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                var property = typeof(DeviceTransactionReply).GetProperty(field.Name);
                if (property != null && property.CanWrite && property.PropertyType == field.FieldType)
                    property.SetValue(reply, field.GetValue(gatewayReply), null);
            }
            return reply;
        }
    }
}
