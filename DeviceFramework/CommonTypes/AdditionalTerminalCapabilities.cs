using System;
using DeviceFramework.Data;

namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// Five-byte terminal capability bitmap, created only through Parse because the constructor is
    /// private. Byte 0 gives eight transaction types. Byte 1 gives only 0x80. Byte 2 gives the top
    /// four key flags. Byte 3 gives four print and display flags plus two code-table bits. Byte 4
    /// gives eight code-table bits.
    /// </summary>
    public class AdditionalTerminalCapabilities
    {
        private byte[] _addTerminalCapabilities;

        private byte[] AddTrmCap
        {
            get { return _addTerminalCapabilities; }
            set { _addTerminalCapabilities = value; }
        }

        /// <summary>
        /// Terminal supports Transaction Type “Cash.”<br />
        /// True = Supported
        /// </summary>
        public bool Cash
        {
            get
            {
                return (AddTrmCap[0] & 0x80) != 0;
            }
        }

        /// <summary>
        /// Terminal supports Transaction Type “Goods.”<br />
        /// True = Supported
        /// </summary>
        public bool Goods
        {
            get
            {
                return (AddTrmCap[0] & 0x40) != 0;
            }
        }

        /// <summary>
        /// Terminal supports Transaction Type “Services.”<br />
        /// True = Supported
        /// </summary>
        public bool Services
        {
            get
            {
                return (AddTrmCap[0] & 0x20) != 0;
            }
        }

        /// <summary>
        /// Terminal supports Transaction Type “Cashback.”<br />
        /// True = Supported
        /// </summary>
        public bool Cashback
        {
            get
            {
                return (AddTrmCap[0] & 0x10) != 0;
            }
        }

        /// <summary>
        /// Terminal supports Transaction Type “Inquiry.”<br />
        /// True = Supported
        /// </summary>
        public bool Inquiry
        {
            get
            {
                return (AddTrmCap[0] & 0x08) != 0;
            }
        }

        /// <summary>
        /// Terminal supports Transaction Type “Transfer.”<br />
        /// True = Supported
        /// </summary>
        public bool Transfer
        {
            get
            {
                return (AddTrmCap[0] & 0x04) != 0;
            }
        }

        /// <summary>
        /// Terminal supports Transaction Type “Payment.”<br />
        /// True = Supported
        /// </summary>
        public bool Payment
        {
            get
            {
                return (AddTrmCap[0] & 0x02) != 0;
            }
        }

        /// <summary>
        /// Terminal supports Transaction Type “Administrative.”<br />
        /// True = Supported
        /// </summary>
        public bool Administrative
        {
            get
            {
                return (AddTrmCap[0] & 0x01) != 0;
            }
        }

        /// <summary>
        /// Terminal supports Transaction Type “Cash Deposit.”<br />
        /// True = Supported
        /// </summary>
        public bool CashDeposit
        {
            get
            {
                return (AddTrmCap[1] & 0x80) != 0;
            }
        }

        /// <summary>
        /// Terminal has numeric keys. For unattended terminals, supports a personal identification number (PIN).<br />
        /// True = Supported
        /// </summary>
        public bool NumericKeys
        {
            get
            {
                return (AddTrmCap[2] & 0x80) != 0;
            }
        }

        /// <summary>
        /// Terminal has alphabetic and special character keys.<br />
        /// True = Supported
        /// </summary>
        public bool AlphabeticAndSpecialCharacterKeys
        {
            get
            {
                return (AddTrmCap[2] & 0x40) != 0;
            }
        }

        /// <summary>
        /// Terminal has command keys.<br />
        /// True = Supported
        /// </summary>
        public bool CommandKeys
        {
            get
            {
                return (AddTrmCap[2] & 0x20) != 0;
            }
        }

        /// <summary>
        /// Terminal has function keys.<br />
        /// True = Supported.
        /// </summary>
        public bool FunctionKeys
        {
            get
            {
                return (AddTrmCap[2] & 0x10) != 0;
            }
        }

        /// <summary>
        /// Transaction information can be printed for the attendant or clerk.<br />
        /// True = Supported
        /// </summary>
        public bool PrintAttendant
        {
            get
            {
                return (AddTrmCap[3] & 0x80) != 0;
            }
        }

        /// <summary>
        /// Transaction information can be printed for the cardholder.<br />
        /// True = Supported
        /// </summary>
        public bool PrintCardholder
        {
            get
            {
                return (AddTrmCap[3] & 0x40) != 0;
            }
        }

        /// <summary>
        /// Transaction information can be displayed for the attendant or clerk.<br />
        /// True = Supported
        /// </summary>
        public bool DisplayAttendant
        {
            get
            {
                return (AddTrmCap[3] & 0x20) != 0;
            }
        }

        /// <summary>
        /// Transaction information can be displayed for the cardholder.<br />
        /// True = Supported
        /// </summary>
        public bool DisplayCardholder
        {
            get
            {
                return (AddTrmCap[3] & 0x10) != 0;
            }
        }

        /// <summary>
        /// Code Table 10 indicates the character set which terminal supports.<br />
        /// True = Supported
        /// </summary>
        public int[] CodeTableIndexes
        {
            get
            {
                // Ten slots hold the largest possible result, one per code-table bit. The buffer
                // is rebuilt on every get.
                var codeTableIndexes = new int[10];
                int j = 0;
                // Indexes are added from 10 down to 1, so the result is always in descending
                // order. Example: byte 3 = 0x02 and byte 4 = 0x01 give { 10, 1 }; with no
                // code-table bits set the result is empty.
                if ((AddTrmCap[3] & 0x02) != 0)
                    codeTableIndexes[j++] = 10;
                if ((AddTrmCap[3] & 0x01) != 0)
                    codeTableIndexes[j++] = 9;
                if ((AddTrmCap[4] & 0x80) != 0)
                    codeTableIndexes[j++] = 8;
                if ((AddTrmCap[4] & 0x40) != 0)
                    codeTableIndexes[j++] = 7;
                if ((AddTrmCap[4] & 0x20) != 0)
                    codeTableIndexes[j++] = 6;
                if ((AddTrmCap[4] & 0x10) != 0)
                    codeTableIndexes[j++] = 5;
                if ((AddTrmCap[4] & 0x08) != 0)
                    codeTableIndexes[j++] = 4;
                if ((AddTrmCap[4] & 0x04) != 0)
                    codeTableIndexes[j++] = 3;
                if ((AddTrmCap[4] & 0x02) != 0)
                    codeTableIndexes[j++] = 2;
                if ((AddTrmCap[4] & 0x01) != 0)
                    codeTableIndexes[j++] = 1;
                // Only the first j slots were filled.
                return codeTableIndexes.SubArray(0, j);
            }
        }

        public static AdditionalTerminalCapabilities Parse(byte[] data)
        {
            if (data == null)
                throw new ApplicationException("The data is null.");
            // Exactly five bytes are required. Other lengths raise ApplicationException rather
            // than the ArgumentException used by the other types here.
            if (data == null || data.Length != 5)
                throw new ApplicationException(String.Format("The data size must be 5 bytes, but it is {0}.", data.Length));
            // The array is kept by reference, so later changes by the caller alter the flags.
            return new AdditionalTerminalCapabilities
            {
                AddTrmCap = data,
            };
        }

        private AdditionalTerminalCapabilities()
        {
        }
    }
}
