using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace ObviRio
{
    /// <summary>
    /// Maps the public properties of the request and reply objects to and from XML elements of the
    /// same names (names matched ignoring case when read).
    /// </summary>
    public static class XmlExtensions
    {
        /// <summary>
        /// One element per property whose value differs from the one in defaults; a dictionary
        /// (industry_specifics) gives one element per entry.
        /// </summary>
        public static IEnumerable<XElement> GetNonDefaultPropsElements<T>(this T obj, T defaults)
        {
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                var value = property.GetValue(obj);
                if (value is IDictionary dictionary)
                {
                    foreach (DictionaryEntry entry in dictionary)
                        yield return new XElement(entry.Key.ToString(), entry.Value);
                }
                else if (value != null && !value.Equals(property.GetValue(defaults)))
                {
                    yield return new XElement(property.Name, value);
                }
            }
        }

        /// <summary>
        /// The root element of xml, or null when it is not well-formed XML.
        /// </summary>
        public static XElement ParseXml(this string xml)
        {
            try
            {
                return string.IsNullOrWhiteSpace(xml) ? null : XElement.Parse(xml);
            }
            catch (System.Xml.XmlException)
            {
                return null;
            }
        }

        /// <summary>
        /// Sets each writable property named like a child element of element. A child that holds
        /// elements of its own is given as its XML (e.g. datablock), else as its text.
        /// </summary>
        public static T SetObjectValues<T>(this T obj, XElement element)
        {
            var properties = typeof(T).GetProperties().Where(p => p.CanWrite).ToArray();
            foreach (var child in element.Elements())
            {
                var property = properties.FirstOrDefault(p => string.Equals(p.Name, child.Name.LocalName, StringComparison.OrdinalIgnoreCase));
                if (property == null)
                    continue;
                var text = child.HasElements ? child.ToString(SaveOptions.DisableFormatting) : child.Value;
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                if (type == typeof(string))
                    property.SetValue(obj, text);
                else if (type.IsPrimitive)
                    property.SetValue(obj, Convert.ChangeType(text, type));
            }
            return obj;
        }

        /// <summary>
        /// A new TOut holding the values of the properties of source with the same names (ignoring
        /// case) and types.
        /// </summary>
        public static TOut ConvertPropertiesTo<TOut, TIn>(this TIn source) where TOut : new()
        {
            var result = new TOut();
            var targets = typeof(TOut).GetProperties().Where(p => p.CanWrite).ToArray();
            foreach (var property in typeof(TIn).GetProperties().Where(p => p.CanRead))
            {
                var target = targets.FirstOrDefault(p => string.Equals(p.Name, property.Name, StringComparison.OrdinalIgnoreCase)
                                                         && p.PropertyType.IsAssignableFrom(property.PropertyType));
                target?.SetValue(result, property.GetValue(source));
            }
            return result;
        }
    }
}
