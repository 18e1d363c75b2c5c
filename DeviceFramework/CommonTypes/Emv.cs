/*
 * Turns raw EMV data element values into readable description lines, and maps transaction outcomes
 * back to two-character authorization response codes. Bit-flag fields go through one shared
 * table-driven routine, ParseData, each with its own static table of byte index, bit mask and
 * text. Enumerated fields (cryptogram info, response code, entry mode, CVM data, dates) have their
 * own switch-based parsers. ParseByTagOrId routes a hex tag string to the matching parser. The
 * list-returning parsers give an empty list for null input or a length they do not accept, while
 * ParseCountryCode throws instead; the only shared state is the read-only tables, so calls need no
 * particular order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DeviceFramework.Data;

namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// Stateless helpers; the extension methods on TransactionResult live here too, which is why
    /// the class is static.
    /// </summary>
    public static class Emv
    {
        /// <summary>
        /// Terminal Verification Results flags, five bytes. ByteIndex is zero-based while the text
        /// says "Byte 1", and each text starts with the mask of the whole field in hex so a line
        /// can be matched back to the raw value. Bits not listed, such as byte 1 bit 1, produce no
        /// line at all.
        /// </summary>
        private static readonly TestData[] TvrTestData = new[]
        {
            // Byte 1
            new TestData(0, 0x80, "8000000000 (Byte 1 Bit 8) Offline data authentication was not performed."),
            new TestData(0, 0x40, "4000000000 (Byte 1 Bit 7) SDA failed."),
            new TestData(0, 0x20, "2000000000 (Byte 1 Bit 6) ICC data missing."),
            new TestData(0, 0x10, "1000000000 (Byte 1 Bit 5) Card appears on terminal exception file."),
            new TestData(0, 0x08, "0800000000 (Byte 1 Bit 4) DDA failed."),
            new TestData(0, 0x04, "0400000000 (Byte 1 Bit 3) CDA failed."),
            new TestData(0, 0x02, "0200000000 (Byte 1 Bit 2) SDA selected."),

            // Byte 2
            new TestData(1, 0x80, "0080000000 (Byte 2 Bit 8) ICC and terminal have different application versions."),
            new TestData(1, 0x40, "0040000000 (Byte 2 Bit 7) Expired application."),
            new TestData(1, 0x20, "0020000000 (Byte 2 Bit 6) Application not yet effective."),
            new TestData(1, 0x10, "0010000000 (Byte 2 Bit 5) Requested service not allowed for card product."),
            new TestData(1, 0x08, "0008000000 (Byte 2 Bit 4) New card."),

            // Byte 3
            new TestData(2, 0x80, "0000800000 (Byte 3 Bit 8) Cardholder verification was not successful."),
            new TestData(2, 0x40, "0000400000 (Byte 3 Bit 7) Unrecognized CVM."),
            new TestData(2, 0x20, "0000200000 (Byte 3 Bit 6) PIN Try Limit exceeded."),
            new TestData(2, 0x10, "0000100000 (Byte 3 Bit 5) PIN entry required and PIN pad not present or not working."),
            new TestData(2, 0x08, "0000080000 (Byte 3 Bit 4) PIN entry required, PIN pad present, but PIN was not entered."),
            new TestData(2, 0x04, "0000040000 (Byte 3 Bit 3) Online PIN entered."),

            // Byte 4
            new TestData(3, 0x80, "0000008000 (Byte 4 Bit 8) Transaction exceeds floor limit."),
            new TestData(3, 0x40, "0000004000 (Byte 4 Bit 7) Lower consecutive offline limit exceeded."),
            new TestData(3, 0x20, "0000002000 (Byte 4 Bit 6) Upper consecutive offline limit exceeded."),
            new TestData(3, 0x10, "0000001000 (Byte 4 Bit 5) Transaction selected randomly for online processing."),
            new TestData(3, 0x08, "0000000800 (Byte 4 Bit 4) Merchant forced transaction online."),

            // Byte 5
            new TestData(4, 0x80, "0000000080 (Byte 5 Bit 8) Default TDOL used."),
            new TestData(4, 0x40, "0000000040 (Byte 5 Bit 7) Issuer authentication failed."),
            new TestData(4, 0x20, "0000000020 (Byte 5 Bit 6) Script processing failed before final GENERATE AC."),
            new TestData(4, 0x10, "0000000010 (Byte 5 Bit 5) Script processing failed after final GENERATE AC.")
        };

        /// <summary>
        /// Transaction Status Information flags; only byte 1 has entries, so any bit set in the
        /// second byte is silently ignored by ParseData.
        /// </summary>
        private static readonly TestData[] TsiTestData = new[]
        {
            // Byte 1
            new TestData(0, 0x80, "8000 (Byte 1 Bit 8) Offline data authentication was performed."),
            new TestData(0, 0x40, "4000 (Byte 1 Bit 7) Cardholder verification was performed."),
            new TestData(0, 0x20, "2000 (Byte 1 Bit 6) Card risk management was performed."),
            new TestData(0, 0x10, "1000 (Byte 1 Bit 5) Issuer authentication was performed."),
            new TestData(0, 0x08, "0800 (Byte 1 Bit 4) Terminal risk management was performed."),
            new TestData(0, 0x04, "0400 (Byte 1 Bit 3) Script processing was performed.")
        };

        /// <summary>
        /// Application Usage Control flags over two bytes; every bit of byte 1 is listed, but only
        /// the top two bits of byte 2 are.
        /// </summary>
        private static readonly TestData[] AucTestData = new[]
        {
             // Byte 1
            new TestData(0, 0x80, "8000 (Byte 1 Bit 8) Valid for domestic cash transactions."),
            new TestData(0, 0x40, "4000 (Byte 1 Bit 7) Valid for international cash transactions."),
            new TestData(0, 0x20, "2000 (Byte 1 Bit 6) Valid for domestic goods."),
            new TestData(0, 0x10, "1000 (Byte 1 Bit 5) Valid for international goods."),
            new TestData(0, 0x08, "0800 (Byte 1 Bit 4) Valid for domestic services."),
            new TestData(0, 0x04, "0400 (Byte 1 Bit 3) Valid for international services."),
            new TestData(0, 0x02, "0200 (Byte 1 Bit 2) Valid at ATMs."),
            new TestData(0, 0x01,  "0100 (Byte 1 Bit 1) Valid at terminals other than ATMs."),

            // Byte 2
            new TestData(1, 0x80, "0080 (Byte 2 Bit 8) Domestic cashback allowed."),
            new TestData(1, 0x40, "0040 (Byte 2 Bit 7) International cashback allowed.")
        };

        /// <summary>
        /// Application Interchange Profile flags; bit 8 and bit 2 of byte 1 and all of byte 2 have
        /// no entry and so never appear in the output.
        /// </summary>
        private static readonly TestData[] AipTestData = new[]
        {
             // Byte 1
            new TestData(0, 0x40, "4000 (Byte 1 Bit 7) SDA supported."),
            new TestData(0, 0x20, "2000 (Byte 1 Bit 6) DDA supported."),
            new TestData(0, 0x10, "1000 (Byte 1 Bit 5) Cardholder verification is supported."),
            new TestData(0, 0x08, "0800 (Byte 1 Bit 4) Terminal risk management is to be performed."),
            new TestData(0, 0x04,  "0400 (Byte 1 Bit 3) Issuer authentication is supported."),
            new TestData(0, 0x01, "0100 (Byte 1 Bit 1) CDA supported."),
        };

        /// <summary>
        /// Terminal Capabilities flags over three bytes, read with ParseData expecting exactly
        /// three bytes.
        /// </summary>
        private static readonly TestData[] TermCapTestData = new[]
        {
            // Byte 1
            new TestData(0, 0x80, "800000 (Byte 1 Bit 8) Manual key entry."),
            new TestData(0, 0x40, "400000 (Byte 1 Bit 7) Magnetic stripe."),
            new TestData(0, 0x20, "200000 (Byte 1 Bit 6) IC with contacts."),

            // Byte 2
            new TestData(1, 0x80,  "008000 (Byte 2 Bit 8) Plaintext PIN for ICC verification."),
            new TestData(1, 0x40, "004000 (Byte 2 Bit 7) Enciphered PIN for online verification."),
            new TestData(1, 0x20, "002000 (Byte 2 Bit 6) Signature."),
            new TestData(1, 0x10, "001000 (Byte 2 Bit 5) Enciphered PIN for offline verification."),
            new TestData(1, 0x08, "000800 (Byte 2 Bit 4) No CVM Required."),

            // Byte 3
            new TestData(2, 0x80, "000080 (Byte 3 Bit 8) SDA."),
            new TestData(2, 0x40, "000040 (Byte 3 Bit 7) DDA."),
            new TestData(2, 0x20, "000020 (Byte 3 Bit 6) Card capture."),
            new TestData(2, 0x08, "000008 (Byte 3 Bit 4) CDA.")
        };

        /// <summary>
        /// Additional Terminal Capabilities flags over five bytes; the RFU bits of byte 4 are
        /// listed, so they do show up when set.
        /// </summary>
        private static readonly TestData[] AddTermCapTestData = new[]
        {
            // Byte 1
            new TestData(0, 0x80,  "8000000000 (Byte 1 Bit 8) Cash."),
            new TestData(0, 0x40,  "4000000000 (Byte 1 Bit 7) Goods."),
            new TestData(0, 0x20,  "2000000000 (Byte 1 Bit 6) Services."),
            new TestData(0, 0x10,  "1000000000 (Byte 1 Bit 5) Cashback."),
            new TestData(0, 0x08,  "0800000000 (Byte 1 Bit 4) Inquiry."),
            new TestData(0, 0x04,  "0400000000 (Byte 1 Bit 3) Transfer."),
            new TestData(0, 0x02,  "0200000000 (Byte 1 Bit 2) Payment."),
            new TestData(0, 0x01,  "0100000000 (Byte 1 Bit 1) Administrative."),

            // Byte 2
            new TestData(1, 0x80,  "0080000000 (Byte 2 Bit 8) Cash Deposit."),

            // Byte 3
            new TestData(2, 0x80,  "0000800000 (Byte 3 Bit 8) Numeric keys."),
            new TestData(2, 0x40,  "0000400000 (Byte 3 Bit 7) Alphabetic and special characters keys."),
            new TestData(2, 0x20,  "0000200000 (Byte 3 Bit 6) Command keys."),
            new TestData(2, 0x10,  "0000100000 (Byte 3 Bit 5) Function keys."),

            // Byte 4
            new TestData(3, 0x80,  "0000008000 (Byte 4 Bit 8) Print, attendant."),
            new TestData(3, 0x40,  "0000004000 (Byte 4 Bit 7) Print, cardholder."),
            new TestData(3, 0x20,  "0000002000 (Byte 4 Bit 6) Display, attendant."),
            new TestData(3, 0x10,  "0000001000 (Byte 4 Bit 5) Display, cardholder."),
            new TestData(3, 0x08,  "0000000800 (Byte 4 Bit 4) RFU."),
            new TestData(3, 0x04,  "0000000400 (Byte 4 Bit 3) RFU."),
            new TestData(3, 0x02,  "0000000200 (Byte 4 Bit 2) Code table 10."),
            new TestData(3, 0x01,  "0000000100 (Byte 4 Bit 1) Code table 9."),

            // Byte 5
            new TestData(4, 0x80,  "0000000080 (Byte 5 Bit 8) Code table 8."),
            new TestData(4, 0x40,  "0000000040 (Byte 5 Bit 7) Code table 7."),
            new TestData(4, 0x20,  "0000000020 (Byte 5 Bit 6) Code table 6."),
            new TestData(4, 0x10,  "0000000010 (Byte 5 Bit 5) Code table 5."),
            new TestData(4, 0x08,  "0000000008 (Byte 5 Bit 4) Code table 4."),
            new TestData(4, 0x04,  "0000000004 (Byte 5 Bit 3) Code table 3."),
            new TestData(4, 0x02,  "0000000002 (Byte 5 Bit 2) Code table 2."),
            new TestData(4, 0x01,  "0000000001 (Byte 5 Bit 1) Code table 1."),
        };

        /// <summary>
        /// One row of a flag table: which zero-based byte of the value to look at, the single-bit
        /// mask to test, and the text to emit when that bit is set.
        /// </summary>
        private struct TestData
        {
            /// <summary>
            /// Zero-based position in the data array; must be below the expected length passed to
            /// ParseData or the row can never match.
            /// </summary>
            public int ByteIndex { get; private set; }

            /// <summary>
            /// Holds one bit per row in every table here, so a non-zero AND with the data byte
            /// means exactly that bit is set.
            /// </summary>
            public byte TestByte { get; private set; }

            /// <summary>
            /// Emitted verbatim, so any change to the text changes the parser output.
            /// </summary>
            public string Description { get; private set; }

            /// <summary>
            /// Chaining to this() zero-initialises the struct so the auto-property setters may be
            /// called before every field is assigned, which older C# compilers require in struct
            /// constructors.
            /// </summary>
            public TestData(int byteIndex, byte testByte, string description) : this()
            {
                ByteIndex = byteIndex;
                TestByte = testByte;
                Description = description;
            }
        }

        /// <summary>
        /// Expects exactly five bytes; any other length gives an empty list. Example:
        /// {0x80,0x00,0x00,0x80,0x00} gives two lines, offline data authentication not performed
        /// and transaction exceeds floor limit.
        /// </summary>
        public static List<string> ParseTVR(byte[] data)
        {
            return ParseData(data, TvrTestData, 5);
        }

        /// <summary>
        /// Expects exactly two bytes, though only the first has table rows.
        /// </summary>
        public static List<string> ParseTSI(byte[] data)
        {
            return ParseData(data, TsiTestData, 2);
        }

        /// <summary>
        /// Expects exactly two bytes.
        /// </summary>
        public static List<string> ParseAuc(byte[] auc)
        {
            return ParseData(auc, AucTestData, 2);
        }

        /// <summary>
        /// Expects exactly two bytes.
        /// </summary>
        public static List<string> ParseAIP(byte[] data)
        {
            return ParseData(data, AipTestData, 2);
        }

        /// <summary>
        /// Expects exactly three bytes.
        /// </summary>
        public static List<string> ParseTermCap(byte[] data)
        {
            return ParseData(data, TermCapTestData, 3);
        }

        /// <summary>
        /// Expects exactly five bytes.
        /// </summary>
        public static List<string> ParseAddTermCap(byte[] data)
        {
            return ParseData(data, AddTermCapTestData, 5);
        }

        /// <summary>
        /// Shared decoder for all flag fields: returns one description per set bit that has a table
        /// row, ordered by byte and then by table order within the byte.
        /// </summary>
        private static List<string> ParseData(byte[] data, TestData[] testData, int bytesToExpect)
        {
            var parsed = new List<string>();
            // An exact length match is required, so truncated or padded values give no output
            // rather than a partial decode.
            if (data == null || data.Length != bytesToExpect)
                return parsed;

            // Each byte is matched only against rows with the same ByteIndex, so the same mask in
            // different bytes never collides.
            for (var byteIdx = 0; byteIdx < data.Length; byteIdx++)
            {
                var testByte = data[byteIdx];
                // This scans the whole table once per data byte; the tables are small enough that
                // this is linear in practice. Rows whose bit is clear add nothing, so an all-zero
                // value gives an empty list.
                parsed.AddRange(testData.Where(tvr => tvr.ByteIndex == byteIdx && (tvr.TestByte & testByte) != 0).Select(tvr => tvr.Description));
            }

            return parsed;
        }

        /// <summary>
        /// Decodes the one-byte Cryptogram Information Data into up to three lines: cryptogram
        /// type, an optional payment-system flag, and an optional advice reason. Example: 0x49
        /// gives "TC" and "Advice required: ... Service not allowed", with no payment-system line
        /// because bits 6 and 5 are zero.
        /// </summary>
        public static List<string> ParseCID(byte[] dataArray)
        {
            var parsed = new List<string>();
            // Anything but a single byte gives an empty list.
            if (dataArray == null || dataArray.Length != 1)
                return parsed;

            var data = dataArray[0];

            #region Cryptogram Type

            // The top two bits select the type; all four combinations are covered, so exactly one
            // type line is always added.
            switch (data & 0b1100_0000)
            {
                case 0b0000_0000:
                    parsed.Add("00XXXXXX AAC.");
                    break;
                case 0b0100_0000:
                    parsed.Add("01XXXXXX TC.");
                    break;
                case 0b1000_0000:
                    parsed.Add("10XXXXXX ARQC.");
                    break;
                default:
                    parsed.Add("11XXXXXX RFU.");
                    break;
            }

            #endregion

            #region Payment System Cryptogram

            // Set when either of bits 6 and 5 is non-zero; one line covers any of the three
            // non-zero patterns.
            if ((data & 0b0011_0000) > 0)
                parsed.Add("XXNNXXXX Payment System-specific cryptogram.");

            #endregion

            #region Advice Required

            // If the advice bit (0x08) is clear, the reason bits are not decoded at all and the
            // method stops with the lines so far.
            if ((data & 0b0000_1000) == 0)
                return parsed;

            // Only the low three bits are switched on; values 0 to 3 have named reasons.
            switch (data & 0b0000_0111)
            {
                case 0b0000_0000:
                    parsed.Add("Advice required: XXXX1000 No information given.");
                    break;
                case 0b0000_0001:
                    parsed.Add("Advice required: XXXX1001 Service not allowed.");
                    break;
                case 0b0000_0010:
                    parsed.Add("Advice required: XXXX1010 PIN Try Limit exceeded.");
                    break;
                case 0b0000_0011:
                    parsed.Add("Advice required: XXXX1011 Issuer authentication failed.");
                    break;
                // Reason values 4 to 7 all land here.
                default:
                    parsed.Add("Advice required: XXXX11XX RFU.");
                    break;
            }

            #endregion

            return parsed;
        }

        /// <summary>
        /// Decodes the two-byte Authorisation Response Code, which is carried as ASCII characters
        /// rather than binary. Example: {0x30,0x35} becomes "05", giving "05 - Do not honor".
        /// </summary>
        public static List<string> ParseARC(byte[] data)
        {
            if (data == null || data.Length != 2)
                return new List<string>();

            string definition;
            // Non-ASCII bytes turn into '?' with Encoding.ASCII, so such input falls to the
            // default branch.
            var arcString = Encoding.ASCII.GetString(data);
            // Matching is exact and case-sensitive, so lower-case letters such as "y1" are not
            // recognised.
            switch (arcString)
            {
                case "00":
                    definition = "Approved and completed successfully";
                    break;
                case "01":
                    definition = "Refer to card issuer";
                    break;
                case "02":
                    definition = "Refer to card issuer, special condition";
                    break;
                case "03":
                    definition = "Invalid merchant";
                    break;
                case "04":
                    definition = "Pick up card (no fraud)";
                    break;
                case "05":
                    definition = "Do not honor";
                    break;
                case "06":
                    definition = "Error";
                    break;
                case "07":
                    definition = "Pick up card, special condition (fraud account)";
                    break;
                case "10":
                    definition = "Partial approval";
                    break;
                case "11":
                    definition = "Approved (V.I.P)";
                    break;
                case "12":
                    definition = "Invalid transaction";
                    break;
                case "13":
                    definition = "Invalid amount or currency conversion field overflow";
                    break;
                case "14":
                    definition = "Invalid account number (no such number)";
                    break;
                case "15":
                    definition = "No such issuer";
                    break;
                case "19":
                    definition = "Re-enter transaction";
                    break;
                case "21":
                    definition = "No action taken";
                    break;
                case "25":
                    definition = "Unable to locate record in file";
                    break;
                case "28":
                    definition = "File temporarily not available for update or inquiry";
                    break;
                case "39":
                    definition = "No credit account";
                    break;
                case "41":
                    definition = "Lost card, pick up (fraud account)";
                    break;
                case "43":
                    definition = "Stolen card, pick up (fraud account)";
                    break;
                case "51":
                    definition = "Not sufficient funds";
                    break;
                case "52":
                    definition = "No checking account";
                    break;
                case "53":
                    definition = "No savings account";
                    break;
                case "54":
                    definition = "Expired card or expiration date is missing";
                    break;
                case "55":
                    definition = "Incorrect PIN or PIN missing";
                    break;
                case "57":
                    definition = "Transaction not permitted to cardholder";
                    break;
                case "59":
                    definition = "Suspected fraud";
                    break;
                case "61":
                    definition = "Exceeds approval amount limit";
                    break;
                case "62":
                    definition = "Restricted card (card invalid in this region or country)";
                    break;
                case "63":
                    definition = "Security violation (source is not correct issuer)";
                    break;
                case "64":
                    definition = "Transaction does not fulfill AML requirement";
                    break;
                case "65":
                    definition = "Exceeds withdrawal frequency limit";
                    break;
                case "75":
                    definition = "Allowable number of PIN entry tries exceeded";
                    break;
                case "76":
                    definition = "Unsolicited reversal";
                    break;
                case "79":
                    definition = "Already reversed (by Switch)";
                    break;
                case "80":
                    definition = "No financial impact";
                    break;
                case "81":
                    definition = "Cryptographic error found in PIN";
                    break;
                case "82":
                    definition = "Negative CAM, dCVV, iCVV, or CVV results";
                    break;
                case "85":
                    definition = "No reason to decline a request for address verification, CVV2 verification, or a credit voucher or merchandise return";
                    break;
                case "86":
                    definition = "Cannot verify PIN; for example, no PVV";
                    break;
                case "89":
                    definition = "Ineligible to receive financial position information (GIV)";
                    break;
                case "91":
                    definition = "Issuer or switch inoperative and STIP not applicable or not available for this transaction; Time-out when no stand-in; POS Check Service: Destination unavailable; Credit Voucher and Merchandise Return Authorizations: V.I.P. sent the transaction to the issuer, but the issuer was unavailable.";
                    break;
                case "92":
                    definition = "Financial institution or intermediate network facility cannot be found for routing (receiving institution ID is invalid)";
                    break;
                case "93":
                    definition = "Transaction cannot be completed - violation of law";
                    break;
                case "94":
                    definition = "Duplicate transmission.";
                    break;
                case "96":
                    definition = "System malfunction";
                    break;
                case "B1":
                    definition = "Surcharge amount not permitted on Visa cards or EBT food stamps (U.S. acquirers only)";
                    break;
                case "B2":
                    definition = "Surcharge amount not supported by debit network issuer.";
                    break;
                case "N0":
                    definition = "Force STIP";
                    break;
                case "N3":
                    definition = "Cash service not available";
                    break;
                case "N4":
                    definition = "Cash request exceeds issuer or approved limit";
                    break;
                case "N5":
                    definition = "Ineligible for resubmission";
                    break;
                case "N7":
                    definition = "Decline for CVV2 failure";
                    break;
                case "N8":
                    definition = "Transaction amount exceeds pre-authorized approval amount";
                    break;
                case "Q1":
                    definition = "Card Authentication failed";
                    break;
                case "R0":
                    definition = "Stop Payment Order";
                    break;
                case "R1":
                    definition = "Revocation of Authorization Order";
                    break;
                case "R2":
                    definition = "The transaction does not qualify for Visa PIN";
                    break;
                case "R3":
                    definition = "Revocation of All Authorizations Order";
                    break;
                case "T0":
                    definition = "First-time check";
                    break;
                case "T1":
                    definition = "Check is OK but cannot be converted";
                    break;
                case "T2":
                    definition = "Invalid Routing Transit Number or check belongs to a category that is not eligible for conversion; Transaction failed ABA check digit validation";
                    break;
                case "T3":
                    definition = "Amount greater than established service limit";
                    break;
                case "T4":
                    definition = "Unpaid items, failed negative file check";
                    break;
                case "T5":
                    definition = "Duplicate check number";
                    break;
                case "T6":
                    definition = "MICR error";
                    break;
                case "T7":
                    definition = "Too many checks (over merchant or bank limit)";
                    break;
                case "Y1":
                    definition = "Offline-approved";
                    break;
                case "Y3":
                    definition = "Unable to go online; offline-approved";
                    break;
                case "Z1":
                    definition = "Offline-declined";
                    break;
                case "Z3":
                    definition = "Unable to go online; offline-declined";
                    break;
                // Any code not in the list is reported as issuer specific, so the method always
                // returns one line for a two-byte input.
                default:
                    definition = "Issuer specific code.";
                    break;
            }

            // The raw two-character code is kept in front of the text so the original value stays
            // visible.
            return new List<string> { arcString + " - " + definition };
        }

        /// <summary>
        /// Decodes the one-byte POS entry mode into a single "Entry mode:" line. The case labels
        /// are decimal, not hex, so 128 matches the byte 0x80.
        /// </summary>
        public static List<string> ParsePosEntryMode(byte[] dataArray)
        {
            if (dataArray == null || dataArray.Length != 1)
                return new List<string>();

            string definition;
            var data = dataArray[0];
            // Case order does not matter to a switch; values are matched exactly and unlisted
            // values fall to the default.
            switch (data)
            {
                case 00:
                    definition = "Unknown.";
                    break;
                case 01:
                    definition = "Manual.";
                    break;
                case 02:
                    definition = "Magnetic Stripe Read.";
                    break;
                case 03:
                    definition = "Bar Code Read.";
                    break;
                case 04:
                    definition = "OCR Coding Read.";
                    break;
                case 05:
                    definition = "Contact EMV. CVV can be checked.";
                    break;
                case 07:
                    definition = "Contactless EMV.";
                    break;
                case 128:
                    definition = "Fallback from Chip to magnetic stripe.";
                    break;
                case 129:
                    definition = "PAN entry via electronic commerce, including Chip.";
                    break;
                case 133:
                    definition = "RFID (only supported for credit EMD).";
                    break;
                case 09:
                    definition = "PAN entry via electronic commerce, including remote chip.";
                    break;
                case 144:
                    definition = "Magnetic Stripe Read.";
                    break;
                case 145:
                    definition = "Contactless Magnetic Stripe.";
                    break;
                case 148:
                    definition = "Biometrics.";
                    break;
                case 16:
                    definition = "Credentials on file.";
                    break;
                case 149:
                    definition = "Contact EMV. CVV may not be checked.";
                    break;
                case 121:
                    definition = "Fallback from Chip transactions when keying the prior voice authorization.";
                    break;
                // Unlisted values give the same text as 0, so "Unknown." does not mean the byte
                // was zero.
                default:
                    definition = "Unknown.";
                    break;
            }

            // A one-byte input always yields exactly one line.
            return new List<string> { "Entry mode: " + definition };
        }

        /// <summary>
        /// Shows a two-byte (YYMM) or three-byte (YYMMDD) expiry date. Each byte is printed as two
        /// hex digits, which shows packed decimal digits as they are, e.g. {0x25,0x12} gives "Year:
        /// 25, Month: 12". No range check is made, so invalid months print unchanged.
        /// </summary>
        public static List<string> ParseExpirationDate(byte[] data)
        {
            // Lengths other than 2 or 3 give an empty list.
            if (data == null || data.Length < 2 || data.Length > 3)
                return new List<string>();

            // Two bytes carry no day.
            if (data.Length == 2)
                return new List<string>
                {
                    $"Year: {data[0]:X2}, Month: {data[1]:X2}"
                };

            return new List<string>
                {
                    $"Year: {data[0]:X2}, Month: {data[1]:X2}, Day: {data[2]:X2}"
                };
        }

        /// <summary>
        /// Converts the same two- or three-byte date into the last moment it is valid, or null when
        /// it cannot be parsed.
        /// </summary>
        public static DateTime? GetExpiryDateTime(byte[] data)
        {
            if (data == null || data.Length < 2 || data.Length > 3)
                return null;

            // The hex text must be four or six digits for one of the two formats below to match; a
            // date whose digits are not valid decimal digits will not parse.
            var dataHex = data.ToHex();

            // Both formats are tried, so the text length decides between them. The two-digit year
            // is mapped to a century by the invariant culture's calendar rule, not by this code.
            if (!DateTime.TryParseExact(dataHex, new[] { "yyMM", "yyMMdd" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt))
                return null;

            // With no day byte, the day becomes the last day of the month, so {0x25,0x12} would
            // give 31 December 2025, 23:59:59. With a day, the time is still set to 23:59:59, so
            // the card stays valid through that whole day.
            return new DateTime(dt.Year, dt.Month, data.Length == 3 ? dt.Day : DateTime.DaysInMonth(dt.Year, dt.Month), 23, 59, 59);
        }

        /// <summary>
        /// Decodes a CVM List: two 4-byte amounts X and Y, followed by 2-byte rules, each becoming
        /// one line of condition, method and fall-through behaviour. Under 8 bytes gives an empty
        /// list.
        /// </summary>
        public static List<string> ParseCvmList(byte[] data)
        {
            var parsed = new List<string>();
            // At least the two amounts are required; with exactly 8 bytes only the X and Y lines
            // are produced.
            if (data == null || data.Length < 8)
                return parsed;

            #region X and Y

            // The amounts are big-endian; the bytes are reversed before BitConverter, which
            // assumes a little-endian host.
            var xBytes = new byte[4];
            Array.Copy(data, 0, xBytes, 0, 4);
            // Example: 00 00 27 10 reversed is 10 27 00 00, read as 10000.
            Array.Reverse(xBytes);

            var x = BitConverter.ToInt32(xBytes, 0);

            // The same buffer is reused for Y; Array.Copy overwrites all four bytes, so nothing of
            // X is left behind.
            Array.Copy(data, 4, xBytes, 0, 4);
            Array.Reverse(xBytes);

            var y = BitConverter.ToInt32(xBytes, 0);

            // Amounts are shown with two implied decimal places, so 10000 becomes 100.
            parsed.Add("CVM List X: " + ((decimal)x / 100));
            parsed.Add("CVM List Y: " + ((decimal)y / 100));

            #endregion

            // Rules are read in pairs from offset 8. A trailing odd byte fails i + 2 <= Length and
            // is ignored.
            for (var i = 8; i + 2 <= data.Length; i += 2)
            {
                var cvmRule = data[i];
                var cvmCondition = data[i + 1];

                // Bit 7 (0x40) of the rule byte decides whether a failed method lets the next rule
                // be tried or fails verification outright.
                var applyNext = (cvmRule & 0b0100_0000) != 0 ? "X1XXXXXX Apply succeeding CV Rule if this CVM is unsuccessful." : "X0XXXXXX Fail cardholder verification if this CVM is unsuccessful.";

                // Example: rule 0x42 with condition 0x03 gives "03 If terminal supports the CVM.",
                // then "XX000010 Enciphered PIN verified online.", then the apply-succeeding text,
                // because 0x42 has bit 0x40 set and its low six bits are 0x02.
                parsed.Add($"{GetCvmCondition(cvmCondition)} {GetCvmAction(cvmRule)} {applyNext}");
            }

            return parsed;
        }

        /// <summary>
        /// Decodes the 3-byte CVM Results: byte 0 is the method rule, byte 1 the condition and byte
        /// 2 the outcome, combined into one line.
        /// </summary>
        public static List<string> ParseCvmResult(byte[] data)
        {
            var parsed = new List<string>();
            if (data == null || data.Length != 3)
                return parsed;

            // A method byte of 0x3F short-circuits to a single line, and the other two bytes are
            // not examined.
            if (data[0] == 0x3F)
            {
                parsed.Add("CVM was not performed.");
                return parsed;
            }

            string resultText;
            // Only 0 to 2 have names; any other result byte is shown in hex as undocumented.
            switch (data[2])
            {
                case 0x00:
                    resultText = "00 - Unknown";
                    break;
                case 0x01:
                    resultText = "01 - Failed";
                    break;
                case 0x02:
                    resultText = "02 - Successful";
                    break;
                default:
                    resultText = $"{data[2]:X2} - Undocumented.";
                    break;
            }

            // Example: {0x1F,0x03,0x02} gives "Result: 02 - Successful, Condition: 03 If terminal
            // supports the CVM., Action: XX011111 No CVM required..". The final period is added
            // after text that already ends in one.
            parsed.Add($"Result: {resultText}, Condition: {GetCvmCondition(data[1])}, Action: {GetCvmAction(data[0])}.");
            return parsed;
        }

        /// <summary>
        /// Names the verification method in a CV rule byte, ignoring its top two bits, which
        /// ParseCvmList decodes separately.
        /// </summary>
        private static string GetCvmAction(byte cvmRule)
        {
            // Masking with 0x3F means 0x42 and 0x02 name the same method.
            switch (cvmRule & 0b0011_1111)
            {
                case 0b0000_0000:
                    return "XX000000 Fail CVM processing.";
                case 0b0000_0001:
                    return "XX000001 Plaintext PIN verification performed by ICC.";
                case 0b0000_0010:
                    return "XX000010 Enciphered PIN verified online.";
                case 0b0000_0011:
                    return "XX000011 Plaintext PIN verification performed by ICC and signature.";
                case 0b0000_0100:
                    return "XX000100 Enciphered PIN verification performed by ICC.";
                case 0b0000_0101:
                    return "XX000101 Enciphered PIN verification performed by ICC and signature.";
                case 0b0001_1111:
                    return "XX011111 No CVM required.";
                case 0b0001_1110:
                    return "XX011110 Signature.";
                // Method values with no name are grouped by bits 6 and 5 before giving up.
                default:
                    // Example: 0x25 has masked value 0x25 with no case, and 0x25 & 0x30 is 0x20,
                    // so it is reported as a payment-system-specific action.
                    var rfu01 = (byte)(cvmRule & 0b0011_0000);
                    if (rfu01 == 0b0010_0000)
                        return "XX10XXXX Payment System Specific action.";
                    if (rfu01 == 0b0011_0000)
                        return "XX11XXXX Issuer Specific action.";
                    // The full byte, including the top two bits, is printed in binary, e.g. 0x46
                    // prints "01000110".
                    return $"{Convert.ToString(cvmRule, 2).PadLeft(8, '0')} Undocumented action.";
            }
        }

        /// <summary>
        /// Names a CV rule condition byte; 0 to 9 have text, and the remaining values are split
        /// into two ranges.
        /// </summary>
        private static string GetCvmCondition(byte cvmCondition)
        {
            switch (cvmCondition)
            {
                case 0x00:
                    return "00 Always.";
                case 0x01:
                    return "01 If unattended cash.";
                case 0x02:
                    return "02 If not unattended cash and not manual cash and not purchase with cashback.";
                case 0x03:
                    return "03 If terminal supports the CVM.";
                case 0x04:
                    return "04 If manual cash.";
                case 0x05:
                    return "05 If purchase with cashback.";
                case 0x06:
                    return "06 If transaction is in the application currency and is under X value.";
                case 0x07:
                    return "07 If transaction is in the application currency and is over X value.";
                case 0x08:
                    return "08 If transaction is in the application currency and is under Y value.";
                case 0x09:
                    return "09 If transaction is in the application currency and is over Y value.";
                default:
                    // 0x0A to 0x7F are reported as undocumented, and 0x80 to 0xFF as
                    // payment-system specific.
                    return (cvmCondition >= 0x0A && cvmCondition <= 0x7F) ? $"{cvmCondition:X2} Undocumented condition."
                        : $"{cvmCondition:X2} Payment system specific condition .";
            }
        }

        /// <summary>
        /// Shows text-valued tags, such as the cardholder name, as a quoted string; unlike the
        /// other parsers it accepts any length.
        /// </summary>
        public static List<string> ParseAscii(byte[] data)
        {
            if (data == null)
                return new List<string>();

            // An empty array gives two quotes with nothing between them. Bytes above 0x7F become
            // '?' under Encoding.ASCII.
            return new List<string> { '\'' + Encoding.ASCII.GetString(data) + '\'' };
        }

        /// <summary>
        /// Routes a tag, given as upper-case hex text, or the "MsrTrack1" identifier, to its
        /// parser. Matching is exact string comparison, so "9f27" or a tag with spaces is not
        /// recognised.
        /// </summary>
        public static List<string> ParseByTagOrId(string tag, byte[] data)
        {
            // Several tags share ParseAscii because their values are plain text.
            switch (tag)
            {
                case "8A":
                    return ParseARC(data);
                case "95":
                    return ParseTVR(data);
                case "9B":
                    return ParseTSI(data);
                case "9F27":
                    return ParseCID(data);
                case "9F39":
                    return ParsePosEntryMode(data);
                case "5F20":
                    return ParseAscii(data);
                case "50":
                    return ParseAscii(data);
                case "9F07":
                    return ParseAuc(data);
                case "5F24":
                    return ParseExpirationDate(data);
                case "82":
                    return ParseAIP(data);
                case "8E":
                    return ParseCvmList(data);
                case "9F33":
                    return ParseTermCap(data);
                case "9F34":
                    return ParseCvmResult(data);
                case "9F40":
                    return ParseAddTermCap(data);
                case "MsrTrack1":
                    return ParseAscii(data);
                // Unknown tags give an empty list, the same as a known tag with bad data, so
                // callers cannot tell the two apart from the result.
                default:
                    return new List<string>();
            }
        }

        /// <summary>
        /// Converts a two-byte numeric country code into its three-digit text. Unlike the other
        /// parsers it throws ArgumentException on a null or wrong-length input.
        /// </summary>
        public static string ParseCountryCode(byte[] data)
        {
            if (data == null || data.Length != 2)
                throw new ArgumentException("Unable to parse the Country Code, the provided data is not enough to parse it.", nameof(data));

            // The bytes are written as hex, so packed decimal digits come out as they are:
            // {0x08,0x40} gives "0840".
            var ccString = data[0].ToString("X2")+ data[1].ToString("X2");
            // The check passes only when all four hex digits are 0 to 9. A byte such as 0x0A makes
            // "0A40", which fails and throws.
            if (!int.TryParse(ccString, out var cc))
                throw new ArgumentException($"Unable to parse the Country Code, the value '{data}' cannot be parsed to int.", nameof(data));

            // Drops the first of the four digits, so "0840" becomes "840". A non-zero first digit
            // is also dropped.
            return ccString.Substring(1);
        }

        /// <summary>
        /// Decides whether cashback is allowed from the card's service code and its Application
        /// Usage Control flags. countryCode is compared with the three-digit text that
        /// ParseCountryCode returns.
        /// </summary>
        public static bool IsCardAllowCashback(ServiceCodeData serviceCode, string countryCode, AucData? aucData, bool isMsrOrMsd = false)
        {
            // Any service restriction on the card refuses cashback before the flags are looked at;
            // a null service code skips this check.
            if (serviceCode != null && serviceCode.AllowedServices != AllowedServicesType.NoRestrictions)
                return false;

            // With no AUC, the result depends only on the caller's flag, so the method returns
            // true only when the caller sets isMsrOrMsd.
            if (!aucData.HasValue)
                return isMsrOrMsd;

            // When the country is unknown, both domestic and international cashback must be
            // allowed.
            if (countryCode == null)
                return aucData.Value.DomesticCashbackAllowed && aucData.Value.InternationalCashbackAllowed;

            // "840" is the only code treated as domestic, so every other country needs the
            // international flag.
            if (!aucData.Value.InternationalCashbackAllowed && countryCode != "840")
                return false;

            // For "840" the domestic flag decides; passing both checks returns true.
            if (!aucData.Value.DomesticCashbackAllowed && countryCode == "840")
                return false;

            return true;
        }

        /// <summary>
        /// Maps a transaction outcome to the two ASCII bytes of a response code, in the same form
        /// that ParseARC decodes. For example, ApprovedByChip gives "Y1", which ParseARC reports as
        /// "Y1 - Offline-approved".
        /// </summary>
        public static byte[] ToArcBytes(this TransactionResult txnResult)
        {
            switch (txnResult)
            {
                case TransactionResult.Approved:
                    return new[] { (byte)'0', (byte)'0' };
                case TransactionResult.ApprovedPartially:
                    return new[] { (byte)'1', (byte)'0' };
                case TransactionResult.InvalidPin:
                    return new[] { (byte)'5', (byte)'5' };
                case TransactionResult.PinTryExceeded:
                    // Both PinTryExceeded and the default case give "05", so that code alone
                    // cannot tell them apart.
                    return new[] { (byte)'0', (byte)'5' };
                case TransactionResult.VoiceReferral:
                    return new[] { (byte)'0', (byte)'1' };
                case TransactionResult.ApprovedByChip:
                    return new[] { (byte)'Y', (byte)'1' };
                case TransactionResult.DeclinedByChip:
                    return new[] { (byte)'Z', (byte)'1' };
                case TransactionResult.UnableToConnect:
                    return new[] { (byte)'Z', (byte)'3' };
                // Any outcome not listed, including values added to the enum later, is sent as
                // "05".
                default:
                    return new[] { (byte)'0', (byte)'5' };
            }
        }

        /// <summary>
        /// True only for the three approved outcomes, including a partial approval and an offline
        /// approval by the chip; every other value counts as not approved.
        /// </summary>
        public static bool IsApproved(this TransactionResult txnResult)
        {
            return txnResult == TransactionResult.Approved ||
                   txnResult == TransactionResult.ApprovedPartially ||
                   txnResult == TransactionResult.ApprovedByChip;
        }
    }
}
