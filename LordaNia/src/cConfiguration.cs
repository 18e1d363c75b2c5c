/*
 * Holds the program's proxy and logging settings as process-wide static state and fills them from
 * an XML-like config file. Load resets every setting through Clear, then, if the file exists,
 * reads its text with Load_As_String and passes it to FromXML. FromXML clears again and parses the
 * General section field by field with the cUtilities helpers. Because the state is static, each
 * load replaces whatever an earlier load set.
 */
using System.IO;
using System.Reflection;


namespace LordaNia
{
    class cConfiguration
    {

        private static string proxy_ip_;
        public static string proxy_ip
        {
            get { return proxy_ip_; }
            set { proxy_ip_ = value; }
        }

        private static int proxy_port_;
        public static int proxy_port
        {
            get { return proxy_port_; }
            set { proxy_port_ = value; }
        }

        private static string proxy_username_;
        public static string proxy_username
        {
            get { return proxy_username_; }
            set { proxy_username_ = value; }
        }

        private static string proxy_password_;
        public static string proxy_password
        {
            get { return proxy_password_; }
            set { proxy_password_ = value; }
        }

        private static bool proxy_preconfig_;
        public static bool proxy_preconfig
        {
            get { return proxy_preconfig_; }
            set { proxy_preconfig_ = value; }
        }

        private static bool log_;
        public static bool log
        {
            get { return log_; }
            set { log_ = value; }
        }


        /// <summary>
        /// The path is built from the entry assembly's folder, so the file is looked for beside the
        /// executable whatever the current working directory is; the separator is written in as a
        /// backslash.
        /// </summary>
        public static string Default_ConfigFileName()
        {
            // We use the folder that this executable stands in as the starting folder.
            string spath = System.IO.Path.GetDirectoryName(
                System.IO.Path.GetFullPath(Assembly.GetEntryAssembly().Location)) + @"\TaldeTo.cfg";

            return spath;
        }

        public static void FromXML(string xml)
        {
            Clear();
            FromXML_General(xml);
        }

        public static void Clear()
        {
            Clear_General();
        }

        /// <summary>
        /// Callers see these values when no config file exists, because Load clears first and only
        /// parses a file that is present.
        /// </summary>
        public static void Clear_General()
        {
            proxy_ip = "";
            proxy_port = 0;
            proxy_username = "";
            proxy_password = "";
            proxy_preconfig = false;
            log = true;
        }

        /// <summary>
        /// Each field is searched for only inside the text of the General element, so a ProxyIP tag
        /// outside it is ignored. A missing or unparsable value falls back to the default passed to
        /// the helper; for example, ProxyPort "abc" gives 0.
        /// </summary>
        public static void FromXML_General(string xml)
        {
            string general = cUtilities.XMLExtract(xml, "General", "");

            proxy_ip = cUtilities.XMLExtract(general, "ProxyIP", "");
            proxy_port = cUtilities.safe_str_to_int(cUtilities.XMLExtract(general, "ProxyPort", "0"), 0);
            proxy_username = cUtilities.Decrypt(cUtilities.XMLExtract(general, "ProxyUsername", ""));
            proxy_password = cUtilities.Decrypt(cUtilities.XMLExtract(general, "ProxyPassword", ""));
            proxy_preconfig = cUtilities.safe_str_to_bool(cUtilities.XMLExtract(general, "ProxyPreConfig", "N"), false);
            log = cUtilities.safe_str_to_bool(cUtilities.XMLExtract(general, "Log", "N"), true);
        }

        /// <summary>
        /// Returns an empty string rather than throwing when the file does not exist.
        /// </summary>
        public static string Load_As_String(string configfilename = "")
        {
            string result = "";

            if (string.IsNullOrWhiteSpace(configfilename))
            {
                configfilename = Default_ConfigFileName();
            }

            if (File.Exists(configfilename))
            {
                result = File.ReadAllText(configfilename);
            }

            return result;
        }

        /// <summary>
        /// Because Clear runs before the existence check, a missing file resets every setting
        /// instead of keeping values from a previous load.
        /// </summary>
        public static void Load(string configfilename = "")
        {
            Clear();

            if (string.IsNullOrWhiteSpace(configfilename))
            {
                configfilename = Default_ConfigFileName();
            }

            if (File.Exists(configfilename))
            {

                string xml = Load_As_String(configfilename);

                FromXML(xml);
            }
        }
    }
}
