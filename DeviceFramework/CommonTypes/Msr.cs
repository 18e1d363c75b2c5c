/*
 * Splits magnetic-stripe track strings into their fields. Track1 parses "%B"-framed track 1 data
 * with '^' separators, and Track2 parses ';'-framed track 2 data with '=' separators. Both read a
 * YYMM expiry, a 3-digit service code and the remaining discretionary data, and they record an
 * IsValid flag instead of throwing. Fields that parsing never reaches stay as empty strings or
 * default dates.
 */
using System;
using System.Globalization;

namespace DeviceFramework.CommonTypes
{
    public static class Msr
    {
        public class Track1
        {
            public string PAN { get; set; }
            public string CardholderName { get; set; }
            public DateTime ExpirationDate { get; set; }
            public string ServiceCode { get; set; }
            public string DiscretionaryData { get; set; }
            public bool IsValid { get; set; }
            private string Track1String { get; set; }

            public Track1(string track1)
            {
                Track1String = track1;
                DiscretionaryData = ServiceCode = CardholderName = PAN = string.Empty;
                // Requires "%B" at the start and '?' as the next-to-last character, so exactly one
                // character is expected after the '?'.
                if (track1 == null || track1.Length < 4 || !track1.StartsWith("%B") || track1[track1.Length - 2] != '?')
                {
                    IsValid = false;
                    return;
                }
                // IsValid starts true and is cleared only by later failures, so a track with just
                // a PAN, or with a PAN and a name, stays valid.
                IsValid = true;

                // Drops "%B" and the last two characters; for example, "%B123^AB^2512201X?Z"
                // becomes "123^AB^2512201X".
                string mag1 = track1.Substring(2, track1.Length - 4);
                string[] parts = mag1.Split('^');
                PAN = parts[0];
                if (parts.Length < 2)
                    return;
                CardholderName = parts[1];
                if (parts.Length < 3)
                    return;
                string rest = parts[2];
                if (rest.Length == 0)
                    return;
                if (rest.Length < 4)
                {
                    IsValid = false;
                    return;
                }
                string expir = rest.Substring(0, 4);
                DateTime temp;
                // The century comes from the current year's first two digits, so "2512" becomes
                // "202512" and parses as December; the expiry is then set to the last second of
                // that month, day 31 at 23:59:59.
                if (DateTime.TryParseExact(DateTime.Now.Year.ToString().Substring(0, 2) + expir, "yyyyMM", CultureInfo.InvariantCulture, DateTimeStyles.None, out temp))
                    ExpirationDate = new DateTime(temp.Year, temp.Month, DateTime.DaysInMonth(temp.Year, temp.Month), 23, 59, 59);
                else
                    IsValid = false;
                // A bad date only clears IsValid and parsing goes on, so later fields can still be
                // filled on an invalid track.
                if (rest.Length < 7)
                {
                    IsValid = false;
                    return;
                }
                string code = rest.Substring(4, 3);
                int dummy;
                if (int.TryParse(code, out dummy))
                    ServiceCode = code;
                else
                    IsValid = false;
                DiscretionaryData = rest.Substring(7);
            }

            public override string ToString()
            {
                if (string.IsNullOrEmpty(Track1String))
                    return string.Empty;
                // Returns the input exactly as given, minus one trailing '.' if present.
                return Track1String.EndsWith(".") ? Track1String.Substring(0, Track1String.Length - 1) : Track1String;
            }
        }

        public class Track2
        {
            public string PAN { get; private set; }
            public DateTime ExpirationDate { get; private set; }
            public string ServiceCode { get; private set; }
            public string DiscretionaryData { get; private set; }
            public bool IsValid { get; private set; }
            private string Track2String { get; set; }

            public Track2(string track2)
            {
                DiscretionaryData = ServiceCode = PAN = string.Empty;
                // IsValid is set only at the very end, so every early return leaves it false.
                if (track2 == null || !track2.StartsWith(";"))
                    return;
                int index = track2.LastIndexOf('?');
                if (index == -1)
                    return;
                // Keeps the text between the leading ';' and the last '?'. This inner text, not
                // the full input, is what ToString returns.
                string mag2 = track2.Substring(1, index - 1);
                Track2String = mag2;
                string[] parts = mag2.Split('=');
                PAN = parts[0];
                // Anything other than exactly one '=' leaves only the PAN set.
                if (!(parts.Length == 2))
                    return;
                string rest = parts[1];
                if (rest.Length == 0)
                    return;
                if (rest.Length < 4)
                    return;
                var expir = rest.Substring(0, 4);
                bool error = false;
                DateTime temp;
                if (DateTime.TryParseExact(DateTime.Now.Year.ToString().Substring(0, 2) + expir, "yyyyMM", CultureInfo.InvariantCulture, DateTimeStyles.None, out temp))
                    ExpirationDate = new DateTime(temp.Year, temp.Month, DateTime.DaysInMonth(temp.Year, temp.Month), 23, 59, 59);
                else
                    error = true;
                if (rest.Length < 7)
                    return;
                string code = rest.Substring(4, 3);
                int dummy;
                if (int.TryParse(code, out dummy))
                    ServiceCode = code;
                else
                    error = true;
                DiscretionaryData = rest.Substring(7);
                // Date or service-code errors still let the fields be filled before this returns
                // with IsValid false.
                if (error)
                    return;
                IsValid = true;
            }

            public override string ToString()
            {
                if (string.IsNullOrEmpty(Track2String))
                    return string.Empty;
                return Track2String.EndsWith(".") ? Track2String.Substring(0, Track2String.Length - 1) : Track2String;
            }
        }

    }
}
