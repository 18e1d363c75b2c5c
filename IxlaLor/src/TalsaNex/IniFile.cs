/*
 * Wraps the Windows kernel32 profile functions to read and write values in one ini file whose path
 * is fixed in the constructor. Bare file names are resolved against the app domain's base
 * directory. The two read methods strip one pair of surrounding brackets from the section name,
 * while WriteProfileString passes the section unchanged.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TalsaNex
{
    public class IniFile
    {
        public string path;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string defvalue, StringBuilder retVal, int size, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileInt(string section, string key, int defvalue, string filePath);
        /// <summary>
        /// INIFile Constructor.
        /// </summary>
        public IniFile(string INIPath)
        {
            // Only a name with no ':', '\' or '/' counts as bare: "dev.ini" becomes BaseDirectory
            // + "dev.ini", while "cfg\dev.ini" is used as given.
            if (!INIPath.Contains(":") && !INIPath.Contains(@"\") && !INIPath.Contains("/"))
                path = AppDomain.CurrentDomain.BaseDirectory + INIPath;
            else
                path = INIPath;
        }
        /// <summary>
        /// Write value data.
        /// </summary>
        public void WriteProfileString(string Section, string Key, string Value)
        {
            // The path field is public and may be set to null, in which case the write is skipped
            // silently.
            if (path != null)
                WritePrivateProfileString(Section, Key, Value, this.path);
        }
        /// <summary>
        /// Fetch value data.
        /// </summary>
        public string GetProfileString(string Section, string Key, string defvalue)
        {
            // The buffer holds 255 characters, so the API truncates longer values.
            StringBuilder sbBuffer = new StringBuilder(255);
            // For example "[Main]" becomes "Main"; "[]" has length 2 and is passed unchanged.
            string fixSection = Section;
            // trim section brackets at begining and end
            if (fixSection.Length > 2 && fixSection.Substring(0, 1) == "[" && fixSection.Substring(fixSection.Length - 1, 1) == "]")
                fixSection = fixSection.Substring(1, fixSection.Length - 2);

            if (path != null)
            {
                // The character count is not used; the buffer holds the value, or defvalue when
                // the key is missing.
                int i = GetPrivateProfileString(fixSection, Key, defvalue, sbBuffer, 255, this.path);
                return sbBuffer.ToString();
            }
            else
                return String.Empty;
        }
        public int GetProfileInt(string Section, string Key, int defvalue)
        {
            string fixSection = Section;
            // trim section brackets at begining and end
            if (fixSection.Length > 2 && fixSection.Substring(0, 1) == "[" && fixSection.Substring(fixSection.Length - 1, 1) == "]")
                fixSection = fixSection.Substring(1, fixSection.Length - 2);

            if (path != null)
                return GetPrivateProfileInt(fixSection, Key, defvalue, this.path);
            else
                return defvalue;
        }
    }
}
