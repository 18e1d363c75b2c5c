using System;
using System.Globalization;

namespace RaldaRio
{
    /// <summary>
    /// Represents a Terminal Verification Results (TVR)
    /// </summary>
    public class TVR
    {
        #region Inner enums

        /// <summary>
        /// Represents the first byte of the TVR
        /// </summary>
        [FlagsAttribute]
        public enum BYTE1
        {
            /// <summary>
            /// Offline data authentication was not performed
            /// </summary>
            OfflineDataAuthenticationNotPerformed = 0x80,
            /// <summary>
            /// SDA failed
            /// </summary>
            SDAFailed = 0x40,
            /// <summary>
            /// ICC data missing
            /// </summary>
            ICCDataMissing = 0x20,
            /// <summary>
            /// Card appears on terminal exception file
            /// </summary>
            CardInTerminalExceptionFile = 0x10,
            /// <summary>
            /// DDA failed
            /// </summary>
            DDAFailed = 0x08,
            /// <summary>
            /// CDA failed
            /// </summary>
            CDAFailed = 0x04,
            /// <summary>
            /// RFU (Reserved for Future Use)
            /// </summary>
            RFU2 = 0x02,
            /// <summary>
            /// RFU (Reserved for Future Use)
            /// </summary>
            RFU1 = 0x01
        }

        /// <summary>
        /// Represents the second byte of the TVR
        /// </summary>
        [FlagsAttribute]
        public enum BYTE2
        {
            /// <summary>
            /// ICC and terminal have different application versions
            /// </summary>
            DifferentAppVersions = 0x80,
            /// <summary>
            /// Expired application
            /// </summary>
            ExpiredApplication = 0x40,
            /// <summary>
            /// Application not yet effective
            /// </summary>
            ApplicationNotYetEffective = 0x20,
            /// <summary>
            /// Requested service not allowed for card product
            /// </summary>
            RequestedServiceNotAllowed = 0x10,
            /// <summary>
            /// New Card
            /// </summary>
            NewCard = 0x08,
            /// <summary>
            /// RFU (Reserved for Future Use)
            /// </summary>
            RFU4 = 0x04,
            /// <summary>
            /// RFU (Reserved for Future Use)
            /// </summary>
            RFU2 = 0x02,
            /// <summary>
            /// RFU (Reserved for Future Use)
            /// </summary>
            RFU1 = 0x01
        }

        /// <summary>
        /// Represents the third byte of the TVR
        /// </summary>
        [FlagsAttribute]
        public enum BYTE3
        {
            /// <summary>
            /// Cardholder verification was not successful
            /// </summary>
            CardholderVerificationNotSuccessful = 0x80,
            /// <summary>
            /// Unrecognized CVM
            /// </summary>
            UnrecognizedCVM = 0x40,
            /// <summary>
            /// PIN Try Limit exceeded
            /// </summary>
            PINTryLimitExceeded = 0x20,
            /// <summary>
            /// PIN Required, PIN pad not present or not working
            /// </summary>
            PINRequiredPinPadNotPresentOrNotWorking = 0x10,
            /// <summary>
            /// PIN Required, PIN pad present, but PIN was not entered
            /// </summary>
            PINRequiredPinPadPresentPINNotEntered = 0x08,
            /// <summary>
            /// Online PIN entered
            /// </summary>
            OnlinePINEntered = 0x04,
            /// <summary>
            /// RFU (Reserved for Future Use)
            /// </summary>
            RFU2 = 0x02,
            /// <summary>
            /// RFU (Reserved for Future Use)
            /// </summary>
            RFU1 = 0x01
        }
        
        /// <summary>
        /// Represents the fourth byte of the TVR
        /// </summary>
        [FlagsAttribute]
        public enum BYTE4
        {
            /// <summary>
            /// Transaction exceeds floor limit
            /// </summary>
            TransactionExceedsFloorLimit = 0x80,
            /// <summary>
            /// Lower consecutive offline limit exceeded
            /// </summary>
            LowerConsecutiveOfflineLimitExceeded = 0x40,
            /// <summary>
            /// Upper consecutive offline limit exceeded
            /// </summary>
            UpperConsecutiveOfflineLimitExceeded = 0x20,
            /// <summary>
            /// Transaction selected randomly for online processing
            /// </summary>
            TransactionSelectedRandomlyForOnlineProcessing = 0x10,
            /// <summary>
            /// Merchant forced transaction online
            /// </summary>
            MerchantForcedTransactionOnline = 0x08,
            /// <summary>
            /// RFU (Reserved for Future Use)
            /// </summary>
            RFU4 = 0x04,
            /// <summary>
            /// RFU (Reserved for Future Use)
            /// </summary>
            RFU2 = 0x02,
            /// <summary>
            /// RFU (Reserved for Future Use)
            /// </summary>
            RFU1 = 0x01
        }

