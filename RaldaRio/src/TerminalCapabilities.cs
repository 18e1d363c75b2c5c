using System;
using System.Globalization;

namespace RaldaRio
{
    /// <summary>
    /// Represents the Terminal Capabilities.
    /// </summary>
    public class TerminalCapabilities
    {
        #region Inner enums

        /// <summary>
        /// Represents the possible values of Card Data Input
        /// </summary>
        [Flags]
        public enum CardDataInput : int
        {
            /// <summary>
            /// Manual key entry
            /// </summary>
            ManualKeyEntry = 0x80,
            /// <summary>
            /// Magnetic stripe
            /// </summary>
            MagneticStripe = 0x40,
            /// <summary>
            /// IC with contacts
            /// </summary>
            ICWithContacts = 0x20,
            /// <summary>
            /// RFU (Reserved for future use)
            /// </summary>
            RFU16 = 0x10,
            /// <summary>
            /// RFU (Reserved for future use)
            /// </summary>
            RFU8 = 0x08,
            /// <summary>
            /// RFU (Reserved for future use)
            /// </summary>
            RFU4 = 0x04,
            /// <summary>
            /// RFU (Reserved for future use)
            /// </summary>
            RFU2 = 0x02,
            /// <summary>
            /// RFU (Reserved for future use)
            /// </summary>
            RFU1 = 0x01,
        }

        /// <summary>
        /// Represents the possible values of CVM Capability
        /// </summary>
        [Flags]
        public enum CVMCapability : int
        {
            /// <summary>
            /// Offline plaintext PIN
            /// </summary>
            OfflinePlaintextPIN = 0x80,
            /// <summary>
            /// Online enciphered PIN
            /// </summary>
            OnlineEncipheredPIN = 0x40,
            /// <summary>
            /// Signature
            /// </summary>
            Signature = 0x20,
            /// <summary>
            /// Offline enciphered PIN
            /// </summary>
            OfflineEncipheredPIN = 0x10,
            /// <summary>
            /// No CVM
            /// </summary>
            NoCVM = 0x08,
            /// <summary>
            /// RFU (Reserved for future use)
            /// </summary>
            RFU4 = 0x04,
            /// <summary>
            /// RFU (Reserved for future use)
            /// </summary>
            RFU2 = 0x02,
            /// <summary>
            /// RFU (Reserved for future use)
            /// </summary>
            RFU1 = 0x01,
        }

        /// <summary>
        /// Represents the possible values of Security Capabilities
        /// </summary>
        [Flags]
        public enum SecurityCapability : int
        {
            /// <summary>
            /// SDA
            /// </summary>
            SDA = 0x80,
            /// <summary>
            /// DDA
            /// </summary>
            DDA = 0x40,
            /// <summary>
            /// Card capture
            /// </summary>
            CardCapture = 0x20,
            /// <summary>
            /// RFU (Reserved for future use)
            /// </summary>
            RFU16 = 0x10,
            /// <summary>
            /// CDA
            /// </summary>
            CDA = 0x08,
            /// <summary>
            /// RFU (Reserved for future use)
            /// </summary>
            RFU4 = 0x04,
            /// <summary>
            /// RFU (Reserved for future use)
            /// </summary>
            RFU2 = 0x02,
            /// <summary>
            /// RFU (Reserved for future use)
            /// </summary>
            RFU1 = 0x01,
        }
        #endregion

        /// <summary>
        /// Store the original Terminal Capabilities
        /// </summary>
        private string _terminalCapabilities;

        #region Card Data Input Capability

        /// <summary>
        /// Manual key entry
        /// </summary>
        public bool ManualKeyEntry { get; set; }

        /// <summary>
        /// Magnetic stripe
        /// </summary>
        public bool MagneticStripe { get; set; }

        /// <summary>
        /// IC with contacts
        /// </summary>
        public bool ICWithContacts { get; set; }

        #endregion

        #region CVM Capability

