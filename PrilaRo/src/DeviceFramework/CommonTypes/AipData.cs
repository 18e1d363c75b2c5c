namespace PrilaRo.DeviceFramework.CommonTypes
{
    using System;

    /// <summary>
    /// A modelized representation of the EMV's Tag 82 AIP.
    /// It's expected all data is returned in HEX format, making it possible to extract the different 
    /// AIP data as per described by EMV.
    /// </summary>
    internal struct AipData
    {
        private byte[] Aip { get; set; }

        /// <summary>
        /// Gets a value indicating whether this card AIP supports SDA (Static Data Authentication).
        /// </summary>
        public bool SupportsSDA
        {
            get
            {
                // The bits match AipTestData. Bit 0x80 of byte 1 has no property.
                return (Aip[0] & 0x40) != 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this card AIP supports DDA (Dynamic Data Authentication).
        /// </summary>
        public bool SupportsDDA
        {
            get
            {
                return (Aip[0] & 0x20) != 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this card AIP supports CDA (Combined Dynamic Data Authentication/Application Cryptogram).
        /// </summary>
        public bool SupportsCDA
        {
            get
            {
                return (Aip[0] & 0x01) != 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this card AIP supports the CVM (Cardholder Verification).
        /// </summary>
        public bool SupportsCVM
        {
            get
            {
                return (Aip[0] & 0x10) != 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this card AIP supports the TRM (Terminal Risk Management).
        /// </summary>
        public bool PerformTRM
        {
            get
            {
                return (Aip[0] & 0x08) != 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this card AIP supports the IAS (Issuer Authentication).
        /// </summary>
        public bool IssuerAuthSupported
        {
            get
            {
                return (Aip[0] & 0x04) != 0;
            }
        }

        /// <summary>
        /// Creates a new instance of the <see cref="AipData"/>.
        /// Note: Because its a struct, the constructor cannot be parameter-less.
        /// </summary>
        /// <param name="aip">A non-null array of two bytes.</param>
        /// <exception cref="ArgumentException">When the provided arguments do not honor its expectations.</exception>
        public AipData(byte[] aip)
            : this()
        {
            // The length is fixed at 2 even though only Aip[0] is read, the same rule as ParseAIP.
            if (aip == null || aip.Length != 2)
            {
                throw new ArgumentException("Invalid AIP data, the provided parameter is null or does not contain 2 bytes.", "aip");
            }

            this.Aip = aip;
        }
    }
}