        /// <summary>
        /// Represents the fifth byte of the TVR
        /// </summary>
        [FlagsAttribute]
        public enum BYTE5
        {
            /// <summary>
            /// Default TDOL used
            /// </summary>
            DefaultTDOLUsed = 0x80,
            /// <summary>
            /// Issuer authentication failed
            /// </summary>
            IssuerAuthenticationFailed = 0x40,
            /// <summary>
            /// Script processing failed before final GENERATE AC
            /// </summary>
            ScriptProcessingFailedBeforeFinalGENAC = 0x20,
            /// <summary>
            /// Script processing failed after final GENERATE AC
            /// </summary>
            ScriptProcessingFailedAfterFinalGENAC = 0x10,
            /// <summary>
            /// RFU (Reserved for Future Use)
            /// </summary>
            RFU8 = 0x08,
            /// <summary>
            /// RFU (Reserved for Future Use)
            /// </summary>
            RFU4 = 0x04,
            /// <summary>
            /// RFU (Reserved for Future Use)
            /// </summary>
            RFU2 = 0x02,
            /// <summary>
            /// RFU (Reserved for Future Use)
            /// </summary>
            RFU1 = 0x01
        }

        #endregion

        #region Properties (BYTE 1)

        /// <summary>
        /// Gets whether offline data authentication was not performed.
        /// </summary>
        public bool OfflineDataAuthenticationNotPerformed { get; private set; }

        /// <summary>
        /// Gets whether SDA failed.
        /// </summary>
        public bool SDAFailed { get; private set; }

        /// <summary>
        /// Gets whether ICC Data is missing.
        /// </summary>
        public bool ICCDataMissing { get; private set; }

        /// <summary>
        /// Gets whether the card is on the terminal exception file.
        /// </summary>
        public bool CardInTerminalExceptionFile { get; private set; }

        /// <summary>
        /// Gets whether DDA failed.
        /// </summary>
        public bool DDAFailed { get; private set; }

        /// <summary>
        /// Gets whether CDA failed.
        /// </summary>
        public bool CDAFailed { get; private set; }

        #endregion

        #region Properties (BYTE 2)

        /// <summary>
        /// Gets whether ICC and terminal have different application versions.
        /// </summary>
        public bool DifferentAppVersions { get; private set; }

        /// <summary>
        /// Gets whether the application is expired.
        /// </summary>
        public bool ExpiredApplication { get; private set; }

        /// <summary>
        /// Gets whether the application is not yet effective.
        /// </summary>
        public bool ApplicationNotYetEffective { get; private set; }

        /// <summary>
        /// Gets whether the requested service is not allowed for the card product.
        /// </summary>
        public bool RequestedServiceNotAllowed { get; private set; }

        /// <summary>
        /// Gets whether it's a new card.
        /// </summary>
        public bool NewCard { get; private set; }

        #endregion

        #region Properties (BYTE 3)

        /// <summary>
        /// Gets whether cardholder verification was not successful.
        /// </summary>
        public bool CardholderVerificationNotSuccessful { get; private set; }

        /// <summary>
        /// Gets whether CVM is unrecognized.
        /// </summary>
        public bool UnrecognizedCVM { get; private set; }

        /// <summary>
        /// Gets whether PIN Try Limit (PTL) is exceeded.
        /// </summary>
        public bool PINTryLimitExceeded { get; private set; }

        /// <summary>
        /// Gets whether PIN is required but the PIN pad is not present or not working.
        /// </summary>
        public bool PINRequiredPinPadNotPresentOrNotWorking { get; private set; }

        /// <summary>
        /// Gets whether PIN is required and the PIN pad is present, but PIN was not entered.
        /// </summary>
        public bool PINRequiredPinPadPresentPINNotEntered { get; private set; }

        /// <summary>
        /// Gets whether online PIN is entered.
        /// </summary>
        public bool OnlinePINEntered { get; private set; }

