/*
 * Turns a three-character service code into five enum properties and a derived chip flag. The
 * constructor first rejects input that is blank, not three characters long or not parseable as an
 * int. It then runs three independent switches, one per character position, so each position sets
 * only its own properties. Every setter is private, so the values are fixed once construction
 * ends.
 */
using System;

namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// Reads a three-digit service code one position at a time. The first digit sets interchange
    /// and technology, the second sets authorisation processing, and the third sets allowed
    /// services and the PIN rule. Every switch has a default, so all five properties are always
    /// assigned. Example: "201" gives International, Chip, Normal, NoRestrictions, PinNotRequired.
    /// </summary>
    public class ServiceCodeData
    {
        public InterchangeType Interchange { get; private set; }
        public TechnologyType Technology { get; private set; }
        /// <summary>
        /// Computed on each read from Technology, so it is true only for first digits '2' and '6'.
        /// </summary>
        public bool IsWithChip => Technology == TechnologyType.Chip;
        public AuthProcessingType AuthProcessing { get; private set; }
        public AllowedServicesType AllowedServices { get; private set; }
        public PinRequirementsType PinRequirements { get; private set; }

        public ServiceCodeData(string serviceCode)
        {
            // IsNullOrWhiteSpace runs first, so Length is never read on null, and a string of
            // three spaces is rejected here rather than reaching TryParse.
            if (string.IsNullOrWhiteSpace(serviceCode) || serviceCode.Length != 3)
                throw new ArgumentException("Unable to parse the Service Code, the data size is invalid.", "serviceCode");
            // int.TryParse with default styles also accepts a leading sign or surrounding spaces,
            // so input such as "-12" or " 12" passes. The sign or space then lands in the
            // first-digit switch and gives Other with magnetic stripe.
            int result;
            // Non-numeric text is rejected here. The switches below then compare single
            // characters.
            if (!int.TryParse(serviceCode, out result))
                throw new ArgumentException(string.Format("Unable to parse the Service Code, the value '{0}' cannot be parsed to int.", serviceCode), "serviceCode");
            // Example: "601" takes case '6', giving National and Chip, so IsWithChip is true;
            // "701" gives Private with magnetic stripe.
            switch(serviceCode[0])
            {
                case '1':
                    Interchange = InterchangeType.International;
                    Technology = TechnologyType.MagneticStripe;
                    break;
                case '2':
                    Interchange = InterchangeType.International;
                    Technology = TechnologyType.Chip;
                    break;
                case '5':
                    Interchange = InterchangeType.National;
                    Technology = TechnologyType.MagneticStripe;
                    break;
                case '6':
                    Interchange = InterchangeType.National;
                    Technology = TechnologyType.Chip;
                    break;
                case '7':
                    Interchange = InterchangeType.Private;
                    Technology = TechnologyType.MagneticStripe;
                    break;
                case '9':
                    Interchange = InterchangeType.Test;
                    Technology = TechnologyType.MagneticStripe;
                    break;
                // Unlisted first digits such as '0', '3', '4' and '8' fall back to Other and are
                // treated as magnetic stripe.
                default:
                    Interchange = InterchangeType.Other;
                    Technology = TechnologyType.MagneticStripe;
                    break;
            }
            // The second character alone decides AuthProcessing. Example: "221" gives Issuer,
            // while "211" reaches the default.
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
                // Second digits other than 0, 2 and 4 map to Other.
                default:
                    AuthProcessing = AuthProcessingType.Other;
                    break;
            }
            // PinRequired comes only from third digits '0', '3' and '5', and PromptPinIfPed only
            // from '6' and '7'. Every other digit, including the default case, gives
            // PinNotRequired, so a service code can never leave PinRequirements unset.
            switch (serviceCode[2])
            {
                case '0':
                    AllowedServices = AllowedServicesType.NoRestrictions;
                    PinRequirements = PinRequirementsType.PinRequired;
                    break;
                case '1':
                    AllowedServices = AllowedServicesType.NoRestrictions;
                    PinRequirements = PinRequirementsType.PinNotRequired;
                    break;
                case '2':
                    AllowedServices = AllowedServicesType.GoodsAndServicesOnly;
                    PinRequirements = PinRequirementsType.PinNotRequired;
                    break;
                case '3':
                    AllowedServices = AllowedServicesType.ATMOnly;
                    PinRequirements = PinRequirementsType.PinRequired;
                    break;
                case '4':
                    AllowedServices = AllowedServicesType.CashOnly;
                    PinRequirements = PinRequirementsType.PinNotRequired;
                    break;
                case '5':
                    AllowedServices = AllowedServicesType.GoodsAndServicesOnly;
                    PinRequirements = PinRequirementsType.PinRequired;
                    break;
                case '6':
                    AllowedServices = AllowedServicesType.NoRestrictions;
                    PinRequirements = PinRequirementsType.PromptPinIfPed;
                    break;
                case '7':
                    AllowedServices = AllowedServicesType.GoodsAndServicesOnly;
                    PinRequirements = PinRequirementsType.PromptPinIfPed;
                    break;
                // Third digits 8 and 9 map to Other with no PIN requirement.
                default:
                    AllowedServices = AllowedServicesType.Other;
                    PinRequirements = PinRequirementsType.PinNotRequired;
                    break;
            }
        }
    }
}
