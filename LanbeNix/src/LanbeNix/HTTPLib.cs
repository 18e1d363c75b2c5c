/*
 * Helpers for posting a request body to an HTTP endpoint, building the name=value or XML strings
 * sent as that body, and reading values back out of replies. HttpPost writes the UTF-8 body and
 * reads the reply text. For the "xml" type it pulls four fields out with XMLExtract. A
 * WebException or a non-200 status is folded into the returned HttpPostReply through FakeReply
 * instead of being thrown. The encoder helpers return fragments that callers concatenate, and the
 * safe_str_to_* functions parse text with a caller-supplied fallback. The only shared state
 * touched is the process-wide ServicePointManager.SecurityProtocol, which is set on every post.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Web;
using System.Linq;
using System.Collections.Generic;

namespace LanbeNix
{
    public static class HTTPLib
    {
        /// <summary>
        /// States for XMLExtractAll: none goes to starttag on '&lt;', starttag goes to body on
        /// '&gt;', body goes to probation on '&lt;', probation goes to endtag on '/', and endtag
        /// goes back to none on '&gt;'.
        /// </summary>
        private enum parse_mode { none, starttag, body, probation, endtag };

        /// <summary>
        /// The timeout is in seconds. The proxy argument is applied only when usepreconfigproxy is
        /// false, so passing null there sends the request with no proxy. Exceptions other than
        /// WebException are not caught here and reach the caller.
        /// </summary>
        public static HttpPostReply HttpPost(string url, string postData, int timeout =0, System.Net.IWebProxy proxy = null, bool usepreconfigproxy = false, string reqtype = "xml")
        {
            var _timeout = timeout;
            // Zero means the 30-second default. Any other value, including a negative one, is
            // passed on and multiplied by 1000.
            if (_timeout == 0) { _timeout = 30; };
            HttpPostReply reply = new HttpPostReply();
            reply.Clear();
            reply.senddata = postData;
            try
            {
                // This is a static, process-wide setting, so it affects every later request in the
                // process, not just this one.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                var httpReq = (HttpWebRequest)WebRequest.Create(url);

                if (!usepreconfigproxy)
                {
                    httpReq.Proxy = proxy;  // Do this only if you do not wish to use a pre-configured proxy
                }
                httpReq.Method = "POST";
                httpReq.Timeout = 1000 * _timeout;  // Timeout expressed in milli-seconds
                // reqtype becomes the MIME subtype of both headers, so "json" gives
                // "application/json".
                httpReq.ContentType = "application/" + reqtype;
                httpReq.Accept = "application/" + reqtype;

                // The length must be a byte count, not a character count: "é" is one char but two
                // UTF-8 bytes. It has to be set before GetRequestStream is called.
                httpReq.ContentLength = Encoding.UTF8.GetByteCount(postData);

                //Write Request
                byte[] buffer = Encoding.UTF8.GetBytes(postData);
                Stream sReqStream = httpReq.GetRequestStream();

                sReqStream.Write(buffer, 0, buffer.Length);
                sReqStream.Close();

                // HttpWebRequest throws WebException for 4xx and 5xx statuses, so those go to the
                // catch block. The non-OK branch below only sees other statuses, such as 201 or
                // 204.
                HttpWebResponse httpRes = (HttpWebResponse)httpReq.GetResponse();
                if (httpRes != null)
                {
                    try
                    {
                        if (httpRes.StatusCode == HttpStatusCode.OK)
                        {
                            Stream sResStream = httpRes.GetResponseStream();
                            using (StreamReader reader = new StreamReader(sResStream))
                            {
                                reply.recvdata = reader.ReadToEnd();

                                // Only the exact lowercase "xml" triggers extraction; "XML" falls
                                // into the branch that fills fixed success values.
                                if (reqtype == "xml")
                                {
                                    var sXMLResponse = reply.recvdata;
                                    reply.response = XMLExtract(sXMLResponse, "response");
                                    reply.responseurl = XMLExtract(sXMLResponse, "responseurl");
                                    reply.responsecode = XMLExtract(sXMLResponse, "responsecode");
                                    reply.description = XMLExtract(sXMLResponse, "description");
                                }
                                else   // json, nvp
                                {
                                    // For non-XML replies the body is not inspected. Fixed success
                                    // values are filled in, and the caller must read recvdata
                                    // itself.
                                    reply.response = "SUCCESS";
                                    reply.responseurl = url;
                                    reply.responsecode = "0";
                                    reply.description = "OK";
                                }
                            }
                            sResStream.Close();
                        }
                        else
                        {
                            reply = FakeReply(reply, "Error", "Http returned an error code of " + httpRes.StatusCode.ToString(), url);
                        }
                    }
                    finally
                    {
                        httpRes.Close();
                    }
                }
                else
                {
                    reply = FakeReply(reply, "Error", "Http returned a null response", url);
                }
            }
            catch (WebException ex)
            {
                // Handle for example error 501 (not implemented) more nicely 
                if (ex.Response != null)
                {
                    // When the server sent an error body (for example a 501 page), that text
                    // becomes both recvdata and the description.
                    Stream sErrResStream = ((HttpWebResponse)ex.Response).GetResponseStream();
                    using (StreamReader reader = new StreamReader(sErrResStream))
                    {
                        reply.recvdata = reader.ReadToEnd();
                        reply = FakeReply(reply, "Error", reply.recvdata, url);
                    }
                }
                else
                {
                    // Here no response was received at all, as with a timeout, a refused
                    // connection or a failed name lookup.
                    var errmsg = ex.Message;
                    if(string.IsNullOrEmpty(errmsg)) {errmsg="Exception in Utility.HttpPost()";}
                    reply = FakeReply(reply, "Error", errmsg, url);
                }
            }

            return reply;
        }

        /// <summary>
        /// Overwrites the four status fields and leaves senddata and recvdata as they are.
        /// responsecode "2" marks every failure path in HttpPost, while success paths carry the
        /// server's code or "0". Callers assign the returned value back.
        /// </summary>
        public static HttpPostReply FakeReply(HttpPostReply reply, string _response, string _description, string url)
        {
            reply.response = _response;
            reply.responsecode = "2";
            reply.description = _description;
            reply.responseurl = url;
            return reply;
        }

        /// <summary>
        /// The ampersand must be replaced first; otherwise the '&amp;' produced by "&amp;lt;" would
        /// be escaped again. For example, "a&lt;b&amp;c" becomes "a&amp;lt;b&amp;amp;c".
        /// </summary>
        public static string XMLEncode(string s)
        {
            string outstr = s;
            outstr = outstr.Replace("&", "&amp;");  // Need to do this one first !
            outstr = outstr.Replace("<", "&lt;");
            outstr = outstr.Replace(">", "&gt;");
            outstr = outstr.Replace("'", "&apos;");
            outstr = outstr.Replace("\"", "&quot;");
            return outstr;
        }
        public static string XMLDecode(string s)
        {
            // Every CR and LF is removed, including line breaks that were real content of the
            // value.
            string outstr = s.Replace("\r", "");            // Note, some gateways add crlf's to reduce characters per line
            outstr = outstr.Replace("\n", "");
            outstr = outstr.Replace("&lt;", "<");
            outstr = outstr.Replace("&gt;", ">");
            outstr = outstr.Replace("&quot;", "\"");
            outstr = outstr.Replace("&apos;", "'");
            // Done last so "&amp;lt;" becomes "&lt;" rather than "<".
            outstr = outstr.Replace("&amp;", "&");  // Need to do this one last !
            return outstr;
        }

        public static string UrlEncode(string s)
        {
            return HttpUtility.UrlEncode(s);
        }
        public static string UrlDecode(string s)
        {
            return HttpUtility.UrlDecode(s);
        }

        /// <summary>
        /// The tag is matched case-insensitively by upper-casing both sides, and the indexes found
        /// in the upper-cased copy are then used on raw_xml. For example,
        /// "&lt;Response&gt;OK&lt;/Response&gt;" with token "response" gives s=10 and e=12, so l=2
        /// and the result is "OK". Only the first occurrence is read. Tags that carry attributes do
        /// not match. An empty element, or an end tag placed before the start tag (l&lt;=0),
        /// returns default_value.
        /// </summary>
        public static string XMLExtract(string raw_xml, string token, string default_value = "")
        {
            // Case insensitive version
            string xml = raw_xml.ToUpper();
            string tag_start = "<" + token.ToUpper() + ">";
            string tag_end = "</" + token.ToUpper() + ">";
            if (xml.Contains(tag_start) && xml.Contains(tag_end))
            {
                int st = xml.IndexOf(tag_start);
                int s = st + tag_start.Length;
                int e = xml.IndexOf(tag_end);
                int l = e - s;
                if (l > 0)
                {
                    return XMLDecode(raw_xml.Substring(s, l).Trim());
                }
                else
                {
                    return default_value;
                }
            }
            else
            {
                return default_value;
            }
        }

        /// <summary>
        /// A missing or non-numeric value gives 0, which looks the same as a real 0.
        /// </summary>
        public static int XMLExtractI(string raw_xml, string token) // extract integer
        {
            string result = XMLExtract(raw_xml, token, "");
            int num = 0;
            if (!int.TryParse(result, out num)) { num = 0; }
            return num;
        }

        /// <summary>
        /// Flat single pass: each start tag's name is paired with the text up to the next '&lt;',
        /// and the pair is added when the following '/' is seen. For example,
        /// "&lt;a&gt;x&lt;/a&gt;&lt;b&gt;y&lt;/b&gt;" adds a=x and b=y. Keys and values are trimmed
        /// but not XML-decoded, and any attributes stay in the key. A repeated name makes
        /// Dictionary.Add throw.
        /// </summary>
        public static void XMLExtractAll(string raw_xml, Dictionary<string, string> userfields, List<string> fields2skip)
        {
            /* <user-field><user-name>user01</user-name><user-data>my data</user-data></user-field>
             * <user-field><user-name>user02</user-name><user-data>your data</user-data></user-field>
             *  . . . 
             * We want a dictionary 
             * { user01:my data, user02:your data, . . . }
             */

            // Simple char by char parsing
            HTTPLib.parse_mode m = HTTPLib.parse_mode.none;
            string bucket = "";
            string bucket2 = "";
            // Characters that arrive in a state with no matching case, such as text inside an end
            // tag, are ignored.
            foreach (char c in raw_xml.ToCharArray())
            {
                if (c == '<')
                {
                    switch (m)
                    {
                        case HTTPLib.parse_mode.none:
                            m = HTTPLib.parse_mode.starttag;
                            bucket = "";
                            bucket2 = "";
                            break;
                        case HTTPLib.parse_mode.body:
                            m = HTTPLib.parse_mode.probation;
                            break;
                    }

                }
                else if (c == '/')
                {
                    switch (m)
                    {
                        case HTTPLib.parse_mode.body:
                            bucket2 += c;
                            break;
                        case HTTPLib.parse_mode.probation:
                            m = HTTPLib.parse_mode.endtag;
                            // The skip list is checked against the upper-cased name, so it must
                            // hold upper-case entries. Skipped tags leave the buckets as they are
                            // until the next '<' seen in none mode clears them.
                            if (!fields2skip.Contains(bucket.ToUpper()))
                            {
                                userfields.Add(bucket.Trim(), bucket2.Trim());
                                bucket = "";
                                bucket2 = "";
                            }
                            break;
                    }

                }
                else if (c == '>')
                {
                    switch (m)
                    {
                        case HTTPLib.parse_mode.starttag:
                            m = HTTPLib.parse_mode.body;
                            break;
                        case HTTPLib.parse_mode.endtag:
                            m = HTTPLib.parse_mode.none;
                            break;
                    }
                }
                else
                {
                    switch (m)
                    {
                        case HTTPLib.parse_mode.starttag:
                            bucket += c;
                            break;
                        case HTTPLib.parse_mode.body:
                            bucket2 += c;
                            break;
                    }
                }
            }
        }

        // Used by the msg encoder to encode fields

        public static string parameters(string parameter)
        {
            // Begins a query string: parameters(required(...)) + and(optional(...)). Blank pieces
            // collapse to "" so no stray '&' appears. Values are not URL-encoded here.
            if (string.IsNullOrEmpty(parameter)) { return ""; }
            if (parameter.Trim().Length == 0) { return ""; }
            return parameter;
        }
        public static string and(string nextparameter)
        {
            // and("") gives "" and and("b=2") gives "&b=2", so an omitted optional field leaves no
            // empty separator.
            if (string.IsNullOrEmpty(nextparameter)) { return ""; }
            if (nextparameter.Trim().Length == 0) { return ""; }
            return "&" + nextparameter;
        }
        // Single parameters
        public static string required(string fieldname, string fieldvalue)
        {
            // The name is still sent when the value is blank: required("amt", "  ") gives "amt=".
            if (string.IsNullOrEmpty(fieldvalue)) { return (fieldname + "="); } // Required but null/empty need to transmit name
            if (fieldvalue.Trim().Length == 0) { return (fieldname + "="); }    // Required but null/empty need to transmit name
            return fieldname + "=" + fieldvalue;
        }
        public static string optional(string fieldname, string fieldvalue)
        {
            // A blank value yields "", which and() then drops entirely.
            if (string.IsNullOrEmpty(fieldvalue)) { return ""; }        // Optional is ignored
            if (fieldvalue.Trim().Length == 0) { return ""; }           // Optional is ignored
            return fieldname + "=" + fieldvalue;
        }
        public static string defaulted(string fieldname, string fieldvalue, string defaultvalue)
        {
            // defaulted("cur", null, "USD") gives "cur=USD". A non-blank value is sent untrimmed.
            if (string.IsNullOrEmpty(fieldvalue)) { return (fieldname + "=" + defaultvalue); }
            if (fieldvalue.Trim().Length == 0) { return (fieldname + "=" + defaultvalue); }
            return fieldname + "=" + fieldvalue;
        }
        // XML Parameters
        public static string xml(string fieldname, string fieldvalue, bool encode = true)
        {
            // Only the value is encoded; fieldname is inserted as given.
            if (encode)
            {
                return "<" + fieldname + ">" + XMLEncode(fieldvalue) + "</" + fieldname + ">";
            }
            return "<" + fieldname + ">" + fieldvalue + "</" + fieldname + ">";
        }
        /// <summary>
        /// Unlike xml(), encoding is off by default. A value equal to default_value is left out, so
        /// optionalxml("qty", "1", "1") gives "". This comparison is exact and untrimmed. Illegal
        /// characters are stripped after the blank checks, so a value made only of them still
        /// yields an empty element such as "&lt;f&gt;&lt;/f&gt;".
        /// </summary>
        public static string optionalxml(string fieldname, string fieldvalue, string default_value = "", bool encode = false, string illegalcharacters = "")
        {
            if (default_value == "")
            {
                if (string.IsNullOrEmpty(fieldvalue)) { return ""; }
                if (fieldvalue.Trim().Length == 0) { return ""; }
                return xml(fieldname, remove_illegalcharacters(fieldvalue, illegalcharacters), encode);
            }
            else
            {
                if (string.IsNullOrEmpty(fieldvalue)) { return ""; }
                if (fieldvalue == default_value) { return ""; }
                if (fieldvalue.Trim().Length == 0) { return ""; }
                return xml(fieldname, remove_illegalcharacters(fieldvalue, illegalcharacters), encode);
            }
        }
        // Remove list of characters from a field value.
        private static string remove_illegalcharacters(string fieldvalue, string illegalcharacters)
        {
            // Each listed character is removed wherever it occurs: "a-b c" with "- " gives "abc".
            if (string.IsNullOrEmpty(illegalcharacters)) return fieldvalue;
            char[] icc = illegalcharacters.ToCharArray();       // list of characters
            string retv = fieldvalue;
            foreach (char c in icc)
            {
                retv = retv.Replace(c.ToString(), string.Empty);
            }
            return retv;
        }

        // Some test calls can only be Yes or No
        public static string yesno(string s)
        {
            // The match is on substrings, so any text containing "1" (such as "10") gives "yes",
            // and anything unrecognised gives "no".
            if (s.ToUpper().Contains("YES") || s.ToUpper().Contains("TRUE") || s.ToUpper().Contains("1"))
            {
                return "yes";
            }
            else
            {
                return "no";
            }
        }
        /// <summary>
        /// When both a yes word and a no word appear, yes wins: "10" gives "yes". "none" contains
        /// "NO" and gives "no", and "" gives "".
        /// </summary>
        public static string optionalyesno(string s)
        {
            bool yes = false;
            bool no = false;
            if (s.ToUpper().Contains("YES") || s.ToUpper().Contains("TRUE") || s.ToUpper().Contains("1"))
            {
                yes = true;
            }
            if (s.ToUpper().Contains("NO") || s.ToUpper().Contains("FALSE") || s.ToUpper().Contains("0"))
            {
                no = true;
            }

            if ((!yes) && (!no)) return "";
            if (yes) return "yes";
            return "no";
        }


        /// <summary>
        /// Parsing uses the current culture. A null, empty or out-of-range input returns dflt.
        /// </summary>
        public static int safe_str_to_int(string s, int dflt)
        {
            int toInt;
            if (int.TryParse(s, out toInt))
            {
                return toInt;
            }
            return dflt;
        }

        /// <summary>
        /// This function and safe_str_to_datetime parse the same way. Any time of day in s is kept,
        /// and the current culture decides the date order.
        /// </summary>
        public static DateTime safe_str_to_date(string s, DateTime dflt)
        {
            DateTime todate = dflt;
            if (DateTime.TryParse(s, out todate))
            {
                return todate;
            }
            return dflt;
        }
        public static DateTime safe_str_to_datetime(string s, DateTime dflt)
        {
            DateTime todate = dflt;
            if (DateTime.TryParse(s, out todate))
            {
                return todate;
            }
            return dflt;
        }
        public static bool safe_str_to_bool(string s, bool dflt)
        {
            bool tobool = dflt;
            // The pipes force a whole-token match: "YE" becomes "|YE|", which is in neither list,
            // so dflt is returned. An empty s gives "||" and also falls back to dflt.
            string _s = "|" + s.Trim().ToUpper() + "|";
            string truestr = "|Y|YES|T|TRUE|1|";
            string falsestr = "|N|NO|F|FALSE|0|";
            if (truestr.Contains(_s))
            {
                return true;
            }
            else if (falsestr.Contains(_s))
            {
                return false;
            }
            return dflt;
        }
        public static double safe_str_to_double(string s, double dflt)
        {
            double todbl;
            // The current culture decides the decimal mark, so "1,5" may parse as 1.5 or fail
            // depending on the machine.
            if (double.TryParse(s, out todbl))
            {
                return todbl;
            }
            return dflt;
        }
        /// <summary>
        /// Cuts to the given places instead of rounding: 12.349 becomes 1234.9, then 1234, then
        /// "12.34". Scaling in double may cut one unit low when the product lands just under a
        /// whole number. F format with the invariant culture gives no group separators and a '.' mark.
        /// </summary>
        private static string DecimalPlaceNoRounding(double d, int decimalPlaces = 2)
        {
            // Math.Truncate cuts toward zero, so -1.239 becomes "-1.23".
            d *= Math.Pow(10, decimalPlaces);
            d = Math.Truncate(d);
            d /= Math.Pow(10, decimalPlaces);
            return String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F" + Math.Abs(decimalPlaces) + "}", d);
        }
        // safe_str_to_amount(f.AMOUNT.ToString(), "0.00")
        public static string safe_str_to_amount(string s, string dflt)
        {
            // The input is parsed with the current culture but written with '.', so "12.349" gives
            // "12.34". On failure dflt is returned as given, without reformatting.
            double todbl;
            if (double.TryParse(s, out todbl))
            {
                return DecimalPlaceNoRounding(todbl, 2);
            }
            return dflt;
        }

    }
}
