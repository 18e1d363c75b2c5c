using System;
using System.Collections.Generic;
using System.Linq;
using PrilaRo.DeviceFramework.Data;

namespace PrilaRo.DeviceFramework.CommonTypes
{   
    /// <summary>
    /// Wraps the five-byte additional terminal capabilities field; each property reads one bit,
    /// most significant bit first within each byte.
    /// </summary>
    internal class AdditionalTerminalCapabilities
    {
        private byte[] AddTrmCap { get; set; }       

        public bool Cash
        {
            get { return ((AddTrmCap[0] & 0x80) != 0); }
        }

        public bool Goods
        {
            get { return ((AddTrmCap[0] & 0x40) != 0); }
        }

        public bool Services
        {
            get { return ((AddTrmCap[0] & 0x20) != 0); }
        }

        public bool Cashback
        {
            get { return ((AddTrmCap[0] & 0x10) != 0); }
        }

        public bool Inquiry
        {
            get { return ((AddTrmCap[0] & 0x08) != 0); }
        }

        public bool Transfer
        {
            get { return ((AddTrmCap[0] & 0x04) != 0); }
        }

        public bool Payment
        {
            get { return ((AddTrmCap[0] & 0x02) != 0); }
        }

        public bool Administrative
        {
            get { return ((AddTrmCap[0] & 0x01) != 0); }
        }

        public bool CashDeposit
        {
            get { return ((AddTrmCap[1] & 0x80) != 0); }
        }

        public bool NumericKeys
        {
            get { return ((AddTrmCap[2] & 0x80) != 0); }
        }

        public bool AlphabeticAndSpecialCharacterKeys
        {
            get { return ((AddTrmCap[2] & 0x40) != 0); }
        }

        public bool CommandKeys
        {
            get { return ((AddTrmCap[2] & 0x20) != 0); }
        }

        public bool FunctionKeys
        {
            get { return ((AddTrmCap[2] & 0x10) != 0); }
        }

        public bool PrintAttendant
        {
            get { return ((AddTrmCap[3] & 0x80) != 0); }
        }

        public bool PrintCardholder
        {
            get { return ((AddTrmCap[3] & 0x40) != 0); }
        }

        public bool DisplayAttendant
        {
            get { return ((AddTrmCap[3] & 0x20) != 0); }
        }

        public bool DisplayCardholder
        {
            get { return ((AddTrmCap[3] & 0x10) != 0); }
        }

        /// <summary>
        /// Lists supported code table numbers from highest to lowest. Bit 0x02 of byte 4 is table
        /// 10, bit 0x01 is table 9, and byte 5 covers tables 8 down to 1. Example: byte 4 = 0x01
        /// and byte 5 = 0x81 gives {9, 8, 1}.
        /// </summary>
        public int[] CodeTableIndexes
        {
            get
            {
                var indexes = new int[10];
                var index = 0;

                if ((AddTrmCap[3] & 0x02) != 0)
                {
                    indexes[index++] = 10;
                }

                if ((AddTrmCap[3] & 0x01) != 0)
                {
                    indexes[index++] = 9;
                }

                if ((AddTrmCap[4] & 0x80) != 0)
                {
                    indexes[index++] = 8;
                }

                if ((AddTrmCap[4] & 0x40) != 0)
                {
                    indexes[index++] = 7;
                }

                if ((AddTrmCap[4] & 0x20) != 0)
                {
                    indexes[index++] = 6;
                }

                if ((AddTrmCap[4] & 0x10) != 0)
                {
                    indexes[index++] = 5;
                }

                if ((AddTrmCap[4] & 0x08) != 0)
                {
                    indexes[index++] = 4;
                }

                if ((AddTrmCap[4] & 0x04) != 0)
                {
                    indexes[index++] = 3;
                }

                if ((AddTrmCap[4] & 0x02) != 0)
                {
                    indexes[index++] = 2;
                }

                if ((AddTrmCap[4] & 0x01) != 0)
                {
                    indexes[index++] = 1;
                }

                // Trims the ten-slot buffer to the entries actually set; no supported table gives
                // an empty array.
                return indexes.SubArray(0, index);
            }
        }

        public static AdditionalTerminalCapabilities Parse(byte[] data)
        {
            if (data == null)
            {
                throw new ApplicationException("The data is null.");
            } 
           
            // The data array is stored as given, not copied, so later changes by the caller show
            // through the properties.
            if (data == null || data.Length != 5)
            {
                throw new ApplicationException(string.Format("The data size must be 5 bytes, but it is {0}.", data.Length));
            }

            return new AdditionalTerminalCapabilities { AddTrmCap = data };
        }

        private AdditionalTerminalCapabilities() { }
    }

    // Reference "Application Cryptogram and Cryptogram Information Data (CID)" from "EMV® Integrated Circuit Card Specifications for Payment Systems Version 4.3 - Book 3, Application Specification."
    internal class CID
    {
        public byte Cid { get; private set; }

        public bool IsPaymentSystemSpecific
        {
            get { return (Cid & 0x30) != 0; }
        }

        public bool IsAdviceRequired
        {
            // The advice bit set means advice is required, so this property reads that bit
            // directly.
            get { return (Cid & 0x08) != 0; }
        }

