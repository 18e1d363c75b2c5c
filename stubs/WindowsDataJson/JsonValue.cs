// Stand-in for the Windows Runtime API Windows.Data.Json, which exists only on Windows: the JsonObject and
// JsonValue members that UniMagSDK_Desktop's Profile calls, handing on to Newtonsoft.Json.
using System;
using Newtonsoft.Json.Linq;

namespace Windows.Data.Json
{
    public class JsonValue
    {
        internal readonly JToken Token;

        internal JsonValue(JToken token) { Token = token; }

        // Whole numbers are written without a fraction, as the Windows API writes them.
        public static JsonValue CreateNumberValue(double value) { return new JsonValue(value == Math.Floor(value) && Math.Abs(value) < 1e15 ? new JValue((long)value) : new JValue(value)); }

        public static JsonValue CreateBooleanValue(bool value) { return new JsonValue(new JValue(value)); }

        public static JsonValue CreateStringValue(string value) { return new JsonValue(new JValue(value)); }

        /// <summary>Throws on text that is not JSON, as the Windows API does.</summary>
        public static JsonValue Parse(string input) { return new JsonValue(JToken.Parse(input)); }

        /// <summary>Throws unless the value is an object.</summary>
        public JsonObject GetObject()
        {
            var o = Token as JObject;
            if (o == null) throw new InvalidOperationException("The JSON value is not an object.");
            return new JsonObject(o);
        }
    }

    public class JsonObject
    {
        private readonly JObject _o;

        public JsonObject() : this(new JObject()) { }

        internal JsonObject(JObject o) { _o = o; }

        public JsonValue this[string key]
        {
            set { _o[key] = value.Token; }
        }

        public string Stringify() { return _o.ToString(Newtonsoft.Json.Formatting.None); }

        // A missing key or a value of another type throws, as the Windows API does.
        public double GetNamedNumber(string name) { return Named(name, JTokenType.Float, JTokenType.Integer).Value<double>(); }

        public bool GetNamedBoolean(string name) { return Named(name, JTokenType.Boolean).Value<bool>(); }

        public string GetNamedString(string name) { return Named(name, JTokenType.String).Value<string>(); }

        private JToken Named(string name, params JTokenType[] types)
        {
            JToken t;
            if (!_o.TryGetValue(name, out t)) throw new ArgumentException("No value named " + name + ".");
            if (Array.IndexOf(types, t.Type) < 0) throw new InvalidOperationException("The value " + name + " is of type " + t.Type + ".");
            return t;
        }
    }
}