        #endregion

        #region Properties (BYTE 4)

        /// <summary>
        /// Gets whether transaction exceeds floor limit.
        /// </summary>
        public bool TransactionExceedsFloorLimit { get; private set; }

        /// <summary>
        /// Gets whether lower consecutive offline limit is exceeded.
        /// </summary>
        public bool LowerConsecutiveOfflineLimitExceeded { get; private set; }

        /// <summary>
        /// Gets whether upper consecutive offline limit is exceeded.
        /// </summary>
        public bool UpperConsecutiveOfflineLimitExceeded { get; private set; }

        /// <summary>
        /// Gets whether transaction is selected randomly for online processing.
        /// </summary>
        public bool TransactionSelectedRandomlyForOnlineProcessing { get; private set; }

        /// <summary>
        /// Gets whether the transaction is forced to online by the merchant.
        /// </summary>
        public bool MerchantForcedTransactionOnline { get; private set; }

        #endregion

        #region Properties (BYTE 5)

        /// <summary>
        /// Gets whether defaultTDOL is used.
        /// </summary>
        public bool DefaultTDOLUsed { get; private set; }

        /// <summary>
        /// Gets whether issuer authentication failed.
        /// </summary>
        public bool IssuerAuthenticationFailed { get; private set; }

        /// <summary>
        /// Gets whether script processing failed before final GENERATE AC.
        /// </summary>
        public bool ScriptProcessingFailedBeforeFinalGENAC { get; private set; }