        /// <summary>
        /// Offline plaintext PIN
        /// </summary>
        public bool OfflinePlaintextPIN { get; set; }

        /// <summary>
        /// Online enciphered PIN
        /// </summary>
        public bool OnlineEncipheredPIN { get; set; }

        /// <summary>
        /// Signature
        /// </summary>
        public bool Signature { get; set; }

        /// <summary>
        /// Offline enciphered PIN
        /// </summary>
        public bool OfflineEncipheredPIN { get; set; }

        /// <summary>
        /// No CVM
        /// </summary>
        public bool NoCVM { get; set; }

        #endregion

        #region Security Capability

        /// <summary>
        /// SDA (Static Data Authentication)
        /// </summary>
        public bool SDA { get; set; }

        /// <summary>
        /// DDA (Dynamic Data Authentication)
        /// </summary>
        public bool DDA { get; set; }

        /// <summary>
        /// Card Capture
        /// </summary>
        public bool CardCapture { get; set; }

        /// <summary>
        /// CDA (Combined Data Authentication)
        /// </summary>
        public bool CDA { get; set; }

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="TerminalCapabilities"/> class.
        /// </summary>
        /// <param name="terminalCapabilities">Initializes the Terminal Capabilities with a valid value.</param>
        public TerminalCapabilities(string terminalCapabilities)
        {
            // The input string is stored as given and later returned as is by ToString. Changing a
            // property afterwards does not change that string.
            this._terminalCapabilities = terminalCapabilities;

            // The capabilities are three bytes in hex, so at least six characters are needed. A
            // shorter or non-hex string makes Substring or int.Parse throw.
            int firstByte = int.Parse(terminalCapabilities.Substring(0, 2), NumberStyles.AllowHexSpecifier);

            // For a first byte of "E0", manual key entry, magnetic stripe and IC with contacts are
            // all true. The RFU bits are not kept.
            this.ManualKeyEntry = (firstByte & (int)CardDataInput.ManualKeyEntry) == (int)CardDataInput.ManualKeyEntry;
            this.MagneticStripe = (firstByte & (int)CardDataInput.MagneticStripe) == (int)CardDataInput.MagneticStripe;
            this.ICWithContacts = (firstByte & (int)CardDataInput.ICWithContacts) == (int)CardDataInput.ICWithContacts;

            // The variable is reused here for the second byte, which holds the CVM capability. For
            // "F8", all five CVM flags are true.
            firstByte = int.Parse(terminalCapabilities.Substring(2, 2), NumberStyles.AllowHexSpecifier);

            this.OfflinePlaintextPIN = (firstByte & (int)CVMCapability.OfflinePlaintextPIN) == (int)CVMCapability.OfflinePlaintextPIN;
            this.OnlineEncipheredPIN = (firstByte & (int)CVMCapability.OnlineEncipheredPIN) == (int)CVMCapability.OnlineEncipheredPIN;
            this.Signature = (firstByte & (int)CVMCapability.Signature) == (int)CVMCapability.Signature;
            this.OfflineEncipheredPIN = (firstByte & (int)CVMCapability.OfflineEncipheredPIN) == (int)CVMCapability.OfflineEncipheredPIN;
            this.NoCVM = (firstByte & (int)CVMCapability.NoCVM) == (int)CVMCapability.NoCVM;

            // The third byte holds the security capability. For "C8", SDA, DDA and CDA are true,
            // and CardCapture is false.
            firstByte = int.Parse(terminalCapabilities.Substring(4, 2), NumberStyles.AllowHexSpecifier);

            this.SDA = (firstByte & (int)SecurityCapability.SDA) == (int)SecurityCapability.SDA;
            this.DDA = (firstByte & (int)SecurityCapability.DDA) == (int)SecurityCapability.DDA;
            this.CardCapture = (firstByte & (int)SecurityCapability.CardCapture) == (int)SecurityCapability.CardCapture;
            this.CDA = (firstByte & (int)SecurityCapability.CDA) == (int)SecurityCapability.CDA;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TerminalCapabilities"/> class.
        /// </summary>
        /// <param name="cardDataInput">Specify the Card Data Input Capability.</param>
        /// <param name="cvmCapability">Specify the CVM Capability.</param>
        /// <param name="securityCapability">Specify the Security Capability.</param>
        public TerminalCapabilities(CardDataInput[] cardDataInput, CVMCapability[] cvmCapability, SecurityCapability[] securityCapability)
        {
            // Each array element must be a single named flag. A combined value such as
            // ManualKeyEntry | MagneticStripe, or an RFU bit, falls to the default case and
            // throws. An empty array gives a byte of 0x00, and a null array throws when
            // enumerated.
            int cdiInt = 0;
            foreach (CardDataInput cce in cardDataInput)
            {
                // OR-ing makes duplicate entries harmless, since listing MagneticStripe twice
                // still gives 0x40. The bit is added before the switch, but a throw from the
                // default case abandons the whole instance anyway.
                cdiInt |= (int)cce;

                switch (cce)
                {
                    case CardDataInput.ManualKeyEntry:
                        this.ManualKeyEntry = true;
                        break;
                    case CardDataInput.MagneticStripe:
                        this.MagneticStripe = true;
                        break;
                    case CardDataInput.ICWithContacts:
                        this.ICWithContacts = true;
                        break;
                    default:
                        throw new ArgumentException("Invalid value", "cardDataInput");
                }
            }

            // The same rules hold for the CVM array: single flags only, duplicates harmless, and
            // an empty array gives 0x00. For OnlineEncipheredPIN and Signature, the byte is 0x40 |
            // 0x20 = 0x60.
            int cvmInt = 0;
            foreach (CVMCapability cce in cvmCapability)
            {
                cvmInt |= (int)cce;

                switch (cce)
                {
                    case CVMCapability.OfflinePlaintextPIN:
                        this.OfflinePlaintextPIN = true;
                        break;
                    case CVMCapability.OnlineEncipheredPIN:
                        this.OnlineEncipheredPIN = true;
                        break;
                    case CVMCapability.Signature:
                        this.Signature = true;
                        break;
                    case CVMCapability.OfflineEncipheredPIN:
                        this.OfflineEncipheredPIN = true;
                        break;
                    case CVMCapability.NoCVM:
                        this.NoCVM = true;
                        break;
                    default:
                        throw new ArgumentException("Invalid value", "cvmCapability");
                }
            }

            // The same rules hold for the security array. For SDA, DDA and CDA, the byte is 0x80 |
            // 0x40 | 0x08 = 0xC8.
            int secInt = 0;
            foreach (SecurityCapability cce in securityCapability)
            {
                secInt |= (int)cce;

                switch (cce)
                {
                    case SecurityCapability.SDA:
                        this.SDA = true;
                        break;
                    case SecurityCapability.DDA:
                        this.DDA = true;
                        break;
                    case SecurityCapability.CardCapture:
                        this.CardCapture = true;
                        break;
                    case SecurityCapability.CDA:
                        this.CDA = true;
                        break;
                    default:
                        throw new ArgumentException("Invalid value", "securityCapability");
                }
            }

            // "X2" writes each byte as two uppercase hex digits, keeping the leading zero, so the
            // result is always six characters. For example, {MagneticStripe, ICWithContacts},
            // {OnlineEncipheredPIN, Signature} and {SDA, DDA, CDA} give "6060C8". The order of the
            // three bytes matches what the string constructor reads.
            this._terminalCapabilities = cdiInt.ToString("X2") + cvmInt.ToString("X2") + secInt.ToString("X2");
        }


        /// <summary>
        /// Converts the string representation of this instance.
        /// </summary>
        /// <returns>A string representation of this instance.</returns>
        public override string ToString()
        {
            // This returns the stored string, not a value rebuilt from the current properties.
            return this._terminalCapabilities;
        }       
    }
}
