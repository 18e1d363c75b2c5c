/*
 * Holds a 2-byte application usage control value and answers, with one bit per property, whether
 * the card may be used for domestic or international cash, goods, services and cashback, and at
 * ATMs or at other terminals. The constructor checks the length, and ToString renders the raw
 * bytes for display.
 */
using System;
using DeviceFramework.Data;

namespace DeviceFramework.CommonTypes
{
    public struct AucData
    {
        private byte[] _auc;

        private byte[] Auc
        {
            get { return _auc; }
            set { _auc = value; }
        }

        /// <summary>
        /// Byte 0 carries eight usage bits, from 0x80 down to 0x01. For example, the bytes FF 00
        /// make all eight of these true and both cashback flags false.
        /// </summary>
        public bool ValidForDomesticCashTransactions
        {
            get
            {
                return (Auc[0] & 0x80) != 0;
            }
        }

        public bool ValidForInternationalCashTransactions
        {
            get
            {
                return (Auc[0] & 0x40) != 0;
            }
        }

        public bool ValidForDomesticGoods
        {
            get
            {
                return (Auc[0] & 0x20) != 0;
            }
        }

        public bool ValidForInternationalGoods
        {
            get
            {
                return (Auc[0] & 0x10) != 0;
            }
        }

        public bool ValidForDomesticServices
        {
            get
            {
                return (Auc[0] & 0x08) != 0;
            }
        }

        public bool ValidForInternationalServices
        {
            get
            {
                return (Auc[0] & 0x04) != 0;
            }
        }

        public bool ValidAtATM
        {
            get
            {
                return (Auc[0] & 0x02) != 0;
            }
        }

        public bool ValidAtTerminalsOtherThanATM
        {
            get
            {
                return (Auc[0] & 0x01) != 0;
            }
        }

        /// <summary>
        /// Byte 1 uses only its top two bits: 0x80 for domestic cashback and 0x40 for international
        /// cashback.
        /// </summary>
        public bool DomesticCashbackAllowed
        {
            get
            {
                return (Auc[1] & 0x80) != 0;
            }
        }

        public bool InternationalCashbackAllowed
        {
            get
            {
                return (Auc[1] & 0x40) != 0;
            }
        }

        public AucData(byte[] auc)
            : this()
        {
            if (auc == null || auc.Length != 2)
                throw new ArgumentException("Invalid AUC data, the provided parameter is null or does not contain 2 bytes.", "auc");
            Auc = auc;
        }

        /// <summary>
        /// A default(AucData) has a null array and yields an empty string here, while its flag
        /// properties would throw. Otherwise the bytes go through the ToHex extension with a space
        /// separator.
        /// </summary>
        public override string ToString()
        {
            return Auc != null ? Auc.ToHex(' ') : string.Empty;
        }
    }
}
