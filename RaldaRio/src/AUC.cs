using System;
using System.Globalization;

namespace RaldaRio
{
    /// <summary>
    /// Represent an Application Usage Control (AUC)
    /// </summary>
    public class AUC
    {
        #region Inner enums

        /// <summary>
        /// Represent the first byte of the AUC
        /// </summary>
        [FlagsAttribute]
        public enum BYTE1
        {
            /// <summary>
            /// Valid for domestic cash transactions
            /// </summary>
            DomesticCash = 0x80,
            /// <summary>
            /// Valid for intenational cash transactions
            /// </summary>
            InternationalCash = 0x40,
            /// <summary>
            /// Valid for domestic goods transactions
            /// </summary>
            DomesticGoods = 0x20,
            /// <summary>
            /// Valid for international goods transactions
            /// </summary>
            InternationalGoods = 0x10,
            /// <summary>
            /// Valid for domestic services transactions
            /// </summary>
            DomesticServices = 0x08,
            /// <summary>
            /// Valid for international services transactions
            /// </summary>
            InternationalServices = 0x04,
            /// <summary>
            /// Valid at ATMs
            /// </summary>
            ATMTerminals = 0x02,
            /// <summary>
            /// Valid at terminals other than ATMs
            /// </summary>
            NonATMTerminals = 0x01
        }

        /// <summary>
        /// Represent the second byte of the AUC
        /// </summary>
        [FlagsAttribute]
        public enum BYTE2
        {
            /// <summary>
            /// Domestic cashbak allowed
            /// </summary>
            DomesticCashback = 0x80,
            /// <summary>
            /// International cashback allowed
            /// </summary>
            InternationalCashback = 0x40,
            /// <summary>
            /// RFU (Reserved for Future Use)
            /// </summary>
            RFU32 = 0x20,
            /// <summary>
            /// RFU (Reserved for Future Use)
            /// </summary>
            RFU16 = 0x10,
            /// <summary>
            /// RFU (Reserved for Future Use)
            /// </summary>
            RFU4 = 0x08,
            /// <summary>
            /// RFU (Reserved for Future Use)
            /// </summary>
            RFU3 = 0x04,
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
        /// Gets whether the AUC is valid for domestic cash transactions.
        /// </summary>
        public bool IsDomesticCash { get; private set; }

        /// <summary>
        /// Gets whether the AUC is valid for international cash transactions.
        /// </summary>
        public bool IsInternationalCash { get; private set; }

        /// <summary>
        /// Gets whether the AUC is valid for domestic goods transactions.
        /// </summary>
        public bool IsDomesticGoods { get; private set; }

        /// <summary>
        /// Gets whether the AUC is valid for international goods transactions.
        /// </summary>
        public bool IsInternationalGoods { get; private set; }

        /// <summary>
        /// Gets whether the AUC is valid for domestic services transactions.
        /// </summary>
        public bool IsDomesticServices { get; private set; }

        /// <summary>
        /// Gets whether the AUC is valid for international services transactions.
        /// </summary>
        public bool IsInternationalServices { get; private set; }

        /// <summary>
        /// Gets whether the AUC is valid at ATM Terminals.
        /// </summary>
        public bool IsATMTerminals { get; private set; }

        /// <summary>
        /// Gets whether the AUC is valid at Non-ATM terminals.
        /// </summary>
        public bool IsNonATMTerminals { get; private set; }

        #endregion

        #region Properties (BYTE 2)

        /// <summary>
        /// Gets whether the AUC has domestic cashback
        /// </summary>
        public bool IsDomesticCashback { get; private set; }

        /// <summary>
        /// Gets whether the AUC has international cashback
        /// </summary>
        public bool IsInternationalCashback { get; private set; }

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="AUC"/> class.
        /// </summary>
        /// <param name="auc">The AUC</param>
        public AUC(string auc)
        {
            // The AUC is two bytes in hex. The first pair of characters gives the transaction
            // types and terminal types the application is valid for. A null, short or non-hex
            // string throws from Substring or int.Parse.
            int decimalConvert = int.Parse(auc.Substring(0, 2), NumberStyles.AllowHexSpecifier);

            // All eight bits of the first byte map to a property. For "AB", which is 0xAB,
            // DomesticCash, DomesticGoods, DomesticServices, ATMTerminals and NonATMTerminals are
            // true, and the international flags are false.
            this.IsDomesticCash = (decimalConvert & (int)BYTE1.DomesticCash) == (int)BYTE1.DomesticCash;
            this.IsInternationalCash = (decimalConvert & (int)BYTE1.InternationalCash) == (int)BYTE1.InternationalCash;
            this.IsDomesticGoods = (decimalConvert & (int)BYTE1.DomesticGoods) == (int)BYTE1.DomesticGoods;
            this.IsInternationalGoods = (decimalConvert & (int)BYTE1.InternationalGoods) == (int)BYTE1.InternationalGoods;
            this.IsDomesticServices = (decimalConvert & (int)BYTE1.DomesticServices) == (int)BYTE1.DomesticServices;
            this.IsInternationalServices = (decimalConvert & (int)BYTE1.InternationalServices) == (int)BYTE1.InternationalServices;
            this.IsATMTerminals = (decimalConvert & (int)BYTE1.ATMTerminals) == (int)BYTE1.ATMTerminals;
            this.IsNonATMTerminals = (decimalConvert & (int)BYTE1.NonATMTerminals) == (int)BYTE1.NonATMTerminals;

            // The parse takes every character after the first two, not just the next two. With the
            // usual four-character AUC this is the second byte. With more characters, the extra
            // hex digits become the low bits of a larger number, and the cashback bits are then
            // read from a different position.
            decimalConvert = int.Parse((auc.Substring(2)), NumberStyles.AllowHexSpecifier);

            // Only the two cashback bits of the second byte are exposed. For a second byte of
            // "C0", both IsDomesticCashback and IsInternationalCashback are true.
            this.IsDomesticCashback = (decimalConvert & (int)BYTE2.DomesticCashback) == (int)BYTE2.DomesticCashback;
            this.IsInternationalCashback = (decimalConvert & (int)BYTE2.InternationalCashback) == (int)BYTE2.InternationalCashback;
        }
    }
}