        public CidType OfType
        {
            get
            {
                // The two high bits select the cryptogram type; 0xC0 has no defined type here.
                switch (Cid & 0xC0)
                {
                    case 0x00:
                        return CidType.AAC;  // Application Authentication Cryptogram (also indicates Transaction Declined).
                    case 0x40:
                        return CidType.TC;   // Transaction Certificate (offline approval).
                    case 0x80:
                        return CidType.ARQC; // Authorization Request Cryptogram.
                    default:
                        return CidType.RFU;  // Reserved for Future Use.                        
                }
            }
        }

        public CidAdviceType AdviceType
        {
            get
            {
                switch (Cid & 0x07)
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
                        return CidAdviceType.RFU; // Reserved for Future Use.                        
                }
            }
        }

        public bool IsAAC
        {
            get { return (Cid & 0xC0) == 0x00; }
        }

        public bool IsTC
        {
            get { return (Cid & 0xC0) == 0x40; }
        }

        public bool IsARQC
        {
            get { return (Cid & 0xC0) == 0x80; }
        }

        /// <summary>
        /// Any byte is accepted; the properties mask out the bits they need.
        /// </summary>
        public CID(byte cid)
        {
            this.Cid = cid;
        }

        public override string ToString()
        {
            return Cid.ToString("X2", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    // Reference "EMV® Integrated Circuit Card Specifications for Payment Systems, Book 3, Application Specification."
    // The meaning of the Cardholder Verification Method (CVM) Results is as follows:
    // - Byte 1
    //  - Bit 8: 0 = Apply succeeding CV Rule if this CVM is unsuccessful.
    //           1 - Fail cardholder verification if this CVM is unsuccessful.
    //  - Bit 7-1: Type.
    //
    // - Byte 2
    //  - Conditions under which this method is to be performed. 
    //
    // - Byte 3
    //  - Result of the performed cardholder verification method.
    //
    //  Below you can find the logic to parse those fields.
    internal class CvmResultType
    {
        private byte[] CvmResultBytes { get; set; }

        /// <summary>
        /// Check this before reading the other properties; they index the first three bytes and
        /// throw on null or short data.
        /// </summary>
        public bool IsValid
        {
            get { return CvmResultBytes != null && CvmResultBytes.Length == 3; }
        }

        public bool IsApplyNextRule { get { return Cvm.IsApplyNextRule(CvmResultBytes[0]); } }
        public CvmMethodType CvmMethod { get { return Cvm.GetCvmMethod(CvmResultBytes[0]); } }
        public CvmConditionType CvmCondition { get { return Cvm.GetCvmCondition(CvmResultBytes[1]); } }
        public CvmResultCodeType CvmResultCode { get { return Cvm.GetResult(CvmResultBytes[2]); } }
        /// <summary>
        /// Keeps the low six bits, the method code without the two high flag bits.
        /// </summary>
        public byte CvmMethodByte { get { return (byte) (CvmResultBytes[0] & 0x3F); } }

        public CvmResultType(byte[] cvmResultBytes)
        {
            this.CvmResultBytes = cvmResultBytes;
        }
    } 

    //Reference "EMV® Integrated Circuit Card Specifications for Payment Systems, Book 3, Application Specification."
    // Structure of the Cardholder Verification Method (CVM) List is:
    // - Amount X: X binary.
    // - Amount Y: Y binary.
    // - CVM-List: A list of one or more rules.
    internal class CvmListType
    {
        // Reference 4:
        // "EMV® Integrated Circuit Card Specifications for Payment Systems, Book 3, Application Specification."
        // The coding of each rule to be followed.
        // Byte 1: Cardholder verification method and ‘apply next’ bit,
        //         '08' Fail cardholder verification if this CVM is unsuccessful
        // Byte 2: CVM condition code,
        //         '02' If unattended cash
        public class CvmListItem
        {
            public CvmMethodType Method { get; set; }
            public CvmConditionType Condition { get; set; }
            public bool IsApplyNextRule { get; set; }
        }   
     
        public List<CvmListItem> CvmList { get; set; }
        public bool IsInvalid { get; set; }

        /// <summary>
        /// On bad input only IsInvalid is set and CvmList stays null, so check IsInvalid first.
        /// Valid data with no rules gives an empty list.
        /// </summary>
        public CvmListType(byte[] cvmListBytes)
        {
            // The list must have at least two amounts (X, Y) and each amount is 4 bytes. The length of the data is 8 bytes.
            // The data must be provided in pairs (Method, Condition).
            if (cvmListBytes == null || cvmListBytes.Length < 8 || cvmListBytes.Length % 2 != 0)
            {
                IsInvalid = true;
                return;
            }

            CvmList = new List<CvmListItem>();

            // If the length of the data equals 8, the data only contains amounts, but not the CVM list.
            if (cvmListBytes.Length == 8)
            {
                return;
            }

            // The first 8 bytes are the amounts that we don't need at the moment. We only need the CVM List,
            // we will ignore the first 8 bytes.
            var list = cvmListBytes.SubArray(8, -1);
            // The even-length check above makes the data after the amounts even, so list[i + 1]
            // always exists. Example: 12 bytes give two rules.
            for (int i = 0; i < list.Length; i+= 2)
            {
                CvmList.Add(new CvmListItem { Method = Cvm.GetCvmMethod(list[i]), Condition = Cvm.GetCvmCondition(list[i + 1]), IsApplyNextRule = Cvm.IsApplyNextRule(list[i])});
            }
        }
    }
}
