/*
 * Converts objects with reflection in three ways: an enum value to its Description text, an
 * object's properties to and from a flat string dictionary, and an object graph into an XElement
 * tree. Serialize names a root element after the type and passes each public field and property
 * value to SerializeSetValue. SerializeSetValue picks a branch from the declared type and calls
 * back into Serialize for nested objects and complex collection items. UnmangleGenericName turns
 * generic type names into element-safe text. All members are static and share no state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Reflection;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NorlaZa
{
    public class Converters
    {
        /// <summary>
        /// Finds the enum member named by the value's ToString text and returns the first
        /// DescriptionAttribute on it. A value that matches no single defined member, or a member
        /// without the attribute, makes an index lookup below throw.
        /// </summary>
        public static string FromEnumToString(Object enumValue)
        {
            Type
                type = enumValue.GetType();
            // For an undefined value such as (MyEnum)99, ToString yields "99", so GetMember
            // returns an empty array and memInfo[0] throws.
            MemberInfo[] memInfo = type.GetMember(enumValue.ToString());
            Object[] attributes = memInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);
            string descriptionText = ((DescriptionAttribute) attributes[0]).Description;

            return descriptionText;
        }

        /// <summary>
        /// Builds one entry per property reported by GetRuntimeProperties. A nested string
        /// dictionary property is merged in key by key instead of being stored under its own name.
        /// A null property value throws at GetType. A key that appears twice, for example a
        /// property "Name" and an inner dictionary key "Name", makes Add throw.
        /// </summary>
        public static Dictionary<string, string> FromObjectToDictionary(Object obj)
        {
            Dictionary<string, string>
                dict = new Dictionary<string, string>();

            var
                properties = obj.GetType().GetRuntimeProperties();
            Object
                p2Object;
            foreach (var
                prop in properties)
            {
                p2Object = prop.GetValue(obj, null);
                // The generic dictionary's type name is "Dictionary`2", so any dictionary type
                // passes this test, but the cast below only succeeds for Dictionary<string,
                // string>.
                if (p2Object.GetType().Name.StartsWith("Dictionary"))
                {
                    Dictionary<string, string>
                        propDict = (Dictionary<string, string>) prop.GetValue(obj, null);
                    foreach (string
                        key in propDict.Keys)
                        dict.Add(key, propDict[key]);
                }
                else
                {
                    string
                        val = p2Object.ToString();

                    // Values are stored as ToString text under the exact property name; an int
                    // property Age of 42 becomes "Age" -> "42".
                    dict.Add(prop.Name, val);
                }
            }

            return dict;
        }

        /// <summary>
        /// Fills the given object from the dictionary in two passes and returns the same instance.
        /// The first pass finds a dictionary-valued property to hold leftover keys. The second pass
        /// matches each key to a property name, ignoring case.
        /// </summary>
        public static Object FromDictionaryToObject(Dictionary<string, string> dict, Object result)
        {
            Dictionary<string, string>
                extDict = null;
            IEnumerable<PropertyInfo>
                properties = result.GetType().GetRuntimeProperties();
            PropertyInfo
                propertyInfo;
            Object
                resProp;
            foreach (var
                xprop in properties)
            {
                propertyInfo = xprop;
                resProp = propertyInfo.GetValue(result, null);
                // The test uses the runtime type of the current value, so every property read
                // before a dictionary is found must be non-null, or GetType throws.
                if (resProp.GetType().Name.StartsWith("Dictionary"))
                {
                    extDict = (Dictionary<string, string>) propertyInfo.GetValue(result, null);
                    // Only the first dictionary-valued property receives keys that match no
                    // property.
                    break;
                }
            }
            foreach (
                string
                    key in dict.Keys)
            {
                bool
                    found = false;
                // Lowercasing both sides lets key "AGE" match property "Age".
                string
                    keycmp = key.ToLower();
                string
                    val = dict[key];
                foreach (var
                    xprop in properties)
                {
                    propertyInfo = xprop;
                    if (keycmp == propertyInfo.Name.ToLower())
                    {
                        resProp = propertyInfo.GetValue(result, null);
                        // The branch is chosen from the property's current value, not its declared
                        // type; only Int32 and String values are written.
                        if (resProp.GetType().Name.ToLower() == "int32")
                        {
                            int
                                resVal;
                            // A failed parse leaves resVal at 0, so "abc" sets the property to 0.
                            Int32.TryParse(val, out resVal);
                            propertyInfo.SetValue(result, resVal);
                        }
                        else if (resProp.GetType().Name.ToLower() == "string")
                            propertyInfo.SetValue(result, val);
                        // A key counts as found even when the property is neither int nor string,
                        // so such keys are dropped rather than sent to extDict.
                        found = true;
                        break;
                    }
                }
                // With no dictionary property, unmatched keys are discarded; an unmatched key
                // already present in extDict makes Add throw.
                if (!found && extDict != null)
                {
                    extDict.Add(key, val);
                }
            }

            return result;
        }

        /// <summary>
        /// Produces an element named after the object's type with a TypeCategory attribute. A
        /// non-string collection is written as items directly under the root. Any other object gets
        /// one child per public field and property, each carrying a Type attribute and its
        /// serialized value.
        /// </summary>
        public static XElement Serialize(Object obj)
        {
            Type
                myType = obj.GetType();
            XElement
                root = null;

            if (myType.IsGenericType)
            {
                // For a List<int> the type name "List`1" becomes "ListOfInt32", since a backtick
                // cannot appear in an XML name.
                root = new XElement(UnmangleGenericName(myType.Name, myType.GenericTypeArguments));
            }
            else
            {
                root = new XElement((XName) myType.Name);
            }

            if (myType.IsClass)
                root.SetAttributeValue("TypeCategory", "refereceType");
            else root.SetAttributeValue("TypeCategory", "valueType");

            //special treatment for iEnumarable types
            if (myType.GetInterface("IEnumerable") != null && !myType.Name.Equals("String"))
            {
                // Collection roots get Item children and a Count attribute but none of the
                // collection's own members.
                SerializeSetValue(root, myType, obj);
                return root;
            }

            // GetMembers also returns methods, constructors and events; the switch ignores every
            // kind except fields and properties.
            var
                members = myType.GetMembers(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);

            XElement
                element = null;
            foreach (MemberInfo
                member in members)
            {
                switch (member.MemberType)
                {
                    case MemberTypes.Field:
                        // Compiler-generated fields are auto-property backing fields; skipping
                        // them keeps each value from being written twice, once as field and once
                        // as property.
                        if (((FieldInfo) member).GetCustomAttribute(typeof(CompilerGeneratedAttribute)) != null)
                            break;
                        // A static field holding an instance of the same type would make Serialize
                        // visit that field again on every nested call, recursing without end.
                        if (((FieldInfo) member).IsStatic && ((FieldInfo) member).FieldType == myType)
                            break;
                        element = new XElement(((FieldInfo) member).Name);

                        // An array of nullables reports the name "Nullable`1[]"; the helper cuts
                        // the name at the backtick, so "[]" is appended again.
                        if (((FieldInfo) member).FieldType.Name.Equals("Nullable`1[]"))
                            element.SetAttributeValue("Type",
                                UnmangleGenericName(((FieldInfo) member).FieldType.Name,
                                    ((FieldInfo) member).FieldType.GetGenericArguments()) + "[]");
                        else if (((FieldInfo) member).FieldType.IsGenericType)
                            element.SetAttributeValue("Type",
                                UnmangleGenericName(((FieldInfo) member).FieldType.Name,
                                    ((FieldInfo) member).FieldType.GenericTypeArguments));
                        else element.SetAttributeValue("Type", ((FieldInfo) member).FieldType.Name);

                        SerializeSetValue(element, ((FieldInfo) member).FieldType, ((FieldInfo) member).GetValue(obj));
                        root.Add(element);
                        break;
                    case MemberTypes.Property:
                        // A static property returning the declaring type is skipped for the same
                        // endless-recursion reason as static fields.
                        if (((PropertyInfo) member).GetMethod != null && ((PropertyInfo) member).GetMethod.IsStatic
                            && ((PropertyInfo) member).PropertyType == myType)
                            break;
                        element = new XElement(((PropertyInfo) member).Name);

                        if (((PropertyInfo) member).PropertyType.Name.Equals("Nullable`1[]"))
                            element.SetAttributeValue("Type",
                                UnmangleGenericName(((PropertyInfo) member).PropertyType.Name,
                                    ((PropertyInfo) member).PropertyType.GetGenericArguments()) + "[]");
                        else if (((PropertyInfo) member).PropertyType.IsGenericType)
                            element.SetAttributeValue("Type",
                                UnmangleGenericName(((PropertyInfo) member).PropertyType.Name,
                                    ((PropertyInfo) member).PropertyType.GenericTypeArguments));
                        else element.SetAttributeValue("Type", ((PropertyInfo) member).PropertyType.Name);

                        SerializeSetValue(element, ((PropertyInfo) member).PropertyType,
                            ((PropertyInfo) member).GetValue(obj));
                        root.Add(element);
                        break;
                }
            }

            return root;
        }

        /// <summary>
        /// Writes one member's value into its element, testing branches in order: a scalar declared
        /// type, then an Object-declared member holding a scalar, then a nullable, then a nullable
        /// array, then any other IEnumerable, and finally a nested object. Null is marked with a
        /// Value="null" attribute rather than empty text. For example, a null Object member skips
        /// the second branch and lands in the last one.
        /// </summary>
        private static void SerializeSetValue(XElement xElement, Type memberType, Object memberValue)
        {
            Type
                valType = (memberValue == null) ? null : memberValue.GetType();

            //primitive or IComparable
            if ((memberType.IsPrimitive || memberType.Name.Equals("String"))
                || memberType.Name.Equals("Decimal")
                || memberType.Name.Equals("DateTime")
                || memberType.Name.Equals("DateTimeOffset")
                || memberType.Name.Equals("TimeSpan")
                || memberType.Name.Equals("Guid")
                || memberType.Name.Equals("Enum")
                || memberType.BaseType != null && memberType.BaseType.Name.Equals("Enum"))
            {
                if (memberValue == null) xElement.SetAttributeValue("Value", "null");
                else
                {
                    // LINQ to XML formats the value with XML conventions, so a bool is written as
                    // lowercase true or false.
                    xElement.SetValue(memberValue);
                }
            }

            else if (valType != null && (memberType.Name.Equals("Object") &&
                                         (valType.IsPrimitive || valType.Name.Equals("String") ||
                                          valType.Name.Equals("Decimal") || valType.Name.Equals("DateTime") ||
                                          valType.Name.Equals("DateTimeOffset") ||
                                          valType.Name.Equals("TimeSpan") || valType.Name.Equals("Guid") ||
                                          valType.Name.Equals("Enum") ||
                                          valType.BaseType != null && valType.BaseType.Name.Equals("Enum"))))
            {
                // Replaces the declared "Object" Type attribute with the runtime name, for example
                // "Int32", so the actual type is recorded.
                xElement.SetAttributeValue("Type", valType.Name);
                xElement.SetValue(memberValue);
            }

            //this is a special nullable which helps in serialization of base value types
            else if (memberType.Name.Equals(("Nullable`1")))
            {
                if (memberValue == null) xElement.SetAttributeValue("Value", "null");
                else
                {
                    // A boxed nullable that has a value boxes as its underlying value, so the text
                    // is that value itself.
                    xElement.SetValue(memberValue);
                }
            }

            //special nullable array
            else if (memberType.Name.Equals(("Nullable`1[]")))
            {
                // Each element becomes an Item child carrying a Type attribute, and a Count
                // attribute is added after the loop.
                if (memberValue == null) xElement.SetAttributeValue("Value", "null");
                else
                {
                    int
                        counter = 0;
                    foreach (Object
                        value in (IEnumerable) memberValue)
                    {
                        Object
                            item = value;
                        counter++;
                        if (item == null)
                            xElement.Add(new XElement("Item",
                                new XAttribute("Type",
                                    UnmangleGenericName(memberType.Name.Substring(0, memberType.Name.Length - 2),
                                        memberType.GetGenericArguments())),
                                new XAttribute("Value", "null")));
                        else
                            xElement.Add(new XElement("Item",
                                new XAttribute("Type",
                                    UnmangleGenericName(memberType.Name.Substring(0, memberType.Name.Length - 2),
                                        memberType.GetGenericArguments())),
                                item));
                    }
                    xElement.SetAttributeValue("Count", counter.ToString());
                }
            }

            //regular IEnumerable arrays
            else if (memberType.GetInterface("IEnumerable") != null)
            {
                // Covers arrays, lists and dictionaries alike. A Dictionary<string, int> entry is
                // a KeyValuePair, so its item is typed "KeyValuePairOfStringOfInt32" and holds Key
                // and Value children.
                if (memberValue == null) xElement.SetAttributeValue("Value", "null");
                else
                {
                    int
                        counter = 0;
                    foreach (Object
                        value in (IEnumerable) memberValue)
                    {
                        Object
                            item = value;
                            counter++;
                        if (item == null)
                            xElement.Add(new XElement("Item", new XAttribute("Type",(memberType.GetElementType() ?? typeof(Object)).Name), new XAttribute("Value","null")));
                        else
                        {
                            Type
                                itemType = item.GetType();

                            if (itemType.IsPrimitive || itemType.Name.Equals("String")
                                || itemType.Name.Equals("Decimal")
                                || itemType.Name.Equals("DateTime")
                                || itemType.Name.Equals("DateTimeOffset")
                                || itemType.Name.Equals("TimeSpan")
                                || itemType.Name.Equals("Guid")
                                || itemType.Name.Equals("Enum")
                                || itemType.BaseType != null && itemType.BaseType.Name.Equals("Enum"))
                                xElement.Add(new XElement("Item",
                                    new XAttribute("Type", itemType.Name),
                                    item));
                            else
                            {
                                if (itemType.IsGenericType)
                                    xElement.Add(new XElement("Item",
                                        new XAttribute("Type",
                                            UnmangleGenericName(itemType.Name, itemType.GenericTypeArguments)),
                                        Serialize(item).Elements()
                                        ));
                                else
                                    xElement.Add(new XElement("Item",
                                        new XAttribute("Type", itemType.Name),
                                        Serialize(item).Elements()
                                        ));
                            }
                        }
                    }
                    // Count includes null items, so a three-slot array holding one null reports
                    // Count="3".
                    xElement.SetAttributeValue("Count", counter.ToString());
                }
            }

            else
            {
                if (memberValue == null) xElement.SetAttributeValue("Value", "null");
                else
                {
                    // A nested object's members go directly under the member element, for example
                    // an Address property yields an Address element with Street and City children.
                    xElement.Add(Serialize(memberValue).Elements());
                }
            }
        }

        /// <summary>
        /// Cuts the name at its first backtick and appends "Of" plus each argument's simple name,
        /// so "Dictionary`2" with string and int becomes "DictionaryOfStringOfInt32". The name must
        /// contain a backtick, otherwise IndexOf returns -1 and Substring throws.
        /// </summary>
        private static string UnmangleGenericName(string mangledName, Type[] genericTypeArguments)
        {
            string
                retVal = mangledName.Substring(0, mangledName.IndexOf("`"));
            foreach (var
                myType in genericTypeArguments)
                retVal += "Of" + myType.Name;

            return retVal;
        }
    }
}
