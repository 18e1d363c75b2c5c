/*
 * Provides static helpers for posting form data over HTTP, building and reading simple XML and
 * query strings, converting strings to typed values, validating card data, renaming files and
 * splitting CSV text. HttpPost reads a reply in which the server's fields sit in XML tags, pulled
 * out one by one with XMLExtract, which in turn uses XMLDecode. HttpPostText keeps the whole body
 * as text instead. Both fill a reply object through FakeReply or FakeReplyText whenever no usable
 * server reply exists. The query-string helpers (parameters, and, required, optional, defaulted)
 * and the XML writers (xml, optionalxml, tabs) return fragments that callers concatenate. No state
 * is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Threading;

namespace VeldaTo
{
    public static class cUtilities
    {
      /// <summary>
      /// Posts postData as a form body and returns a reply whose response, responseurl,
      /// responsecode and description come from same-named tags in the server's body. Every failure
      /// path is folded into the reply rather than thrown, except exceptions other than
      /// WebException.
      /// </summary>
      public static cHttpPostReply HttpPost(string url, string postData, int timeout)
        {
            // A timeout of 0 means 30 seconds; the value is in seconds and is multiplied by 1000
            // below.
            if (timeout == 0) { timeout = 30; }
            cHttpPostReply reply=new cHttpPostReply();
            reply.Clear();
            reply.senddata = postData;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Proxy = null;
                req.Method = "POST";
                req.Timeout = (1000 * timeout); // note this timeout it milliseconds;
                req.ContentType = "application/x-www-form-urlencoded";
                // ContentLength counts UTF-8 bytes, not characters, so a body with non-ASCII text
                // still declares the length that is actually written.
                req.ContentLength = Encoding.UTF8.GetByteCount(postData);
                byte[] data = Encoding.UTF8.GetBytes(postData);
                Stream stream = req.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();
                HttpWebResponse response = (HttpWebResponse)req.GetResponse();
                try
                {
                    // Only status 200 parses the body; GetResponse throws a WebException for error
                    // statuses, so the else branch only sees other statuses it returns normally.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        stream = response.GetResponseStream();
                        try
                        {
                            using (var reader = new StreamReader(stream))
                            {
                                reply.recvdata = reader.ReadToEnd();
                                string raw_xml_data = reply.recvdata;
                                // Tag lookup is case-insensitive and missing tags leave an empty
                                // string, so a body without these tags yields blank fields rather
                                // than an error.
                                reply.response = XMLExtract(raw_xml_data, "response");
                                reply.responseurl = XMLExtract(raw_xml_data, "responseurl");
                                reply.responsecode = XMLExtract(raw_xml_data, "responsecode");
                                reply.description = XMLExtract(raw_xml_data, "description");
                            };
                        }
                        finally
                        {
                            stream.Close();
                        };
                    }
                    else { reply = FakeReply(reply, "Error", "Http returned an error code of " + response.StatusCode.ToString(), url); }
                }
                finally
                {
                    response.Close();
                };
            }
            catch (WebException exc)
            {
                // A null Response means no HTTP reply arrived (for example a timeout or DNS
                // failure), so only the exception message can be reported.
                if (exc.Response == null)
                {
                    reply = FakeReply(reply, "Error", exc.Message, url);
                }
                else
                {
                    // For an HTTP error status the server's error body is kept in recvdata and
                    // also used as the description.
                    Stream stream = ((HttpWebResponse)(exc.Response)).GetResponseStream();
                    using (var reader = new StreamReader(stream))
                    {
                        reply.recvdata = reader.ReadToEnd();
                        reply = FakeReply(reply, "Error", reply.recvdata, url);
                    };
                }
            };
            return reply;
        }


        /// <summary>
        /// Same request as HttpPost, but the whole body is returned as datablock on status 200,
        /// with numeric responsecode 0 for success and 2 for any error.
        /// </summary>
        internal static cHttpPostReplyText HttpPostText(string url, string postData, int timeout)
        {
            if (timeout == 0) { timeout = 30; }
            cHttpPostReplyText reply = new cHttpPostReplyText();
            reply.Clear();
            reply.senddata = postData;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Proxy = null;
                req.Method = "POST";
                req.Timeout = (1000 * timeout); // note this timeout it milliseconds;
                req.ContentType = "application/x-www-form-urlencoded";
                req.ContentLength = Encoding.UTF8.GetByteCount(postData);
                byte[] data = Encoding.UTF8.GetBytes(postData);
                Stream stream = req.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();
                HttpWebResponse response = (HttpWebResponse)req.GetResponse();
                try
                {
                    try
                    {
                        // The body is read before the status is checked so a non-200 reply can
                        // still report the server's text as its description.
                        stream = response.GetResponseStream();
                        using (var reader = new StreamReader(stream))
                        {
                            reply.recvdata = reader.ReadToEnd();
                        };
                    }
                    catch
                    {
                        // Any failure while reading the body leaves this fixed text in place of
                        // data, and the status check below still runs.
                        reply.recvdata = "No Data Received";
                    }

                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        reply = FakeReplyText(reply, "Success", 0, "OK", url);
                        reply.datablock = reply.recvdata;
                    }
                    else { reply = FakeReplyText(reply, "Error", 2, reply.recvdata, url); }
                }
                finally
                {
                    response.Close();
                };
            }
            catch (WebException exc)
            {
                if (exc.Response == null)
                {
                    reply = FakeReplyText(reply, "Error", 2, exc.Message, url);
                }
                else
                {
                    Stream stream = ((HttpWebResponse)(exc.Response)).GetResponseStream();
                    using (var reader = new StreamReader(stream))
                    {
                        reply.recvdata = reader.ReadToEnd();
                        reply = FakeReplyText(reply, "Error", 2, reply.recvdata, url);
                    };
                }
            };
            return reply;
        }

        /// <summary>
        /// Overwrites the four result fields on the given reply and returns the same object;
        /// responsecode is always the string "2" here, the marker callers of HttpPost see for
        /// locally built errors.
        /// </summary>
        public static cHttpPostReply FakeReply(cHttpPostReply reply, string _response, string _description, string url)
        {
            reply.response = _response;            
            reply.responsecode = "2";
            reply.description = _description;
            reply.responseurl = url;
            return reply;
        }

        /// <summary>
        /// Like FakeReply but with a caller-supplied numeric code; HttpPostText passes 0 for
        /// success and 2 for errors.
        /// </summary>
        public static cHttpPostReplyText FakeReplyText(cHttpPostReplyText reply, string _response,int code, string _description, string url)
        {
            reply.response = _response;
            reply.responsecode = code;
            reply.description = _description;
            reply.responseurl = url;
            return reply;
        }

        // these two routines are just placeholders for future use
        public static string Decrypt(string encrypted_string)
        {
            // Returns the input unchanged, so callers currently store and compare plain text.
            string result = encrypted_string;
            return result;
        }
        public static string Encrypt(string unencrypted_string)
        {
            string result = unencrypted_string;
            return result;
        }

        /// <summary>
        /// Percent-escapes s for a URI and then passes the result through XMLEncode, so any of
        /// &amp; &lt; &gt; ' " left by the URI escaping are also entity-encoded for embedding in
        /// XML.
        /// </summary>
        public static string UrlEncode(string s)
        {
            string result = XMLEncode(Uri.EscapeDataString(s));
            return result;
        }

        public static string XMLEncode(string s)
        {
            string result = String.Empty;
            if (null != s)
            {
                result = s;
                // The ampersand must be replaced first; done later, the & in "&lt;" would be
                // encoded again, turning "<" into "&amp;lt;".
                result = result.Replace("&", "&amp;");
                result = result.Replace("<", "&lt;");
                result = result.Replace(">", "&gt;");
                result = result.Replace("'", "&apos;");
                result = result.Replace("\"", "&quot;");
            }
            return result;
        }

        /// <summary>
        /// Reverses XMLEncode for the five standard entities; a null input gives an empty string.
        /// </summary>
        public static string XMLDecode(string s)
        {
            string result = String.Empty;
            if (null != s)
            {
                result = s;

                // Carriage returns and line feeds are removed entirely, so a value spread over
                // several lines comes back joined into one line.
                result = result.Replace("\r", "");
                result = result.Replace("\n", "");

                result = result.Replace("&lt;", "<");
                result = result.Replace("&gt;", ">");
                result = result.Replace("&quot;", "\"");
                result = result.Replace("&apos;", "'");
                // "&amp;" is decoded last so "&amp;lt;" becomes "&lt;" and not "<".
                result = result.Replace("&amp;", "&");
            }
            return result;
        }

        /// <summary>
        /// Moves old_filename to new_filename, first deleting any existing target, and returns
        /// new_filename on success or an empty string if the source is missing or every attempt
        /// fails.
        /// </summary>
        internal static string SafeFileRename(string old_filename, string new_filename, delLog Log)
        {
            string result = "";

            if (File.Exists(old_filename))
            {
                // Up to three attempts; each failure logs the remaining count and waits one
                // second, including after the last failure, so a total failure costs about three
                // seconds.
                int retries = 3;
                bool successful=false;
                do
                {
                    try
                    {
                        // Kept separate from the deletion below so that the log shows the target
                        // existed even when the delete itself throws.
                        if (File.Exists(new_filename)) {
                            Log("SafeFileRename : new_filename (" + new_filename + ") already exists.", false);
                        }
                        // must first delete any pre-existing new_file
                        if (File.Exists(new_filename)) 
                        {
                            File.Delete(new_filename);
                            Log("SafeFileRename : pre-existing new_filename deleted", false); 
                        }
                        File.Move(old_filename, new_filename);
                        Log("SafeFileRename : old_filename (" + old_filename + ") renamed to new_filename (" + new_filename + ")", false);
                        successful = true; result = new_filename;
                    }
                    catch(Exception exc)
                    {
                        retries--;
                        Log("SafeFileRename encountered an exception (" + retries.ToString() + "): " + exc.Message, false);
                        Thread.Sleep(1000);
                    }
                } while (!successful && (retries>0));
            }
            else
            {
                Log("SafeFileRename : old_filename (" + old_filename + ") does not exist", false);
            }
            return result;
        }

        /// <summary>
        /// Returns the decoded text between the first &lt;token&gt; and the first &lt;/token&gt;,
        /// matched case-insensitively, or defaultvalue if either tag is missing or nothing lies
        /// between them.
        /// </summary>
        public static string XMLExtract(string raw_xml, string token, string defaultvalue = "")
        {
            string result = defaultvalue;

            // Upper-cased copies are used only to locate tags; the value itself is cut from
            // raw_xml so its original case is kept.
            string raw = raw_xml.ToUpper();
            string tok = token.ToUpper().ToString();

            string prefix = "<" + tok + ">";
            string suffix = "</" + tok + ">";

            if ((raw.Contains(prefix)) && (raw.Contains(suffix)))
            {
                int ofs1 = raw.IndexOf(prefix);
                int foldstart = ofs1 + prefix.Length;// don't include start tag
                int ofs2 = raw.IndexOf(suffix);
                // Example: in "<a>xy</a>" the start tag ends at 3 and the end tag begins at 5,
                // giving length 2 and "xy"; if the end tag comes first the length is negative and
                // the default is kept.
                int foldfinish = ofs2 - foldstart;// don't include end tag
                int foldlength = foldfinish;
                if (foldlength > 0) { result = XMLDecode(raw_xml.Substring(foldstart, foldlength)); }
            }

            return result;
        }

        /// <summary>
        /// Returns the tag's integer value, or 0 when the tag is missing, empty or not a valid
        /// integer.
        /// </summary>
        public static int XMLExtractI(string raw_xml, string token)
        {
            string s=XMLExtract(raw_xml, token, "");
            int x = 0;
            if (!int.TryParse(s, out x)) { x = 0; };
            return x;
        }

        /// <summary>
        /// Reads the file line by line and appends Environment.NewLine after each line, so line
        /// endings are normalised and the text always ends with a newline unless the file is empty.
        /// </summary>
        internal static string ReadLockedFileAllText(string filename)
        {
            string value = "";
            FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
            StreamReader reader = new StreamReader(fs);
            while (!reader.EndOfStream)
            {
                string line= reader.ReadLine();
                value += line+Environment.NewLine;
            }
            reader.Close();
            fs.Close();
            return value;
        }

        /// <summary>
        /// States of the character scanner in XMLExtractAll: probation means a '&lt;' was seen
        /// inside a body and the next '/' decides whether it starts an end tag.
        /// </summary>
        private enum parse_mode { none = 0, starttag = 1, body = 2, probation = 3, endtag = 4 };

        /// <summary>
        /// Scans raw_xml one character at a time and adds each start tag's name with the text up to
        /// the next "&lt;/" to userfields. Tags whose upper-cased name is in fields2skip are left
        /// out, so that list must hold upper-case names. Keys keep their original case, values are
        /// not XML-decoded, and a repeated tag name makes Dictionary.Add throw.
        /// </summary>
        public static void XMLExtractAll(string raw_xml, Dictionary<string, string> userfields, List<string> fields2skip)
        {
            parse_mode mode = parse_mode.none;
            string starttag = "";
            string xmlbody = "";
            char c;

            char[] array = raw_xml.ToCharArray();
            for (int i = 0; i < array.Length; i++)
            {
                c = array[i];
                // Example: "<a>1</a>" goes none to starttag at '<', body at '>', probation at the
                // second '<', endtag at '/', where ("a","1") is stored, and back to none at the
                // final '>'.
                if (c == '<')
                {
                    switch (mode)
                    {
                        case parse_mode.none:
                            {
                                mode = parse_mode.starttag;
                                starttag = "";
                                xmlbody = "";
                                break;
                            }
                        case parse_mode.body:
                            {
                                // Characters other than '/' arriving in probation match no case
                                // and are dropped, so for nested tags the outer tag is stored with
                                // the text collected before the inner '<'.
                                mode = parse_mode.probation;
                                break;
                            }
                    }
                }
                else if (c == '/')
                {
                    switch (mode)
                    {
                        case parse_mode.body:
                            {
                                xmlbody += c;
                                break;
                            }
                        case parse_mode.probation:
                            {
                                mode = parse_mode.endtag;
                                // A skipped field does not clear starttag and xmlbody here; they
                                // are cleared when the next '<' starts a new tag.
                                if (!fields2skip.Contains(starttag.ToUpper()))
                                {
                                    userfields.Add(starttag, xmlbody);
                                    starttag = ""; xmlbody = "";
                                };
                                break;
                            }
                    }
                }
                else if (c == '>')
                {
                    switch (mode)
                    {
                        case parse_mode.starttag:
                            {
                                mode = parse_mode.body;
                                break;
                            }
                        case parse_mode.endtag:
                            {
                                mode = parse_mode.none;
                                break;
                            }
                    }
                }
                else
                {
                    // Any characters of a start tag, including attributes, become part of the key,
                    // while text between tags in none or endtag mode is ignored.
                    switch (mode)
                    {
                        case parse_mode.starttag:
                            {
                                starttag += c;
                                break;
                            }
                        case parse_mode.body:
                            {
                                xmlbody += c;
                                break;
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Returns an empty string for null or all-whitespace input so the first query fragment can
        /// be built without a leading separator.
        /// </summary>
        public static string parameters(string parameter)
        {
            if (string.IsNullOrEmpty(parameter)) { return ""; };
            if (parameter.Trim().Length == 0) { return ""; };
            return parameter;
        }

        public static string and(string nextparameter)
        {
            if (string.IsNullOrEmpty(nextparameter)) { return ""; };
            if (nextparameter.Trim().Length == 0) { return ""; };
            return "&" + nextparameter;
        }

        /// <summary>
        /// Always emits "name=" even for a blank value, so the field is present in the query;
        /// values are not URL-encoded here.
        /// </summary>
        public static string required(string fieldname, string fieldvalue)
        {
            if (string.IsNullOrEmpty(fieldvalue)) { return fieldname + "="; };
            if (fieldvalue.Trim().Length == 0) { return fieldname + "="; };
            return fieldname + "=" + fieldvalue;
        }

        public static string optional(string fieldname, string fieldvalue)
        {
            if (string.IsNullOrEmpty(fieldvalue)) { return ""; };
            if (fieldvalue.Trim().Length == 0) { return ""; };
            return fieldname + "=" + fieldvalue;
        }

        /// <summary>
        /// Example: defaulted("qty", " ", "1") returns "qty=1", while defaulted("qty", "5", "1")
        /// returns "qty=5".
        /// </summary>
        public static string defaulted(string fieldname, string fieldvalue, string defaultvalue)
        {
            if (string.IsNullOrEmpty(fieldvalue)) { return fieldname + "=" + defaultvalue; };
            if (fieldvalue.Trim().Length == 0) { return fieldname + "=" + defaultvalue; };
            return fieldname + "=" + fieldvalue;
        }

        /// <summary>
        /// Returns num tab characters, or an empty string when num is zero or negative.
        /// </summary>
        public static string tabs(int num)
        {
            if (num > 0)
            {
                string result = "";
                for (int i = 0; i < num; i++) { result += "\t"; };
                return result;
            }
            else { return ""; }
        }

        /// <summary>
        /// Wraps fieldvalue in &lt;fieldname&gt; tags, with tabsbefore tabs before the start tag
        /// and tabsafter tabs inside, just before the end tag. With encode set the value goes
        /// through XMLEncode; otherwise it is inserted as given, for example when it is already
        /// XML.
        /// </summary>
        public static string xml(string fieldname, string fieldvalue, int tabsbefore = 0, int tabsafter = 0, bool encode=true)
        {
            if (encode) { return tabs(tabsbefore) + "<" + fieldname + ">" + XMLEncode(fieldvalue) + tabs(tabsafter) + "</" + fieldname + ">"; }
            return tabs(tabsbefore) + "<" + fieldname + ">" + fieldvalue + tabs(tabsafter) + "</" + fieldname + ">";
        }

        /// <summary>
        /// Returns an empty string for a null or all-whitespace value, so an optional element can
        /// be appended without checks; otherwise it builds an encoded element through xml.
        /// </summary>
        public static string optionalxml(string fieldname, string fieldvalue, int tabsbefore, int tabsafter)
        {
            if (string.IsNullOrEmpty(fieldvalue)) { return ""; };
            if (fieldvalue.Trim().Length == 0) { return ""; };
            return xml(fieldname, fieldvalue, tabsbefore=0, tabsafter=0);
        }

        /// <summary>
        /// Matches by substring and without case, so "Yes", "true", "1" and also "10" give "yes";
        /// anything else gives "no".
        /// </summary>
        public static string yesno(string s)
        {
            if ( s.ToUpper().Contains("YES") || s.ToUpper().Contains("TRUE") || s.ToUpper().Contains("1")) {return "yes"; }
            return "no";
        }

        /// <summary>
        /// Returns "yes", "no" or an empty string when the text matches neither set of words.
        /// </summary>
        public static string optionalyesno(string s)
        {
            bool thereisaconcensus_about_yes = (s.ToUpper().Contains("YES") || s.ToUpper().Contains("TRUE") || s.ToUpper().Contains("1"));
            bool thereisaconcensus_about_no = (s.ToUpper().Contains("NO") || s.ToUpper().Contains("FALSE") || s.ToUpper().Contains("0"));

            if (thereisaconcensus_about_yes || thereisaconcensus_about_no)
            {
                // Yes wins when both sets match, so "NOT TRUE" gives "yes" because it contains
                // TRUE.
                if (thereisaconcensus_about_yes) { return "yes"; };
                return "no";
            }
            return "";
        }

        /// <summary>
        /// Parses with int.TryParse and returns dflt for null, empty, out-of-range or non-numeric
        /// text.
        /// </summary>
        public static int safe_str_to_int(string s, int dflt)
        {
            int result=0;
            if (int.TryParse(s, out result))
            {
                return result;
            }
            else
            {
                return dflt;
            }
        }

        /// <summary>
        /// Uses double.TryParse with the current culture, so the accepted decimal separator depends
        /// on the machine's settings; failures return dflt.
        /// </summary>
        public static double safe_str_to_double(string s, double dflt)
        {
            double result = 0.0;
            if (double.TryParse(s, out result))
            {
                return result;
            }
            else
            {
                return dflt;
            }
        }

        /// <summary>
        /// Accepts only whole tokens Y, YES, T, TRUE, 1 or N, NO, F, FALSE, 0, ignoring case and
        /// surrounding spaces; anything else returns dflt.
        /// </summary>
        public static bool safe_str_to_bool(string s, bool dflt)
        {
            bool result = dflt;
            // The pipes make matches whole-token: "ES" becomes "|ES|", which neither list
            // contains, and an empty string becomes "||", which also falls through to dflt.
            string chk = "|" + s.Trim().ToUpper() + "|";
            string pos = "|Y|YES|T|TRUE|1|";
            string neg = "|N|NO|F|FALSE|0|";
            if (pos.Contains(chk)) { return true; };
            if (neg.Contains(chk)) { return false; };
            return dflt;
        }

        /// <summary>
        /// Uses the same DateTime.TryParse as safe_str_to_datetime, so any time part in s is kept;
        /// failures return dflt.
        /// </summary>
        public static DateTime safe_str_to_date(string s, DateTime dflt)
        {
            DateTime result = dflt;
            if ( DateTime.TryParse(s, out result) )
            {
                return result;
            }
            else
            {
                return dflt;
            }
        }

        public static DateTime safe_str_to_datetime(string s, DateTime dflt)
        {
            DateTime result = dflt;
            if ( DateTime.TryParse(s, out result) )
            {
                return result;
            }
            else
            {
                return dflt;
            }
        }

        /// <summary>
        /// Returns the day number of Date's calendar date using integer arithmetic; the time of day
        /// is ignored.
        /// </summary>
        public static long ConvertToJulian(DateTime Date)
        {
            int year, month, day;
            month = Date.Month;
            day = Date.Day;
            year = Date.Year;

            // January and February count as months 13 and 14 of the previous year, so a leap day
            // falls at the end of the counting year and the month formula needs no leap test.
            if (month < 3) { month = month + 12; year = year - 1; };
            // Example: 2000-01-01 becomes month 13 of 1999, giving 1 + 306 + 729635 + 499 - 19 + 4
            // + 1721119 = 2451545.
            long JulianDate =
                 (day + (153 * month - 457) / 5 + 365 * year + year / 4
                 - year / 100 + year / 400 + 1721119);
            return JulianDate;
        }

        //Verify Credit Card number is valid
        public static bool IsAValidCreditCardNumber(string creditCardNumber)
        {
            // Spaces, dashes and any other non-digits are removed before the length and checksum
            // tests, so "4111-1111-1111-1111" is checked as its 16 digits.
            creditCardNumber=Regex.Replace(creditCardNumber, "[^0-9]", ""); // eliminate any non-numeric character

            int intCCLength = creditCardNumber.Length;
            // Only 13 to 16 digits are accepted; any other length returns false without a
            // checksum.
            if (intCCLength >= 13 && intCCLength <= 16)
            {
                int sum = 0;
                int Nsum = 0;
                char[] creditCardArray = new char[intCCLength];
                creditCardArray = creditCardNumber.ToCharArray();
                // Reversing puts the check digit at index 0, so every odd index is a digit to
                // double; subtracting 48 below turns a digit character's code into its value.
                Array.Reverse(creditCardArray, 0, intCCLength); //credit card digits are reversed             
                for (int i = 0; i < intCCLength; i++)
                {
                    //Even digits in reverse
                    if (i % 2 == 0)
                    {
                        //Add up all the even digits in reverse as they are
                        sum += Convert.ToInt32(creditCardArray.GetValue(i)) - 48;
                    }
                    //Odd digits in reverse
                    else
                    {
                        //Double the odd digits in reverse
                        int odd = ((Convert.ToInt32(creditCardArray[i]) - 48) * 2);

                        //Check if the doubled number is greater than 9
                        //Subtract 9 from number greater than 9
                        if (odd > 9)
                        {
                            // Subtracting 9 equals adding the two digits of the doubled value, for
                            // example 7 doubled is 14, and 1 + 4 = 5 = 14 - 9.
                            odd -= 9;
                        }
                        Nsum += odd;
                    }
                }
                //Check if the modulo of the addition of the odd and even numbers is zero (for real credit card numbers);
                if ((sum + Nsum) % 10 == 0)
                {
                    // Example: for "4111111111111111" the undoubled digits add to 8 and the
                    // doubled ones to 14 + 8 = 22, so the total of 30 passes.
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        // Determines if credit card number is Visa
        public static bool isVisa(string creditCardNumber)
        {
            // Matches 13 or 16 digits starting with 4; unlike IsAValidCreditCardNumber these
            // pattern checks do not strip spaces or dashes, so the number must be digits only.
            return Regex.IsMatch(creditCardNumber, "^4[0-9]{12}(?:[0-9]{3})?$");
        }

        // Detemines if credit card number is MasterCard
        public static bool isMasterCard(string creditCardNumber)
        {
            // Matches 16 digits starting with 51 to 55.
            return Regex.IsMatch(creditCardNumber, "^5[1-5][0-9]{14}$");
        }

        // Detemines if credit card number is American Express
        public static bool isAmericanExpress(string creditCardNumber)
        {
            // Matches 15 digits starting with 34 or 37.
            return Regex.IsMatch(creditCardNumber, "^3[47][0-9]{13}$");
        }

        // Detemines if credit card number is Discover
        public static bool isDiscover(string creditCardNumber)
        {
            // Matches 16 digits starting with 6011 or with 65 followed by any two digits.
            return Regex.IsMatch(creditCardNumber, "^6(?:011|5[0-9]{2})[0-9]{12}$");
        }

        // Get card type
        public static string CardType(string cardnumber)
        {
            // Returns the first matching brand name in the order Visa, MasterCard, American
            // Express, Discover, or an empty string when none matches.
            if (isVisa(cardnumber)) { return "Visa"; }
            else
            {
                if (isMasterCard(cardnumber)) { return "MasterCard"; }
                else
                {


                    if (isAmericanExpress(cardnumber)) { return "American Express"; }
                    else
                    {
                        if (isDiscover(cardnumber)) { return "Discover"; }
                        else { return ""; }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the card is expired, that is when the month and year are before the
        /// current month; a card stays valid through its expiry month.
        /// </summary>
        public static bool isExpired(int m, int y)
        {
            bool result = false;
            int current_month = DateTime.Today.Month;
            // Only the last two digits of both years are compared, so 2027 and 27 are treated
            // alike.
            int current_year = DateTime.Today.Year % 100;
            y %= 100;
            // Here result means still valid, and it is negated on return.
            if (y > current_year) { result = true; }
            else
            {
                // Example: in May of year 24, (5, 24) is still valid and returns false, while (4,
                // 24) returns true.
                if (y == current_year) { result = m >= current_month; };
            }
            return !result;
        }

        /// <summary>
        /// Maps the exact upper-case letters V, M, A and D to names and anything else to "Unknown";
        /// these labels differ from CardType's, for example "Mastercard" and "Amex".
        /// </summary>
        public static string Char2CardName(string symbol)
        {
            if (symbol == "V") { return "Visa"; }
            else
            {
                if (symbol == "M") { return "Mastercard"; }
                else
                {
                    if (symbol == "A") { return "Amex"; }
                    else
                    {
                        if (symbol == "D") { return "Discover"; }
                        return "Unknown";
                    }
                }
            }
        }

        /// <summary>
        /// Removes every comma from p and keeps all other characters in order.
        /// </summary>
        public static string no_commas(string p)
        {
            char[] array = p.ToCharArray();
            string result = "";
            foreach (char c in array)
            {
                if (c != ',') { result += c.ToString(); };
            }
            return result;
        }

        public static string add_double_quotes(string p)
        {
            return "\"" + p + "\"";
        }

        public static string remove_double_quotes(string p)
        {
            char[] array = p.ToCharArray();
            string result = "";
            foreach (char c in array)
            {
                if (c != '\"') { result += c.ToString(); };
            }
            return result;
        }

        /// <summary>
        /// Splits one line of comma-separated text into fields, treating commas inside double
        /// quotes as part of the field.
        /// </summary>
        internal static List<string> Smart_CSV_Reader(string csv)
        {
            List<string> ary = new List<string>();

            if (csv.Contains("\"")) // you have to process the text in case the comma is embedded within doublequotes
            {
                bool mode_irrelevant = false;
                string s = "";
                int q = csv.Length;
                int i = 0;
                while (i < q)
                {
                    char c = csv[i];
                    switch (c)
                    {
                        case '"':
                            {
                                // Each quote toggles quoted mode and is itself dropped, so a
                                // doubled quote "" adds nothing to the field.
                                mode_irrelevant = !mode_irrelevant;
                                break;

                            }
                        case ',':
                            {
                                if (mode_irrelevant)
                                {
                                    s += c;
                                }
                                else
                                {
                                    // Only commas outside quotes end a field; inside quotes they
                                    // are appended to the current field.
                                    ary.Add(s); s = "";
                                }
                                break;
                            }
                        default:
                            {
                                s += c;
                                break;
                            }
                    }
                    i++;

                }
                // An empty last field is dropped on this path, so 'x,"y",' gives two fields,
                // whereas unquoted text split by the call below keeps a trailing empty field.
                if (s.Length > 0) { ary.Add(s); };
            }
            else { ary = csv.Split(',').ToList<string>(); };

            return ary;
        }
    }
}
