using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace NorlaZa
{
    /// <summary>
    /// A MediaTypeFormatter that converts between a TaldeTo Reply into Xml
    /// This formatter is designed to handle serializing and deserializing TaldeTo Reply responses in an XML format.
    /// It deals with writing proper type information in the XML and thus handles things better than the DefaultXmlFormatter.
    /// </summary>
    public class TaldeToReplyFormatter : BufferedMediaTypeFormatter
    {
        // All the types in the domain assembly are stored in this dictionary so that we can look them up
        // by name directly as we need to.
        private static Dictionary<string, Type> _types;

        /// <summary>
        /// All type information is loaded when the formatter is instantiated so we only need to do it once
        /// for best perf
        /// </summary>
        static TaldeToReplyFormatter()
        {
            _types = new Dictionary<string, Type>();

            _types = new Dictionary<string, Type>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.FullName.StartsWith("system.", StringComparison.CurrentCultureIgnoreCase) ||
                    assembly.FullName.StartsWith("system", StringComparison.CurrentCultureIgnoreCase) ||
                    assembly.FullName.StartsWith("microsoft.", StringComparison.CurrentCultureIgnoreCase) ||
                    assembly.FullName.StartsWith("mscorlib", StringComparison.CurrentCultureIgnoreCase) ||
                    assembly.FullName.StartsWith("vshost32", StringComparison.CurrentCultureIgnoreCase))
                {
                    continue;
                }
                var tempsTypes = assembly.GetTypes();
                foreach (var type in tempsTypes)
                {
                    if (!_types.ContainsKey(type.Name))
                    {
                        _types.Add(type.Name, type);
                    }
                }
            }
        }

        /// <summary>
        /// Custom formatter for handling hierarchical media types.
        /// </summary>
        public TaldeToReplyFormatter()
        {
            SupportedMediaTypes.Add(new MediaTypeHeaderValue("application/x-TaldeTo-Reply"));
            SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/xml"));
        }

        // Functions

        /// <summary>
        /// Indicate that we can read any type, but let the built-in serializers go first.
        /// TaldeTo Reply should be the fallback if not text/xml, application/xml, and no one else has been able to deserialize an object.
        /// </summary>
        /// <param name="type">Indicates whether deserialization should be attempted on this object.</param>
        /// <returns>Returns attempted result</returns>
        public override bool CanReadType(Type type)
        {
            return true;
        }

        /// <summary>
        /// Indicate that we can write any type, but let the built-in serializers go first.
        /// TaldeTo Reply should be the fallback if not text/xml, application/xml, and no one else has been able to serialize an object.
        /// </summary>
        /// <param name="type">Indicates whether deserialization should be attempted on this object.</param>
        /// <returns>Returns attempted result</returns>
        public override bool CanWriteType(Type type)
        {
            return true;
        }


        /// <summary>
        /// Deserialize a type based on the Xml representation of the type.
        /// MS Requires this function for the MediaTypeFormatter
        /// </summary>
        /// <param name="type">The type to be deserialized.</param>
        /// <param name="readStream">Stream to write to for serialization.</param>
        /// <param name="content">The content to be deserialized.</param>
        /// <param name="formatterLogger">The formatter logger to use (not used)</param>
        /// <returns>A built object of type "type" representing the Xml (or the contents of readStream).</returns>
        public override object ReadFromStream(Type type, Stream readStream, HttpContent content, IFormatterLogger formatterLogger)
        {
            string responseString = null;
            using (var sr = new StreamReader(readStream))
            {
                responseString = sr.ReadToEnd();
            }
            var root = XElement.Parse(responseString);
            object newType = null;

            newType = Deserialize(type, root);

            return newType;
        }

        /// <summary>
        /// Serialize a type to Xml and write the contents to writeStream.
        /// MS Requires this function for the MediaTypeFormatter
        /// </summary>
        /// <param name="type">The type to be serialized.</param>
        /// <param name="value">The object to be serialized.</param>
        /// <param name="writeStream">Stream to write to for serialization.</param>
        /// <param name="content">The content to write to. (not used)</param>
        public override void WriteToStream(Type type, object value, Stream writeStream, HttpContent content)
        {
            var root = Serialize(value);
            using (var sw = new StreamWriter(writeStream))
            {
                sw.Write(root.ToString(SaveOptions.DisableFormatting));
            }
        }


        /// <summary>
        /// Deserialize the type from an XML representation.
        /// The passed in XElement represents the xml representation of the type value
        /// </summary>
        /// <param name="rootType">Indicates the type we should try to create.</param>
        /// <param name="root">Stream to Xml element for the value of "type".</param>
        /// <returns>An object of type "rootType", or an exception indicating that the object could not be deserialized.</returns>
        public object Deserialize(Type rootType, XElement root)
        {
            bool isArray = false;
            bool isIList = false;
            bool isIDictionary = false;

            // We need to know if this type is an enumerable
            if (rootType.FullName.Equals("System.Array") || rootType.IsArray)
            {
                isArray = true;
            }
            if (rootType.GetInterface("IList") != null)
            {
                isIList = true;
            }
            if (rootType.GetInterface("IDictionary") != null)
            {
                isIDictionary = true;
            }

            object enumerableType = null;    // Used temporarily if type is an enumerable
            MemberInfo[] typeMembers = null; // Used for non enumerable types

            IEnumerable<XElement> elements = root.Elements();

            string[] genericTypeArguments;
            string typeName;
            bool isNull;

            if (isArray || isIList || isIDictionary)
            {
                typeName = null;
                genericTypeArguments = null;
                isNull = false;
                GetAttributeValues(root, out isNull, out typeName, out genericTypeArguments);
                if (isArray)
                {
                    typeName = typeName.Substring(0, typeName.Length - 2);
                }
                else
                {
                    typeName = typeName.Substring(0, typeName.Length);
                }
                Type mytype = GetTypeFromName(typeName);
                if (mytype.IsGenericType && !mytype.IsConstructedGenericType)
                {
                    var myReplacmentGenericArguments = new Type[genericTypeArguments.Length];
                    for (int i = 0; i < genericTypeArguments.Length; i++)
                    {
                        string genericTypeArgument = genericTypeArguments[i];
                        myReplacmentGenericArguments[i] = GetTypeFromName(genericTypeArgument);
                    }
                    mytype = mytype.MakeGenericType(myReplacmentGenericArguments);
                }
                if (isArray)
                {
                    int count = Int32.Parse(root.Attribute("Count").Value);
                    enumerableType = Array.CreateInstance(mytype, count);
                }
                else if (isIList || isIDictionary)
                {
                    enumerableType = Activator.CreateInstance(mytype);
                }

                var objIEnum = elements.GetEnumerator();
                try
                {
                    int i = 0;
                    while (objIEnum.MoveNext())
                    {
                        var chld = objIEnum.Current;
                        typeName = null;
                        genericTypeArguments = null;
                        isNull = false;
                        GetAttributeValues(chld, out isNull, out typeName, out genericTypeArguments);
                        if (isArray || isIList)
                        {
                            object value = null;

                            if (!isNull)
                            {
                                value = GetValue(chld, typeName, genericTypeArguments);
                            }
                            // get value of array element
                            if (isArray)
                            {
                                ((Array)enumerableType).SetValue(value, i++);
                            }
                            else if (isIList)
                            {
                                ((IList)enumerableType).Add(value);
                            }
                        }
                        else
                        {
                            // we have name, type, value with key and value, so expect two elements with type
                            // key and value respectively
                            var keyMember = chld.Element("Key");
                            typeName = keyMember.Attribute("Type").Value;
                            object key = GetValue(keyMember, typeName, null);

                            var valueMember = chld.Element("Value");
                            typeName = valueMember.Attribute("Type").Value;
                            object dictvalue = GetValue(valueMember, typeName, null);

                            ((IDictionary)enumerableType).Add(key, dictvalue);
                        }
                    }
                }
                finally
                {
                    if (objIEnum != null) objIEnum.Dispose();

                }

                return enumerableType;
            }
            else
            {
                if (!rootType.IsGenericType || (rootType.IsGenericType && rootType.IsConstructedGenericType))
                {
                    enumerableType = Activator.CreateInstance(rootType);
                }
                else
                {
                    genericTypeArguments = GetGenericArgumentTypeNames(root);
                    var myReplacmentGenericArguments = new Type[genericTypeArguments.Length];
                    for (int i = 0; i < genericTypeArguments.Length; i++)
                    {
                        string genericTypeArgument = genericTypeArguments[i];
                        myReplacmentGenericArguments[i] = GetTypeFromName(genericTypeArgument);
                    }
                    var mytype = rootType.MakeGenericType(myReplacmentGenericArguments);
                    enumerableType = Activator.CreateInstance(mytype);
                }
                typeMembers = enumerableType.GetType().GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static);
                var objIEnum = elements.GetEnumerator();
                try
                {
                    // For each property value read it and set the value 
                    while (objIEnum.MoveNext())
                    {
                        var chld = objIEnum.Current;
                        for (int j = 0; j < typeMembers.Length; ++j)
                        {
                            if (typeMembers[j].Name.Equals(chld.Name.LocalName))
                            {
                                typeName = null;
                                genericTypeArguments = null;
                                isNull = false;
                                GetAttributeValues(chld, out isNull, out typeName, out genericTypeArguments);
                                object value = null;

                                if (!isNull)
                                {
                                    value = GetValue(chld, typeName, genericTypeArguments);
                                }

                                // Set the value
                                if (typeMembers[j] is FieldInfo)
                                    ((FieldInfo)typeMembers[j]).SetValue(enumerableType, value);
                                else if (typeMembers[j] is PropertyInfo)
                                    ((PropertyInfo)typeMembers[j]).SetValue(enumerableType, value);
                                break;
                            }
                        }
                    }

                    return enumerableType;
                }
                finally
                {
                    if (objIEnum != null) objIEnum.Dispose();

                }
            }

        }


        /// <summary>
        /// Get the value for the given element node in Xml except if it is an array type element.
        /// </summary>
        /// <param name="element">XElement - the element node in Xml</param>
        /// <param name="typeName">string - the complete name of the type (e.g. System.Object)</param>
        /// <param name="genericTypeArguments">string[] - the complete names of types of the generic type arguments for generic types.</param>
        /// <returns></returns>
        private object GetValue(XElement element, string typeName, string[] genericTypeArgument)
        {
            switch (typeName)
            {
                // only valid for simple c# types like int, string
                // cannot be used with enum or Nullable<> types in this function
                case "System.Char":
                case "System.String":
                case "System.Byte":
                case "System.SByte":
                case "System.Int16":
                case "System.UInt16":
                case "System.Int32":
                case "System.UInt32":
                case "System.Int64":
                case "System.UInt64":
                case "System.Single":
                case "System.Double":
                case "System.Decimal":
                case "System.Boolean":
                case "System.DateTime":
                case "System.DateTimeOffset":
                case "System.TimeSpan":
                case "System.Guid":
                case "Enum":
                    return BuiltInTypeValue(typeName, element.Value);
                case "System.Nullable`1":
                    // type may be unset (null in .NET) or could contain nested type
                    // Find the type and boxing will do the rest
                    var nullablegenerictype = GetTypeFromName("System.Nullable`1");
                    var mytype = nullablegenerictype.MakeGenericType(new[] { GetTypeFromName(genericTypeArgument[0]) });
                    var newobject = Activator.CreateInstance(mytype);
                    newobject = BuiltInTypeValue(genericTypeArgument[0], element.Value);
                    return newobject;
                case "System.Nullable`1[]":
                    return Deserialize(typeof(System.Array), element);
                default:
                    var resolvedType = GetTypeFromName(typeName);
                    if (resolvedType != null && resolvedType.IsEnum)
                    {
                        return System.Enum.Parse(resolvedType, element.Value);
                    }
                    return Deserialize(resolvedType, element);
            }
        }

        /// <summary>
        /// Extract type name, generic type arguments, and value (or a null value if type name is "null") from XML
        /// </summary>
        /// <param name="element">XML element</param>
        /// <param name="isNull">bool - value of "Value" xml element = "null"</param>
        /// <param name="typeName">string - the complete name of the type (e.g. System.Object)</param>
        /// <param name="genericTypeArgument">string[] - the complete names of types of the generic type arguments for generic types.</param>
        private void GetAttributeValues(XElement element, out bool isNull, out string typeName, out string[] genericTypeArgument)
        {
            isNull = false;
            typeName = null;
            genericTypeArgument = null;
            var attributes = element.Attributes().GetEnumerator();
            while (attributes.MoveNext())
            {
                XAttribute attrib = attributes.Current;
                switch (attributes.Current.Name.LocalName)
                {
                    case "Type":
                        typeName = attrib.Value;
                        break;
                    case "Value":
                        isNull = true;
                        break;
                    case "GenericTypeArguments":
                        genericTypeArgument = GetGenericArgumentTypeNames(element);
                        break;
                    default:
                        continue;
                }
            }
        }

        private object BuiltInTypeValue(string typeName, string stringValue)
        {
            switch (typeName)
            {
                case "System.Char":
                    return System.Char.Parse(stringValue);
                case "System.String":
                    return stringValue;
                case "System.Byte":
                    return System.Byte.Parse(stringValue);
                case "System.SByte":
                    return System.SByte.Parse(stringValue);
                case "System.Int16":
                    return System.Int16.Parse(stringValue);
                case "System.UInt16":
                    return System.UInt16.Parse(stringValue);
                case "System.Int32":
                    return System.Int32.Parse(stringValue);
                case "System.UInt32":
                    return System.UInt32.Parse(stringValue);
                case "System.Int64":
                    return System.Int64.Parse(stringValue);
                case "System.UInt64":
                    return System.UInt64.Parse(stringValue);
                case "System.Single":
                    return System.Single.Parse(stringValue, CultureInfo.InvariantCulture);
                case "System.Double":
                    return System.Double.Parse(stringValue, CultureInfo.InvariantCulture);
                case "System.Decimal":
                    return System.Decimal.Parse(stringValue, CultureInfo.InvariantCulture);
                case "System.Boolean":
                    return System.Boolean.Parse(stringValue);
                case "System.DateTime":
                    return System.DateTime.Parse(stringValue);
                case "System.DateTimeOffset":
                    return System.DateTimeOffset.Parse(stringValue);
                case "System.TimeSpan":
                    return System.TimeSpan.Parse(stringValue);
                case "System.Guid":
                    return System.Guid.Parse(stringValue);
                case "Enum":
                    return System.Enum.Parse(GetTypeFromName(typeName), stringValue);
                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Get the Type for a given type name (e.g. System.Object)
        /// We are making the assumption that most types will be in the assembly containing (this).
        /// For this reason, we have a dictionary to look up the type based on just the full name of the type (without the namespace portion).
        /// If we don't find it we will look it up by its full name in the core library or in this assembly,
        /// without loading any other assembly.
        /// </summary>
        /// <param name="typeName">Used for the type lookup as indicated above.</param>
        /// <returns></returns>
        private Type GetTypeFromName(string typeName)
        {
            // look up by the name without its namespace first, then fall back to the whole name
            int firstPartInx = typeName.LastIndexOf('.') + 1;
            string shortName = typeName.Substring(firstPartInx);
            Type mytype = null;
            if (!_types.TryGetValue(shortName, out mytype))
            {
                mytype = typeof(object).Assembly.GetType(typeName) ??
                         typeof(TaldeToReplyFormatter).Assembly.GetType(typeName);
            }
            return mytype;
        }

        /// <summary>
        /// Get the generic type arguments for the generic type.
        /// Should be as simple as returning the value of the attribute "GenericTypeArguments" split on ','.
        /// Beware that this code does not take into account the potential recursive nature of generic type arguments.
        /// The actual types for generic arguments are resolved above in Deserialize() when we call MakeGenericType.
        /// </summary>
        /// <param name="xElement"></param>
        /// <returns></returns>
        private string[] GetGenericArgumentTypeNames(XElement xElement)
        {
            XAttribute generictype = xElement.Attribute("GenericTypeArguments");

            if (generictype == null)
            {
                return null;
            }
            return generictype.Value.Split(new char[] { ',' }).Select(s => s.Trim()).ToArray();
        }

        /// <summary>
        /// Serialize an object into an XElement.
        /// </summary>
        /// <param name="obj">The object to serialize.</param>
        /// <returns>An XElement representing the serialized object.</returns>
        public XElement Serialize(object obj)
        {   // name property is the class name of obj
            Type objType = obj.GetType();

            XElement root = null;

            root = new XElement(ElementName(objType));
            root.SetAttributeValue("Type", TypeName(objType));
            if (objType.IsGenericType)
            {
                root.SetAttributeValue("GenericTypeArguments", GenericArgumentTypeName(objType.GenericTypeArguments));
            }

            if (objType.GetInterface("IEnumerable") != null && !objType.Name.Equals("String"))
            {
                SerializeSetValue(root, objType, obj);
                return root;
            }
            else
            {
                MemberInfo[] typeMembers = objType.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static);
                XElement xElement = null;
                foreach (var typeMember in typeMembers)
                {
                    switch (typeMember.MemberType)
                    {
                        case MemberTypes.Field:
                            if (((FieldInfo)typeMember).GetCustomAttribute(typeof(CompilerGeneratedAttribute)) == null
                                && !(((FieldInfo)typeMember).IsStatic && ((FieldInfo)typeMember).FieldType == objType))
                            {
                                xElement = new XElement(((FieldInfo)typeMember).Name);
                                if (((FieldInfo)typeMember).FieldType.Name.Equals("Nullable`1[]"))
                                {
                                    xElement.SetAttributeValue("Type", TypeName(((FieldInfo)typeMember).FieldType) + "[]");
                                    xElement.SetAttributeValue("GenericTypeArguments", GenericArgumentTypeName(((FieldInfo)typeMember).FieldType.GetElementType().GenericTypeArguments));
                                }
                                else if (((FieldInfo)typeMember).FieldType.IsGenericType)
                                {
                                    xElement.SetAttributeValue("Type", TypeName(((FieldInfo)typeMember).FieldType));
                                    xElement.SetAttributeValue("GenericTypeArguments", GenericArgumentTypeName(((FieldInfo)typeMember).FieldType.GenericTypeArguments));
                                }
                                else
                                {
                                    xElement.SetAttributeValue("Type", TypeName(((FieldInfo)typeMember).FieldType));
                                }
                                SerializeSetValue(xElement, ((FieldInfo)typeMember).FieldType, ((FieldInfo)typeMember).GetValue(obj));
                                root.Add(xElement);
                            }
                            break;
                        case MemberTypes.Property:
                            if (((PropertyInfo)typeMember).GetMethod != null && ((PropertyInfo)typeMember).GetMethod.IsStatic
                                && ((PropertyInfo)typeMember).PropertyType == objType)
                                break;
                            xElement = new XElement(((PropertyInfo)typeMember).Name);
                            if (((PropertyInfo)typeMember).PropertyType.Name.Equals("Nullable`1[]"))
                            {
                                xElement.SetAttributeValue("Type", TypeName(((PropertyInfo)typeMember).PropertyType) + "[]");
                                xElement.SetAttributeValue("GenericTypeArguments", GenericArgumentTypeName(((PropertyInfo)typeMember).PropertyType.GetElementType().GenericTypeArguments));
                            }
                            else if (((PropertyInfo)typeMember).PropertyType.IsGenericType)
                            {
                                xElement.SetAttributeValue("Type", TypeName(((PropertyInfo)typeMember).PropertyType));
                                xElement.SetAttributeValue("GenericTypeArguments", GenericArgumentTypeName(((PropertyInfo)typeMember).PropertyType.GenericTypeArguments));
                            }
                            else
                            {
                                xElement.SetAttributeValue("Type", TypeName(((PropertyInfo)typeMember).PropertyType));
                            }
                            SerializeSetValue(xElement, ((PropertyInfo)typeMember).PropertyType, ((PropertyInfo)typeMember).GetValue(obj));
                            root.Add(xElement);
                            break;
                        default:
                            break;
                    }
                }

                return root;
            }
        }

        /// <summary>
        /// Emit the value to the element node in Xml. Called by Serialize().
        /// </summary>
        /// <param name="xElement"></param>
        /// <param name="memberType">Any type.</param>
        /// <param name="memberValue">The member value associated with the type.</param>
        private void SerializeSetValue(XElement xElement, Type memberType, object memberValue)
        {
            var memberValueType = memberValue == null ? null : memberValue.GetType();
            if (memberType.IsPrimitive ||
                memberType.Name.Equals("String") ||
                memberType.Name.Equals("Decimal") ||
                memberType.Name.Equals("DateTime") ||
                memberType.Name.Equals("DateTimeOffset") ||
                memberType.Name.Equals("TimeSpan") ||
                memberType.Name.Equals("Guid") ||
                memberType.Name.Equals("Enum") ||
                (memberType.BaseType != null && memberType.BaseType.Name.Equals("Enum")))
            {
                if (memberValue == null)
                {
                    xElement.SetAttributeValue("Value", "null");
                }
                else
                {
                    xElement.SetValue(memberValue);
                }
            }
            else if (memberValueType != null &&
                            memberType.Name.Equals("Object") &&
                            (memberValueType.IsPrimitive ||
                            memberValueType.Name.Equals("String") ||
                            memberValueType.Name.Equals("Decimal") ||
                            memberValueType.Name.Equals("DateTime") ||
                            memberValueType.Name.Equals("DateTimeOffset") ||
                            memberValueType.Name.Equals("TimeSpan") ||
                            memberValueType.Name.Equals("Guid") ||
                            memberValueType.Name.Equals("Enum") ||
                            (memberValueType.BaseType != null && memberValueType.BaseType.Name.Equals("Enum"))))
            {
                xElement.SetAttributeValue("Type", TypeName(memberValueType));
                xElement.SetValue(memberValue);
            }
            else if (memberType.Name.Equals("Nullable`1"))
            {
                if (memberValue == null)
                {
                    xElement.SetAttributeValue("Value", "null");
                }
                else
                {
                    xElement.SetValue(memberValue);
                }
            }
            else if (memberType.Name.Equals("Nullable`1[]"))
            {
                if (memberValue == null)
                {
                    xElement.SetAttributeValue("Value", "null");
                }
                else
                {
                    var i = 0;
                    foreach (var value in (IEnumerable)memberValue)
                    {
                        var val = value;
                        i++;
                        if (val == null)
                        {
                            xElement.Add(new XElement("Item", new XAttribute("Type", TypeName(memberType)),
                                new XAttribute("GenericTypeArguments", GenericArgumentTypeName(memberType.GetElementType().GetGenericArguments())),
                                new XAttribute("Value", "null")));
                        }
                        else
                        {
                            xElement.Add(new XElement("Item", new XAttribute("Type", TypeName(memberType)),
                                new XAttribute("GenericTypeArguments", GenericArgumentTypeName(memberType.GetElementType().GetGenericArguments())), val));
                        }
                    }
                    xElement.SetAttributeValue("Count", i.ToString());
                }
            }
            else if (memberType.GetInterface("IEnumerable") != null)
            {
                if (memberValue == null)
                {
                    xElement.SetAttributeValue("Value", "null");
                }
                else
                {
                    var i = 0;
                    foreach (var value in (IEnumerable)memberValue)
                    {
                        var val = value;
                        i++;

                        // for .net types, just emit to same level as name/value for this type, plus generic arguments if any because we shouldn't need it for anything else
                        if (val == null)
                        {
                            xElement.Add(new XElement("Item", new XAttribute("Type", TypeName(memberType.GetElementType() ?? typeof(object))),
                                new XAttribute("Value", "null")));
                        }
                        else
                        {
                            var valType = val.GetType();
                            if (valType.IsPrimitive || valType.Name.Equals("String") ||
                                                                    valType.Name.Equals("Decimal") ||
                                                                    valType.Name.Equals("DateTime") ||
                                                                    valType.Name.Equals("DateTimeOffset") ||
                                                                    valType.Name.Equals("TimeSpan") ||
                                                                    valType.Name.Equals("Guid") ||
                                                                    valType.Name.Equals("Enum") ||
                                                                    (valType.BaseType != null && valType.BaseType.Name.Equals("Enum")))
                            {
                                xElement.Add(new XElement("Item", new XAttribute("Type", TypeName(valType)), val));
                            }
                            else
                            {
                                if (valType.IsGenericType)
                                {
                                    xElement.Add(new XElement("Item", new XAttribute("Type", TypeName(valType)), new XAttribute("GenericTypeArguments", GenericArgumentTypeName(valType.GenericTypeArguments)), Serialize((val)).Elements()));
                                }
                                else
                                {
                                    xElement.Add(new XElement("Item", new XAttribute("Type", TypeName(valType)), Serialize(val).Elements()));
                                }
                            }
                        }
                    }
                    xElement.SetAttributeValue("Count", i.ToString());
                }
            }
            else
            {
                if (memberValue == null)
                {
                    xElement.SetAttributeValue("Value", "null");
                }
                else
                {
                    var member1 = Serialize(memberValue);
                    xElement.Add(member1.Elements());
                }
            }
        }

        /// <summary>
        /// The element name in Xml should be tha same as the type of the object.
        /// This version of element naming strips off generic type data (if any) on the type name.
        /// i.e. Nullable`1 = Nullable, List`1 = List.
        /// We don't care about the actual generic data here becaus it is stored at the sub-nodes.
        /// </summary>
        /// <param name="type">The type of the object this element corresponds with</param>
        /// <returns>A string indicating the element name (i.e. <ElementName></returns>
        private string ElementName(Type type)
        {
            int firstanglebracket = -1;
            if ((firstanglebracket = type.Name.IndexOf("`")) > -1)
            {
                return type.Name.Substring(0, firstanglebracket);
            }
            return type.Name;
        }

        /// <summary>
        /// The full name for System types, the short name otherwise.
        /// For generic types, any bracketed type argument list is stripped.
        /// </summary>
        /// <param name="type">Type to get name for</param>
        /// <returns>A string indicating the type name</returns>
        private string TypeName(Type type)
        {
            string name = null;
            if (type.FullName.StartsWith("System."))
            {
                name = type.FullName;
            }
            else
            {
                name = type.Name;
            }
            if (name.IndexOf("`") > -1)
            {
                int firstbracket = -1;
                if ((firstbracket = name.IndexOf("[")) > -1)
                {
                    name = name.Substring(0, firstbracket);
                }
            }
            return name;
        }
        private string GenericArgumentTypeName(Type[] genericTypeArgument)
        {
            string genericArgumentTypeName = null;
            foreach (var generictype in genericTypeArgument)
            {
                genericArgumentTypeName += ((genericArgumentTypeName == null) ? "" : ", ") + TypeName(generictype);
            }
            return genericArgumentTypeName;
        }
    }
}
