/*
 * Formats log lines as a month-day timestamp with milliseconds, the level, the tag and the
 * message. I, W and E raise these lines through UniMagSDK.OnLogEvent, gated by the static Enabled
 * switch, which starts on. WF ignores Enabled and appends the line to an hourly text file in the
 * current directory whenever its flag is true, with the level set to "Log".
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace UniMagSDK_Desktop {
    class Log {
        private static bool Enabled_ = true;

        public static bool Enabled {
            get { return Enabled_; }
            set { Enabled_ = value; }
        }

        public static void WF(bool flag, string tag, string fmt, params object[] args) {
            if (flag == true) {
                LogWF("Log", tag, fmt, args);
            }
        }
        public static void I(string tag, string fmt, params object[] args) {
            if (Enabled) {
                LogX("I", tag, fmt, args);
            }
        }

        public static void W(string tag, string fmt, params object[] args) {
            if (Enabled) {
                LogX("W", tag, fmt, args);
            }
        }

        public static void E(string tag, string fmt, params object[] args) {
            if (Enabled) {
                LogX("E", tag, fmt, args);
            }
        }

        private static void LogX(string level, string tag, string fmt, params object[] args) {
            string timestamp = string.Format("{0:MM-dd HH:mm:ss.fff} |{1}| ", DateTime.Now, level);

            // string.Format throws FormatException if fmt refers to more placeholders than args
            // supplies.
            string content = timestamp + tag + ": " + string.Format(fmt, args) + "\r\n";

            UniMagSDK.OnLogEvent(new LogEventArgs(level, content));
        }

        private static void LogWF(string level, string tag, string fmt, params object[] args) {
            string timestamp = string.Format("{0:MM-dd HH:mm:ss.fff} |{1}| ", DateTime.Now, level);

            string content = timestamp + tag + ": " + string.Format(fmt, args) + "\r\n";

            // The name is yyyyMMddHH plus .txt, so lines group into one file per clock hour, and
            // FileMode.Append creates that file if it does not exist.
            string logFileName = string.Format("{0:yyyyMMddHH}{1}", DateTime.Now, ".txt");
            string filePath = Directory.GetCurrentDirectory() + @"\" + logFileName;
            FileStream fileStream = new FileStream(filePath, FileMode.Append);
            StreamWriter streamWriter = new StreamWriter(fileStream, Encoding.Default);
            streamWriter.Write(content);
            streamWriter.Close();
            fileStream.Close();
        }
    }
}