        /// <summary>
        /// Gets whether script processing failed after final GENERATE AC.
        /// </summary>
        public bool ScriptProcessingFailedAfterFinalGENAC { get; private set; }

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="TVR"/> class.
        /// </summary>
        /// <param name="tvr">The TVR</param>
        public TVR(string tvr)
        {
            // The TVR string is read as five bytes written as two hex digits each, so at least ten
            // characters are needed. A shorter string makes Substring throw, and a non-hex pair
            // makes int.Parse throw a FormatException. Characters past the tenth are ignored.
            // Parsing happens only here, so an instance never changes after it is built.
            int decimalConvert = int.Parse(tvr.Substring(0, 2), NumberStyles.AllowHexSpecifier);

            // Each flag enum holds exactly one bit, so "(value & flag) == flag" is true just when
            // that bit is set. With a first byte of "84", both
            // OfflineDataAuthenticationNotPerformed (0x80) and CDAFailed (0x04) come out true and
            // the rest false.
            this.OfflineDataAuthenticationNotPerformed = (decimalConvert & (int)BYTE1.OfflineDataAuthenticationNotPerformed) == (int)BYTE1.OfflineDataAuthenticationNotPerformed;
            this.SDAFailed = (decimalConvert & (int)BYTE1.SDAFailed) == (int)BYTE1.SDAFailed;
            this.ICCDataMissing = (decimalConvert & (int)BYTE1.ICCDataMissing) == (int)BYTE1.ICCDataMissing;
            this.CardInTerminalExceptionFile = (decimalConvert & (int)BYTE1.CardInTerminalExceptionFile) == (int)BYTE1.CardInTerminalExceptionFile;
            this.DDAFailed = (decimalConvert & (int)BYTE1.DDAFailed) == (int)BYTE1.DDAFailed;
            this.CDAFailed = (decimalConvert & (int)BYTE1.CDAFailed) == (int)BYTE1.CDAFailed;

            // The variable is reused for each byte in turn, so the bit tests below it must stay
            // after this parse. Moving one above would test it against the previous byte.
            decimalConvert = int.Parse(tvr.Substring(2, 2), NumberStyles.AllowHexSpecifier);

            // The RFU bits of this byte (0x04, 0x02, 0x01) have no property and are read but
            // dropped. For a second byte of "48", ExpiredApplication (0x40) and NewCard (0x08) are
            // true.
            this.DifferentAppVersions = (decimalConvert & (int)BYTE2.DifferentAppVersions) == (int)BYTE2.DifferentAppVersions;
            this.ExpiredApplication = (decimalConvert & (int)BYTE2.ExpiredApplication) == (int)BYTE2.ExpiredApplication;
            this.ApplicationNotYetEffective = (decimalConvert & (int)BYTE2.ApplicationNotYetEffective) == (int)BYTE2.ApplicationNotYetEffective;
            this.RequestedServiceNotAllowed = (decimalConvert & (int)BYTE2.RequestedServiceNotAllowed) == (int)BYTE2.RequestedServiceNotAllowed;
            this.NewCard = (decimalConvert & (int)BYTE2.NewCard) == (int)BYTE2.NewCard;

            // The third byte holds the cardholder verification results. "80" alone means
            // cardholder verification was not successful, with no reason bit set.
            decimalConvert = int.Parse(tvr.Substring(4, 2), NumberStyles.AllowHexSpecifier);

            // Several of these bits can be set at once. For "A0", both
            // CardholderVerificationNotSuccessful (0x80) and PINTryLimitExceeded (0x20) are true.
            this.CardholderVerificationNotSuccessful = (decimalConvert & (int)BYTE3.CardholderVerificationNotSuccessful) == (int)BYTE3.CardholderVerificationNotSuccessful;
            this.UnrecognizedCVM = (decimalConvert & (int)BYTE3.UnrecognizedCVM) == (int)BYTE3.UnrecognizedCVM;
            this.PINTryLimitExceeded = (decimalConvert & (int)BYTE3.PINTryLimitExceeded) == (int)BYTE3.PINTryLimitExceeded;
            this.PINRequiredPinPadNotPresentOrNotWorking = (decimalConvert & (int)BYTE3.PINRequiredPinPadNotPresentOrNotWorking) == (int)BYTE3.PINRequiredPinPadNotPresentOrNotWorking;
            this.PINRequiredPinPadPresentPINNotEntered = (decimalConvert & (int)BYTE3.PINRequiredPinPadPresentPINNotEntered) == (int)BYTE3.PINRequiredPinPadPresentPINNotEntered;
            this.OnlinePINEntered = (decimalConvert & (int)BYTE3.OnlinePINEntered) == (int)BYTE3.OnlinePINEntered;

            // The fourth byte holds the transaction limit and online-selection results. For "88",
            // TransactionExceedsFloorLimit (0x80) and MerchantForcedTransactionOnline (0x08) are
            // both true.
            decimalConvert = int.Parse(tvr.Substring(6, 2), NumberStyles.AllowHexSpecifier);

            this.TransactionExceedsFloorLimit = (decimalConvert & (int)BYTE4.TransactionExceedsFloorLimit) == (int)BYTE4.TransactionExceedsFloorLimit;
            this.LowerConsecutiveOfflineLimitExceeded = (decimalConvert & (int)BYTE4.LowerConsecutiveOfflineLimitExceeded) == (int)BYTE4.LowerConsecutiveOfflineLimitExceeded;
            this.UpperConsecutiveOfflineLimitExceeded = (decimalConvert & (int)BYTE4.UpperConsecutiveOfflineLimitExceeded) == (int)BYTE4.UpperConsecutiveOfflineLimitExceeded;
            this.TransactionSelectedRandomlyForOnlineProcessing = (decimalConvert & (int)BYTE4.TransactionSelectedRandomlyForOnlineProcessing) == (int)BYTE4.TransactionSelectedRandomlyForOnlineProcessing;
            this.MerchantForcedTransactionOnline = (decimalConvert & (int)BYTE4.MerchantForcedTransactionOnline) == (int)BYTE4.MerchantForcedTransactionOnline;

            // The fifth byte covers TDOL and issuer script results. Only its top four bits map to
            // properties, and the low four RFU bits are ignored.
            decimalConvert = int.Parse(tvr.Substring(8, 2), NumberStyles.AllowHexSpecifier);

            this.DefaultTDOLUsed = (decimalConvert & (int)BYTE5.DefaultTDOLUsed) == (int)BYTE5.DefaultTDOLUsed;
            this.IssuerAuthenticationFailed = (decimalConvert & (int)BYTE5.IssuerAuthenticationFailed) == (int)BYTE5.IssuerAuthenticationFailed;
            this.ScriptProcessingFailedBeforeFinalGENAC = (decimalConvert & (int)BYTE5.ScriptProcessingFailedBeforeFinalGENAC) == (int)BYTE5.ScriptProcessingFailedBeforeFinalGENAC;
            this.ScriptProcessingFailedAfterFinalGENAC = (decimalConvert & (int)BYTE5.ScriptProcessingFailedAfterFinalGENAC) == (int)BYTE5.ScriptProcessingFailedAfterFinalGENAC;
        }
    }
}
