/*
 * Parses card data strings into typed fields. Track2EquivalentData splits a Track 2 equivalent
 * string at its first 'D' into the PAN, a yyMM expiration date, a three-character service code and
 * the remaining discretionary data, and throws ArgumentException on any malformed input.
 * ServiceCodeData maps each digit of a three-character service code independently to enum values;
 * unrecognised digits fall to an Other value. The service code produced by the first struct can be
 * passed to the second, and the two share no state.
 */
using System;
using System.Globalization;

namespace PrilaRo.DeviceFramework.CommonTypes
{
    // Reference https://en.wikipedia.org/wiki/EMV#Track_2_equivalent_data
    internal struct Track2EquivalentData
    {
        public string PAN { get; private set; }
        public DateTime ExpirationDate { get; private set; }
        public string ServiceCode { get; private set; }
        public string DiscretionaryData { get; private set; }

        /// <summary>
        /// Chaining to this() zero-initialises the backing fields, which a struct constructor must
        /// do before it may call the private property setters.
        /// </summary>
        public Track2EquivalentData(string data) : this()
        {
            if (string.IsNullOrWhiteSpace(data))
            {
                throw new ArgumentException("Unable to parse the tag 57 - Track 2 equivalent data, the provided data is null or empty.", "data");
            }

            // Only the first 'D' counts, and everything before it becomes the PAN, so a 'D' at
            // index 0 gives an empty PAN without error.
            int indexSeparator = data.IndexOf('D');

            // If the index is -1, this means the character D is missing inside the provided data. The index must be positive.
            if (indexSeparator == -1)
            {
                throw new ArgumentException("Unable to parse the tag 57 - Track 2 equivalent data, separator 'D' not found, invalid data format.", "data");
            }

            // If we try to use the substring methods in a position greater than the length of the data this will throw an exception.
            // This is because in the Track2EquivalentData struct we are always trying to extract at least 7 characters after the separator 'D'.
            // For that reason we check that the position indexSeparator + 8 is not greater than the length of the data.
            if (indexSeparator + 8 > data.Length)
            {
                // At least eight characters are needed from the separator on: the 'D', four date
                // digits and three service-code digits. For example, a separator at index 16 needs
                // a length of 24 or more.
                throw new ArgumentException("Unable to parse the tag 57 - Track 2 equivalent data, not enough data, invalid data format.", "data");
            }

            PAN = data.Substring(0, indexSeparator);

            // The date will be wrong if the data structure is wrong (e.g.) missing D.
            try
            {
                // Parsing with yyMM returns the first day of that month at midnight. Non-digits or
                // a month outside 01 to 12 throw, and that exception is rewrapped below.
                ExpirationDate = DateTime.ParseExact(data.Substring(indexSeparator + 1, 4), "yyMM", CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                // Only the original exception's message is carried over; the exception itself is
                // not attached as the inner exception.
                throw new ArgumentException(string.Format("Unable to parse the tag 57 - Track 2 equivalent data, expiration date cannot be parsed. {0}", e.Message), "data");
            }            

            ServiceCode = data.Substring(indexSeparator + 5, 3);
            // Everything after the service code becomes the discretionary data, which is an empty
            // string when the input ends exactly at the service code.
            DiscretionaryData = data.Substring(indexSeparator + 8);
        }
    }

    // Reference: https://en.wikipedia.org/wiki/ISO/IEC_7813
    internal struct ServiceCodeData
    {
        public InterchangeType Interchange { get; private set; }
        public TechnologyType Technology { get; private set; }
        public AuthProcessingType AuthProcessing { get; private set; }
        public AllowedServicesType AllowedServices { get; private set; }
        public PinRequirementsType PinRequirements { get; private set; }

        public ServiceCodeData(string serviceCode) : this()
        {
            // Whitespace-only input, or any length other than three, is rejected before any
            // parsing.
            if (string.IsNullOrWhiteSpace(serviceCode) || serviceCode.Length != 3)
            {
                throw new ArgumentException("Unable to parse the Service Code, the data size is invalid.", "serviceCode");
            }

            // Verify if the string can be parsed to int
            int intServiceCode;
            // TryParse checks only the string as a whole, so a sign or surrounding whitespace such
            // as "+12" or " 12" still passes, and those characters then reach the default branches
            // below.
            if (!int.TryParse(serviceCode, out intServiceCode))
            {
                throw new ArgumentException(string.Format("Unable to parse the Service Code, the value '{0}' cannot be parsed to int.", serviceCode), "serviceCode");
            }

            // The first digit sets both interchange and technology. For example, "201" gives
            // International and Chip, then Normal authorisation, then no restrictions with no PIN
            // required.
            switch (serviceCode[0])
            {
                case '1':
                    Interchange = InterchangeType.International; Technology = TechnologyType.MagneticStripe;
                    break;
                case '2':
                    Interchange = InterchangeType.International; Technology = TechnologyType.Chip;
                    break;
                case '5':
                    Interchange = InterchangeType.National; Technology = TechnologyType.MagneticStripe;
                    break;
                case '6':
                    Interchange = InterchangeType.National; Technology = TechnologyType.Chip;
                    break;
                case '7':
                    Interchange = InterchangeType.Private; Technology = TechnologyType.MagneticStripe;
                    break;
                case '9':
                    Interchange = InterchangeType.Test; Technology = TechnologyType.MagneticStripe;
                    break;
                // The digits 0, 3, 4 and 8 land here as Other and are treated as magnetic stripe.
                default:
                    Interchange = InterchangeType.Other; Technology = TechnologyType.MagneticStripe;
                    break;
            }
            // Only 0, 2 and 4 are recognised for the second digit; every other character maps to
            // Other.
            switch (serviceCode[1])
            {
                case '0':
                    AuthProcessing = AuthProcessingType.Normal;
                    break;
                case '2':
                    AuthProcessing = AuthProcessingType.Issuer;
                    break;
                case '4':
                    AuthProcessing = AuthProcessingType.IssuerWithExceptions;
                    break;
                default:
                    AuthProcessing = AuthProcessingType.Other;
                    break;
            }
            switch (serviceCode[2])
            {
                case '0':
                    AllowedServices = AllowedServicesType.NoRestrictions; PinRequirements = PinRequirementsType.PinRequired;
                    break;
                case '1':
                    AllowedServices = AllowedServicesType.NoRestrictions; PinRequirements = PinRequirementsType.PinNotRequired;
                    break;
                case '2':
                    AllowedServices = AllowedServicesType.GoodsAndServicesOnly; PinRequirements = PinRequirementsType.PinNotRequired;
                    break;
                case '3':
                    AllowedServices = AllowedServicesType.ATMOnly; PinRequirements = PinRequirementsType.PinRequired;
                    break;
                case '4':
                    AllowedServices = AllowedServicesType.CashOnly; PinRequirements = PinRequirementsType.PinNotRequired;
                    break;
                case '5':
                    AllowedServices = AllowedServicesType.GoodsAndServicesOnly; PinRequirements = PinRequirementsType.PinRequired;
                    break;
                case '6':
                    AllowedServices = AllowedServicesType.NoRestrictions; PinRequirements = PinRequirementsType.PromptPinIfPed;
                    break;
                case '7':
                    AllowedServices = AllowedServicesType.GoodsAndServicesOnly; PinRequirements = PinRequirementsType.PromptPinIfPed;
                    break;
                // The digits 8 and 9, or any non-digit, map to Other with no PIN required.
                default:
                    AllowedServices = AllowedServicesType.Other; PinRequirements = PinRequirementsType.PinNotRequired;
                    break;
            }
        }
    }
}
