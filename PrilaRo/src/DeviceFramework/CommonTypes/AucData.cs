namespace PrilaRo.DeviceFramework.CommonTypes
{
    using System;
    using PrilaRo.DeviceFramework.Data;

    /// <summary>
    /// A modelized representation of the EMV's Tag 9F07 AUC - 16 bits.
    /// It's expected all data is returned in HEX format, making it possible to extract the different 
    /// AUC data as per described by EMV.
    /// </summary>
    internal struct AucData
    {
        /// <summary>
        /// Keeps the caller's array reference, so later changes to that array show up in every flag
        /// below.
        /// </summary>
        private byte[] Auc { get; set; }

        /// <summary>
        /// Gets a value indicating whether this card AUC allows domestic cash transactions.
        /// </summary>
        public bool ValidForDomesticCashTransactions
        {
            get
            {
                // Each flag tests one bit of byte 1 (Auc[0]), most significant bit first, matching
                // AucTestData byte 1.
                return (Auc[0] & 0x80) != 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this card AUC allows international cash transactions.
        /// </summary>
        public bool ValidForInternationalCashTransactions 
        {
            get
            {
                return (Auc[0] & 0x40) != 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this card AUC allows domestic goods.
        /// </summary>
        public bool ValidForDomesticGoods
        {
            get
            {
                return (Auc[0] & 0x20) != 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this card AUC allows international goods.
        /// </summary>
        public bool ValidForInternationalGoods
        {
            get
            {
                return (Auc[0] & 0x10) != 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this card AUC allows domestic services.
        /// </summary>
        public bool ValidForDomesticServices 
        {
            get
            {
                return (Auc[0] & 0x08) != 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this card AUC allows international services.
        /// </summary>
        public bool ValidForInternationalServices
        {
            get
            {
                return (Auc[0] & 0x04) != 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this card AUC allows transactions on ATM.
        /// </summary>
        public bool ValidAtATM
        {
            get
            {
                return (Auc[0] & 0x02) != 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this card AUC allows transactions on other terminals than ATM.
        /// </summary>
        public bool ValidAtTerminalsOtherThanATM
        {
            get
            {
                return (Auc[0] & 0x01) != 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this card AUC allows domestic cashback.
        /// </summary>
        public bool DomesticCashbackAllowed
        {
            get
            {
                // The cashback flags read byte 2, bits 8 and 7. IsCardAllowCashback uses only
                // these two.
                return (Auc[1] & 0x80) != 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this card AUC allows international cashback.
        /// </summary>
        public bool InternationalCashbackAllowed
        {
            get
            {
                return (Auc[1] & 0x40) != 0;
            }
        }

        /// <summary>
        /// Creates a new instance of the <see cref="AucData"/>.
        /// Note: Because its a struct, the constructor cannot be parameter-less.
        /// </summary>
        /// <param name="auc">A non-null array of two bytes.</param>
        /// <exception cref="ArgumentException">When the provided arguments do not honor its expectations.</exception>
        public AucData(byte[] auc)
            : this()
        {
            // The length is fixed at 2 so that the Auc[1] reads cannot go out of range.
            if (auc == null || auc.Length != 2)
            {
                throw new ArgumentException("Invalid AUC data, the provided parameter is null or does not contain 2 bytes.", "auc");
            }

            this.Auc = auc;
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            if (this.Auc == null)
            {
                return string.Empty;
            }

            return this.Auc.ToHexString(" ");
        }
    }

}
