using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace TaldeTo
{
    /// <summary>
    /// A request to the gateway. Its public properties are sent as form fields, name=value; the
    /// entries of a dictionary property are sent as fields of their own.
    /// </summary>
    public abstract class GatewayRequestBase
    {
        public string Serialize()
        {
            var fields = new List<string>();
            foreach (PropertyInfo property in GetType().GetProperties())
            {
                object value = property.GetValue(this, null);
                if (value is Dictionary<string, string> more)
                {
                    foreach (var pair in more)
                    {
                        fields.Add(Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value ?? ""));
                    }
                }
                else
                {
                    fields.Add(property.Name + "=" + Uri.EscapeDataString(value == null ? "" : value.ToString()));
                }
            }
            return string.Join("&", fields);
        }
    }

    /// <summary>
    /// A reply from the gateway: an XML document whose root's child elements are named as the
    /// reply's fields. senddata and recvdata hold the raw form sent and the raw text received.
    /// </summary>
    public abstract class GatewayReplyBase
    {
        public string response = "";
        public string responsecode = "";
        public string description = "";
        public string responseurl = "";
        public string senddata = "";
        public string recvdata = "";
    }

    internal static class Gateway
    {
        /// <summary>
        /// Posts the request to baseUrl/path and fills the reply from the XML answer. A timeout
        /// gives null; a failure to reach the gateway gives the reply with response "Error".
        /// </summary>
        internal static T Call<T>(string baseUrl, string path, GatewayRequestBase request, T reply, int timeoutSeconds,
            bool usePreconfigProxy, IWebProxy proxy, bool debug) where T : GatewayReplyBase
        {
            string url = (baseUrl ?? "").TrimEnd('/') + "/" + path;
            reply.senddata = request.Serialize();

            var web = (HttpWebRequest)WebRequest.Create(url);
            web.Method = "POST";
            web.ContentType = "application/x-www-form-urlencoded";
            web.Timeout = timeoutSeconds * 1000;
            web.ReadWriteTimeout = timeoutSeconds * 1000;
            // An explicit proxy wins; otherwise the system's proxy when asked for, else none.
            web.Proxy = proxy ?? (usePreconfigProxy ? WebRequest.GetSystemWebProxy() : null);

            try
            {
                byte[] body = Encoding.UTF8.GetBytes(reply.senddata);
                web.ContentLength = body.Length;
                using (Stream stream = web.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                using (WebResponse answer = web.GetResponse())
                using (var reader = new StreamReader(answer.GetResponseStream(), Encoding.UTF8))
                {
                    reply.recvdata = reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.Timeout)
                {
                    return null;
                }
                reply.response = "Error";
                reply.responsecode = "2";
                reply.description = ex.Message;
                return reply;
            }

            if (debug)
            {
                Trace.WriteLine("TaldeTo: " + url + " answered: " + reply.recvdata);
            }
            Fill(reply, XElement.Parse(reply.recvdata));
            return reply;
        }

        /// <summary>
        /// Sets each public string, int or bool field or property of target from the child element
        /// of the same name (case ignored). Other members are left to the caller.
        /// </summary>
        internal static void Fill(object target, XElement root)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
            foreach (XElement element in root.Elements())
            {
                string name = element.Name.LocalName;
                FieldInfo field = target.GetType().GetField(name, flags);
                PropertyInfo property = field == null ? target.GetType().GetProperty(name, flags) : null;
                Type type = field != null ? field.FieldType : property != null ? property.PropertyType : null;
                object value;
                if (type == typeof(string))
                {
                    value = element.Value;
                }
                else if (type == typeof(int))
                {
                    int.TryParse(element.Value, out int number);
                    value = number;
                }
                else if (type == typeof(bool))
                {
                    value = element.Value.Equals("true", StringComparison.OrdinalIgnoreCase) || element.Value == "1";
                }
                else
                {
                    continue;
                }
                if (field != null)
                {
                    field.SetValue(target, value);
                }
                else
                {
                    property.SetValue(target, value, null);
                }
            }
        }
    }
}
