/*
 * Provides lenient string helpers for reading configuration: a tag extractor for simple XML text,
 * and number and boolean parsers that return a caller-given default instead of throwing on bad
 * input.
 */
using System;
using System.Linq;

namespace LordaNia
{
    class cUtilities
    {
        /// <summary>
        /// Tags are matched without regard to case by uppercasing both sides, but the value is cut
        /// from raw_xml, so it keeps its original case. Only the first opening and first closing
        /// tag count, and empty content or a closing tag before the opening one gives defaultvalue.
        /// Example: "&lt;Port&gt;80&lt;/Port&gt;" with token "port" yields "80".
        /// </summary>
        public static string XMLExtract(string raw_xml, string token, string defaultvalue = "")
        {
            string xml = raw_xml.ToUpper();
            string tokenleft = "<" + token.ToUpper().ToString() + ">";
            string tokenright = "</" + token.ToUpper().ToString() + ">";

            if (xml.Contains(tokenleft) && xml.Contains(tokenright))
            {
                int start_xml = xml.IndexOf(tokenleft);
                int start_res = start_xml + tokenleft.Length;

                int end_xml = xml.IndexOf(tokenright);
                int t = end_xml - start_res;

                if (t > 0)
                {
                    return raw_xml.Substring(start_res, t);
                }
                else
                    return defaultvalue;
            }
            else
                return defaultvalue;
        }


        public static string Decrypt(string encrypted_string)
        {
            return encrypted_string;
        }

        public static string Encrypt(string unencrypted_string)
        {
            return unencrypted_string;
        }

        /// <summary>
        /// TryParse fails on non-numeric text and on values outside the Int32 range, and both cases
        /// return dflt.
        /// </summary>
        public static int safe_str_to_int(String s, int dflt)
        {
            int n = 0;
            if (Int32.TryParse(s, out n))
            {
                return n;
            }
            else
                return dflt;
        }

        public static bool safe_str_to_bool(String s, bool dflt)
        {
            bool b = dflt; // b can be Y/YES/T/TRUE/1

            // Wrapping the input in pipes makes the search match whole entries only. " yes "
            // becomes "|YES|" and is found, while "ES" becomes "|ES|" and is not, so it returns
            // dflt.
            String ss = "|" + s.Trim().ToUpper() + "|";
            String true_list = "|Y|YES|T|TRUE|1|";
            String false_list = "|N|NO|F|FALSE|0|";

            if (true_list.Contains(ss))
            {
                return true;
            }
            else if (false_list.Contains(ss))
            {
                return false;
            }
            else
                return dflt;
        }
    }
}
