/*
 * Decodes a single cryptogram information byte and keeps the raw byte for output as two hex
 * digits. The top two bits choose the cryptogram type, bit 0x08 flags an advice, and the low three
 * bits give an advice reason. The IsAAC, IsTC and IsARQC properties repeat the OfType tests as
 * booleans.
 */
namespace DeviceFramework.CommonTypes
{
    public class CID
    {
        private byte _cid;

        public byte Cid
        {
            get { return _cid; }
            private set { _cid = value; }
        }

        /// <summary>
        /// True when either bit 0x20 or bit 0x10 is set. For example, 0x50 gives true and 0x40
        /// gives false.
        /// </summary>
        public bool IsPaymentSystemSpecific
        {
            get
            {
                return (Cid & 0x30) != 0;
            }
        }

        public bool IsAdviceRequired
        {
            get
            {
                return (Cid & 0x08) != 0;
            }
        }

        public CidType OfType
        {
            get
            {
                // Masking with 0xC0 leaves only four cases, and 0xC0 falls through to RFU.
                // Example: 0x88 & 0xC0 = 0x80, so the type is ARQC, and 0x88 also has
                // IsAdviceRequired true.
                switch (Cid & 0xc0)
                {
                    case 0x00:
                        return CidType.AAC;
                    case 0x40:
                        return CidType.TC;
                    case 0x80:
                        return CidType.ARQC;
                    default:
                        return CidType.RFU;
                }
            }
        }

        public CidAdviceType AdviceType
        {
            get
            {
                // Masking with 7 leaves values 0 to 7; only 0 to 3 have names, and 4 to 7 map to
                // RFU.
                switch (Cid & 7)
                {
                    case 0x00:
                        return CidAdviceType.NoInformationGiven;
                    case 0x01:
                        return CidAdviceType.ServiceNotAllowed;
                    case 0x02:
                        return CidAdviceType.PinTryLimitExceeded;
                    case 0x03:
                        return CidAdviceType.IssuerAuthFailed;
                    default:
                        return CidAdviceType.RFU;
                }
            }
        }

        public bool IsAAC
        {
            get
            {
                return ((Cid & 0xc0) == 0x00);
            }
        }

        public bool IsTC
        {
            get
            {
                return ((Cid & 0xc0) == 0x40);
            }
        }

        public bool IsARQC
        {
            get
            {
                return ((Cid & 0xc0) == 0x80);
            }
        }

        public CID(byte cid)
        {
            Cid = cid;
        }

        public override string ToString()
        {
            return Cid.ToString("X2");
        }
    }
}
