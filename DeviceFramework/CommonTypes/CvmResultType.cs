/*
 * Reads a 3-byte CVM result (method byte, condition byte, result byte) and decodes each part
 * through the Cvm helpers every time a property is read.
 */
namespace DeviceFramework.CommonTypes
{
    public class CvmResultType
    {
        private byte[] _cvmResultBytes;

        private byte[] CvmResultBytes
        {
            get { return _cvmResultBytes; }
            set { _cvmResultBytes = value; }
        }

        /// <summary>
        /// The other properties index the array without any checks, so read them only when this is
        /// true; a null or short array throws there.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return (CvmResultBytes != null && CvmResultBytes.Length == 3);
            }
        }

        public bool IsApplyNextRule
        {
            get
            {
                return Cvm.IsApplyNextRule(CvmResultBytes[0]);
            }
        }

        public CvmMethodType CvmMethod
        {
            get
            {
                return Cvm.GetCvmMethod(CvmResultBytes[0]);
            }
        }

        public CvmConditionType CvmCondition
        {
            get
            {
                return Cvm.GetCvmCondition(CvmResultBytes[1]);
            }
        }

        public CvmResultCodeType CvmResultCode
        {
            get
            {
                return Cvm.GetResult(CvmResultBytes[2]);
            }
        }

        public byte CvmMethodByte
        {
            get
            {
                // Gives the raw method code with the two flag bits cleared; for example, 0x5E
                // becomes 0x1E.
                return (byte)(CvmResultBytes[0]&0x3F);
            }
        }

        public CvmResultType(byte[] cvmResultBytes)
        {
            CvmResultBytes = cvmResultBytes;
        }
    }
}
