/*
 * Wraps a 2-byte application interchange profile and exposes its capability flags as booleans,
 * each read from a bit mask on the first byte; the constructor is the only way to supply the
 * bytes.
 */
using System;

namespace DeviceFramework.CommonTypes
{
    struct AipData
    {
        private byte[] _aip;

        private byte[] Aip
        {
            get { return _aip; }
            set { _aip = value; }
        }

        /// <summary>
        /// Each flag tests one bit of byte 0, and byte 1 is never read. For example, 0x41 makes
        /// SupportsSDA and SupportsCDA true and every other flag false.
        /// </summary>
        public bool SupportsSDA
        {
            get
            {
                return (Aip[0] & 0x40) != 0;
            }
        }

        public bool SupportsDDA
        {
            get
            {
                return (Aip[0] & 0x20) != 0;
            }
        }

        public bool SupportsCDA
        {
            get
            {
                return (Aip[0] & 0x01) != 0;
            }
        }

        public bool SupportsCVM
        {
            get
            {
                return (Aip[0] & 0x10) != 0;
            }
        }

        public bool PerformTRM
        {
            get
            {
                return (Aip[0] & 0x08) != 0;
            }
        }

        public bool IssuerAuthSupported
        {
            get
            {
                return (Aip[0] & 0x04) != 0;
            }
        }

        /// <summary>
        /// A default(AipData) bypasses this check and holds a null array, so reading any flag on it
        /// throws.
        /// </summary>
        public AipData(byte[] aip)
            : this()
        {
            if (aip == null || aip.Length != 2)
                throw new ArgumentException("Invalid AIP data, the provided parameter is null or does not contain 2 bytes.", "aip");
            Aip = aip;
        }
    }
}
