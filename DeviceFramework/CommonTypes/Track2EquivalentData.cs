/*
 * Parses tag 57 track 2 equivalent data into a PAN, an expiry, a service code and discretionary
 * data, and throws ArgumentException for any malformed input. The first 'D' in the string
 * separates the PAN from the rest.
 */
using System;
using System.Globalization;

namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// Parsed data of Tag 57 - Track 2 Equivalent Data.
    /// </summary>
    public struct Track2EquivalentData
    {
        public string PAN { get; private set; }
        public DateTime ExpirationDate { get; private set; }
        public string ServiceCode { get; private set; }
        // Contains the discretionary data from the track2.
        public string DiscretionaryData { get; private set; }       
        
        public Track2EquivalentData(string data)
            : this()
        {
            if (string.IsNullOrWhiteSpace(data))
                throw new ArgumentException("Unable to parse the tag 57 - Track 2 equivalent data, the provided data is null or empty.", "data");
            // Use D as the separator.
            int separatorPosition = data.IndexOf('D');
            if (separatorPosition == -1)
                throw new ArgumentException("Unable to parse the tag 57 - Track 2 equivalent data, separator 'D' not found, invalid data format.", "data");
            // Needs at least 7 characters after the 'D': four for YYMM and three for the service
            // code. The discretionary data may be empty.
            if (separatorPosition + 8 > data.Length)
                throw new ArgumentException("Unable to parse the tag 57 - Track 2 equivalent data, not enough data, invalid data format.", "data");
            PAN = data.Substring(0, separatorPosition);
            try
            {
                // Unlike Msr, the expiry here is the first day of the month at midnight, and the
                // two-digit year is resolved by the invariant culture's calendar.
                ExpirationDate = DateTime.ParseExact(data.Substring(separatorPosition + 1, 4), "yyMM", CultureInfo.InvariantCulture);
            }
            catch(Exception ex)
            {
                throw new ArgumentException(String.Format("Unable to parse the tag 57 - Track 2 equivalent data, expiration date cannot be parsed. {0}", ex.Message), "data");
            }
            // Example: "1234D2512201AB" gives PAN "1234", an expiry of month 12 of year 25,
            // service code "201" and discretionary data "AB".
            ServiceCode = data.Substring(separatorPosition + 5, 3);
            DiscretionaryData = data.Substring(separatorPosition + 8);
        }
    }
}
