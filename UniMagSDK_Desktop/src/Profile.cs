/*
 * Holds audio and reader settings with defaults of 48000 Hz in and out, output direction true,
 * wave type N, 9600 baud and level L1. Sanitize resets each out-of-range property to the default
 * and reports what changed. ToString and FromString carry the settings as a JSON object.
 * FromString keeps the default for a missing or mistyped field, then sanitizes.
 */
using System;
using System.Linq;
using Windows.Data.Json;

namespace UniMagSDK_Desktop {
    public class Profile {
        /// <summary>
        /// Audio sampling rate for input.
        /// </summary>
        public int InputFrequency { get; set; }

        /// <summary>
        /// Audio sampling rate for output.
        /// </summary>
        public int OutputFrequency { get; set; }

        public bool OutputDirection { get; set; }

        /// <summary>
        /// Possible values:
        /// N, X
        /// </summary>
        public string OutputWaveType { get; set; }

        /// <summary>
        /// Possible values:
        /// 2400, 4800, 9600
        /// </summary>
        public int Baud { get; set; }

        /// <summary>
        /// Possible values:
        /// Lmin, L2, L1, Lmax
        /// </summary>
        public string ReaderLevel { get; set; }

        public Profile() {
            InputFrequency = 48000;
            OutputFrequency = 48000;
            OutputDirection = true;
            OutputWaveType = "N";
            Baud = 9600;
            ReaderLevel = "L1";
        }

        /// <summary>
        /// Validates all the Profile properties. If any property value is invalid, then will restore
        /// the default profile for that property.
        /// Returns non-null string if any property has been sanitized.
        /// </summary>
        internal string Sanitize() {
            // A fresh Profile supplies the replacement values, so the constructor's defaults serve
            // both construction and repair.
            Profile defaultp = new Profile();
            string str = "";

            // The range is 22050 to 48000 inclusive: 44100 passes, while 96000 or 8000 becomes
            // 48000.
            if (InputFrequency < 22050 || InputFrequency > 48000) {
                str = str + "\nInputFrequency (" + InputFrequency + ") out of range. -> " + defaultp.InputFrequency;
                InputFrequency = defaultp.InputFrequency;
            }

            if (OutputFrequency < 22050 || OutputFrequency > 48000) {
                str = str + "\nOutputFrequency (" + OutputFrequency + ") out of range. -> " + defaultp.OutputFrequency;
                OutputFrequency = defaultp.OutputFrequency;
            }

            string[] OutputWaveTypes = { "N", "X" };
            // Array Contains uses ordinal string equality, so "n" or a null wave type fails and is
            // reset to N.
            if (OutputWaveTypes.Contains(OutputWaveType) == false) {
                str = str + "\nOutputWaveType (" + OutputWaveType + ") out of range. -> " + defaultp.OutputWaveType;
                OutputWaveType = defaultp.OutputWaveType;
            }

            // Baud must exactly match one of the three rates; 19200 or 0 becomes 9600.
            int[] Bauds = { 9600, 4800, 2400 };
            if (Bauds.Contains(Baud) == false) {
                str = str + "\nBaud (" + Baud + ") out of range. -> " + defaultp.Baud;
                Baud = defaultp.Baud;
            }

            string[] ReaderLevels = { "Lmin", "L2", "L1", "Lmax" };
            if (ReaderLevels.Contains(ReaderLevel) == false) {
                str = str + "\nReaderLevel (" + ReaderLevel + ") out of range. -> " + defaultp.ReaderLevel;
                ReaderLevel = defaultp.ReaderLevel;
            }

            // Each repair appends a note that starts with a newline, so a non-empty str means at
            // least one property changed, and null means none did.
            if (str.Equals("") == false) {
                return string.Format("Profile value sanitized: {0}", str);
            } else {
                return null;
            }
        }

        public Profile Clone() {
            // Strings are immutable, so copying their references still yields an independent
            // Profile.
            Profile p = this;

            Profile clone
                = new Profile();

            clone.InputFrequency = p.InputFrequency;
            clone.OutputFrequency = p.OutputFrequency;
            clone.OutputDirection = p.OutputDirection;
            clone.OutputWaveType = p.OutputWaveType;
            clone.Baud = p.Baud;
            clone.ReaderLevel = p.ReaderLevel;

            return clone;
        }

        public override string ToString() {
            JsonObject o = new JsonObject();
            o["InputFrequency"] = JsonValue.CreateNumberValue(InputFrequency);
            o["OutputFrequency"] = JsonValue.CreateNumberValue(OutputFrequency);
            o["OutputDirection"] = JsonValue.CreateBooleanValue(OutputDirection);
            o["OutputWaveType"] = JsonValue.CreateStringValue(OutputWaveType);
            o["Baud"] = JsonValue.CreateNumberValue(Baud);
            o["ReaderLevel"] = JsonValue.CreateStringValue(ReaderLevel);

            // Stringify gives compact JSON whose key names FromString reads back.
            string profileAsString = o.Stringify();

            return profileAsString;
        }

        public static Profile FromString(string profileAsString) {
            Profile p = new Profile();

            // Unparsable or non-object input is caught here, which leaves every property at its
            // default.
            try {
                JsonValue v
                    = JsonValue.Parse(profileAsString);
                JsonObject o
                    = v.GetObject();

                // Each field has its own try, so a missing key or wrong JSON type leaves only that
                // property at its default.
                try {
                    // The JSON number is a double, and the cast truncates toward zero, so 44100.9
                    // becomes 44100.
                    p.InputFrequency = (int) o.GetNamedNumber("InputFrequency");
                } catch(Exception) { }
                try {
                    p.OutputFrequency = (int) o.GetNamedNumber("OutputFrequency");
                } catch(Exception) { }
                try {
                    p.OutputDirection = o.GetNamedBoolean("OutputDirection");
                } catch(Exception) { }
                try {
                    p.OutputWaveType = o.GetNamedString("OutputWaveType");
                } catch(Exception) { }
                try {
                    p.Baud = (int) o.GetNamedNumber("Baud");
                } catch(Exception) { }
                try {
                    p.ReaderLevel = o.GetNamedString("ReaderLevel");
                } catch(Exception) { }
            } catch(Exception) {
                // Ignore exception.
            }

            // Out-of-range values are reset in place on p before it is returned.
            string san = p.Sanitize();
            return p;
        }
    }
}
