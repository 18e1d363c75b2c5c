/*
 * Turns raw EMV tag values into lists of readable description strings for display or logging.
 * ParseByTagOrId picks a parser by tag text. Bit-field tags go through ParseData, which matches
 * each byte against one of the static TestData tables, while the other tags have their own
 * switch-based decoders; the CVM list and CVM result parsers share GetCvmAction and
 * GetCvmCondition. Malformed input usually gives an empty list rather than an exception, but
 * ParseCountryCode throws and GetExpiryDateTime returns null. IsCardAllowCashback combines a
 * service code, a country code and AucData into one yes/no answer. The class keeps no mutable
 * state; every table is static readonly and only read.
 */
namespace PrilaRo.DeviceFramework.CommonTypes
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using PrilaRo.DeviceFramework.Data;

    /// <summary>
    /// A class that helps to identify the EMV parameters
    /// </summary>
    internal static class Emv
    {
        /// <summary>
        /// Describes one bit of a bit-field tag. ParseData adds the Description when the byte at
        /// ByteIndex has a bit in common with TestByte. The private setters plus the constructor
        /// keep each entry fixed once it is built into a table.
        /// </summary>
        private struct TestData
        {
            /// <summary>
            /// Zero-based index into the tag value. The description text counts bytes from 1, so
            /// index 0 is "Byte 1".
            /// </summary>
            public int ByteIndex { get; private set; }
            /// <summary>
            /// A single-bit mask in every table entry. The text gives the bit number with bit 8 as
            /// 0x80 and bit 1 as 0x01.
            /// </summary>
            public Byte TestByte { get; private set; }
            /// <summary>
            /// Starts with the whole tag value in hex with only this bit set, followed by its byte
            /// and bit position.
            /// </summary>
            public string Description { get; private set; }

            /// <summary>
            /// The ": this()" call makes sure every auto-property backing field is assigned before
            /// the setters run, which the struct needs.
            /// </summary>
            public TestData(int byteIndex, Byte testByte, string description)
                : this()
            {
                ByteIndex = byteIndex;
                TestByte = testByte;
                Description = description;
            }
        }

        /// <summary>
        /// Bit table for the 5-byte TVR. A set bit that has no entry here, such as 0x01 in the
        /// first byte, adds nothing to the output.
        /// </summary>
        private static readonly TestData[] TvrTestData =
        {
            new TestData(0, 0x80, "8000000000 (Byte 1 Bit 8) Offline data authentication was not performed."),
            new TestData(0, 0x40, "4000000000 (Byte 1 Bit 7) SDA failed."),
            new TestData(0, 0x20, "2000000000 (Byte 1 Bit 6) ICC data missing."),
            new TestData(0, 0x10, "1000000000 (Byte 1 Bit 5) Card appears on terminal exception file."),
            new TestData(0, 0x08, "0800000000 (Byte 1 Bit 4) DDA failed."),
            new TestData(0, 0x04, "0400000000 (Byte 1 Bit 3) CDA failed."),
            new TestData(0, 0x02, "0200000000 (Byte 1 Bit 2) SDA selected."),
            new TestData(1, 0x80, "0080000000 (Byte 2 Bit 8) ICC and terminal have different application versions."),
            new TestData(1, 0x40, "0040000000 (Byte 2 Bit 7) Expired application."),
            new TestData(1, 0x20, "0020000000 (Byte 2 Bit 6) Application not yet effective."),
            new TestData(1, 0x10, "0010000000 (Byte 2 Bit 5) Requested service not allowed for card product."),
            new TestData(1, 0x08, "0008000000 (Byte 2 Bit 4) New card."),
            new TestData(2, 0x80, "0000800000 (Byte 3 Bit 8) Cardholder verification was not successful."),
            new TestData(2, 0x40, "0000400000 (Byte 3 Bit 7) Unrecognized CVM."),
            new TestData(2, 0x20, "0000200000 (Byte 3 Bit 6) PIN Try Limit exceeded."),
            new TestData(2, 0x10, "0000100000 (Byte 3 Bit 5) PIN entry required and PIN pad not present or not working."),
            new TestData(2, 0x08, "0000080000 (Byte 3 Bit 4) PIN entry required, PIN pad present, but PIN was not entered."),
            new TestData(2, 0x04, "0000040000 (Byte 3 Bit 3) Online PIN entered."),
            new TestData(3, 0x80, "0000008000 (Byte 4 Bit 8) Transaction exceeds floor limit."),
            new TestData(3, 0x40, "0000004000 (Byte 4 Bit 7) Lower consecutive offline limit exceeded."),
            new TestData(3, 0x20, "0000002000 (Byte 4 Bit 6) Upper consecutive offline limit exceeded."),
            new TestData(3, 0x10, "0000001000 (Byte 4 Bit 5) Transaction selected randomly for online processing."),
            new TestData(3, 0x08, "0000000800 (Byte 4 Bit 4) Merchant forced transaction online."),
            new TestData(4, 0x80, "0000000080 (Byte 5 Bit 8) Default TDOL used."),
            new TestData(4, 0x40, "0000000040 (Byte 5 Bit 7) Issuer authentication failed."),
            new TestData(4, 0x20, "0000000020 (Byte 5 Bit 6) Script processing failed before final GENERATE AC."),
            new TestData(4, 0x10, "0000000010 (Byte 5 Bit 5) Script processing failed after final GENERATE AC."),
        };

        /// <summary>
        /// Bit table for the 2-byte TSI. Only the first byte has entries, so anything in the second
        /// byte is ignored.
        /// </summary>
        private static readonly TestData[] TsiTestData =
        {
            new TestData(0, 0x80, "8000 (Byte 1 Bit 8) Offline data authentication was performed."),
            new TestData(0, 0x40, "4000 (Byte 1 Bit 7) Cardholder verification was performed."),
            new TestData(0, 0x20, "2000 (Byte 1 Bit 6) Card risk management was performed."),
            new TestData(0, 0x10, "1000 (Byte 1 Bit 5) Issuer authentication was performed."),
            new TestData(0, 0x08, "0800 (Byte 1 Bit 4) Terminal risk management was performed."),
            new TestData(0, 0x04, "0400 (Byte 1 Bit 3) Script processing was performed.")
        };

        /// <summary>
        /// Bit table for the 2-byte AUC. It uses the same bit positions that AucData reads through
        /// its properties.
        /// </summary>
        private static readonly TestData[] AucTestData =
        {
            new TestData(0, 0x80, "8000 (Byte 1 Bit 8) Valid for domestic cash transactions."),
            new TestData(0, 0x40, "4000 (Byte 1 Bit 7) Valid for international cash transactions."),
            new TestData(0, 0x20, "2000 (Byte 1 Bit 6) Valid for domestic goods."),
            new TestData(0, 0x10, "1000 (Byte 1 Bit 5) Valid for international goods."),
            new TestData(0, 0x08, "0800 (Byte 1 Bit 4) Valid for domestic services."),
            new TestData(0, 0x04, "0400 (Byte 1 Bit 3) Valid for international services."),
            new TestData(0, 0x02, "0200 (Byte 1 Bit 2) Valid at ATMs."),
            new TestData(0, 0x01, "0100 (Byte 1 Bit 1) Valid at terminals other than ATMs."),
            new TestData(1, 0x80, "0080 (Byte 2 Bit 8) Domestic cashback allowed."),
            new TestData(1, 0x40, "0040 (Byte 2 Bit 7) International cashback allowed."),
        };

        /// <summary>
        /// Bit table for the 2-byte AIP. Bit 0x80 and bit 0x02 of the first byte and the whole
        /// second byte have no entries.
        /// </summary>
        private static readonly TestData[] AipTestData =
        {
            new TestData(0, 0x40, "4000 (Byte 1 Bit 7) SDA supported."),
            new TestData(0, 0x20, "2000 (Byte 1 Bit 6) DDA supported."),
            new TestData(0, 0x10, "1000 (Byte 1 Bit 5) Cardholder verification is supported."),
            new TestData(0, 0x08, "0800 (Byte 1 Bit 4) Terminal risk management is to be performed."),
            new TestData(0, 0x04, "0400 (Byte 1 Bit 3) Issuer authentication is supported."),
            new TestData(0, 0x01, "0100 (Byte 1 Bit 1) CDA supported.")
        };

        /// <summary>
        /// Bit table for the 3-byte terminal capabilities tag. Only the bits listed here produce
        /// text.
        /// </summary>
        private static readonly TestData[] TermCapTestData =
        {
            new TestData(0, 0x80, "800000 (Byte 1 Bit 8) Manual key entry."),
            new TestData(0, 0x40, "400000 (Byte 1 Bit 7) Magnetic stripe."),
            new TestData(0, 0x20, "200000 (Byte 1 Bit 6) IC with contacts."),
            new TestData(1, 0x80, "008000 (Byte 2 Bit 8) Plaintext PIN for ICC verification."),
            new TestData(1, 0x40, "004000 (Byte 2 Bit 7) Enciphered PIN for online verification."),
            new TestData(1, 0x20, "002000 (Byte 2 Bit 6) Signature."),
            new TestData(1, 0x10, "001000 (Byte 2 Bit 5) Enciphered PIN for offline verification."),
            new TestData(1, 0x08, "000800 (Byte 2 Bit 4) No CVM Required."),
            new TestData(2, 0x80, "000080 (Byte 3 Bit 8) SDA."),
            new TestData(2, 0x40, "000040 (Byte 3 Bit 7) DDA."),
            new TestData(2, 0x20, "000020 (Byte 3 Bit 6) Card capture."),
            new TestData(2, 0x08, "000008 (Byte 3 Bit 4) CDA.")
        };

        /// <summary>
        /// Bit table for the 5-byte additional terminal capabilities tag. Byte index 1 has only its
        /// 0x80 entry, and the two entries marked RFU are still reported when those bits are set.
        /// </summary>
        private static readonly TestData[] AddTermCapTestData = {
            new TestData(0, 0x80, "8000000000 (Byte 1 Bit 8) Cash."),
            new TestData(0, 0x40, "4000000000 (Byte 1 Bit 7) Goods."),
            new TestData(0, 0x20, "2000000000 (Byte 1 Bit 6) Services."),
            new TestData(0, 0x10, "1000000000 (Byte 1 Bit 5) Cashback."),
            new TestData(0, 0x08, "0800000000 (Byte 1 Bit 4) Inquiry."),
            new TestData(0, 0x04, "0400000000 (Byte 1 Bit 3) Transfer."),
            new TestData(0, 0x02, "0200000000 (Byte 1 Bit 2) Payment."),
            new TestData(0, 0x01, "0100000000 (Byte 1 Bit 1) Administrative."),
            new TestData(1, 0x80, "0080000000 (Byte 2 Bit 8) Cash Deposit."),
            new TestData(2, 0x80, "0000800000 (Byte 3 Bit 8) Numeric keys."),
            new TestData(2, 0x40, "0000400000 (Byte 3 Bit 7) Alphabetic and special characters keys."),
            new TestData(2, 0x20, "0000200000 (Byte 3 Bit 6) Command keys."),
            new TestData(2, 0x10, "0000100000 (Byte 3 Bit 5) Function keys."),
            new TestData(3, 0x80, "0000008000 (Byte 4 Bit 8) Print, attendant."),
            new TestData(3, 0x40, "0000004000 (Byte 4 Bit 7) Print, cardholder."),
            new TestData(3, 0x20, "0000002000 (Byte 4 Bit 6) Display, attendant."),
            new TestData(3, 0x10, "0000001000 (Byte 4 Bit 5) Display, cardholder."),
            new TestData(3, 0x08, "0000000800 (Byte 4 Bit 4) RFU."),
            new TestData(3, 0x04, "0000000400 (Byte 4 Bit 3) RFU."),
            new TestData(3, 0x02, "0000000200 (Byte 4 Bit 2) Code table 10."),
            new TestData(3, 0x01, "0000000100 (Byte 4 Bit 1) Code table 9."),
            new TestData(4, 0x80, "0000000080 (Byte 5 Bit 8) Code table 8."),
            new TestData(4, 0x40, "0000000040 (Byte 5 Bit 7) Code table 7."),
            new TestData(4, 0x20, "0000000020 (Byte 5 Bit 6) Code table 6."),
            new TestData(4, 0x10, "0000000010 (Byte 5 Bit 5) Code table 5."),
            new TestData(4, 0x08, "0000000008 (Byte 5 Bit 4) Code table 4."),
            new TestData(4, 0x04, "0000000004 (Byte 5 Bit 3) Code table 3."),
            new TestData(4, 0x02, "0000000002 (Byte 5 Bit 2) Code table 2."),
            new TestData(4, 0x01, "0000000001 (Byte 5 Bit 1) Code table 1.")
        };

        /// <summary>
        /// Parses the TVR (Terminal Verification results).
        /// </summary>
        /// <param name="data">The data tag value (an array holding 5 bytes).</param>
        /// <returns>A list of parsed and pretty printed TVR tag values.</returns>
        public static List<string> ParseTVR(byte[] data)
        {
            // A value that is not exactly 5 bytes long gives an empty list instead of a partial
            // decode.
            return ParseData(data, TvrTestData, 5);
        }

        /// <summary>
        /// Parses the TSI (Transaction status information).
        /// </summary>
        /// <param name="data">The data tag value (an array holding 2 bytes).</param>
        /// <returns>A list of parsed and pretty printed TSI tag values.</returns>
        public static List<string> ParseTSI(byte[] data)
        {
            // The TSI must be exactly 2 bytes long, otherwise ParseData returns an empty list.
            return ParseData(data, TsiTestData, 2);
        }

        /// <summary>
        /// Lists the AUC usage bits as text. Use AucData instead when the caller needs individual
        /// flags to test.
        /// </summary>
        public static List<string> ParseAuc(byte[] auc)
        {
            return ParseData(auc, AucTestData, 2);
        }

        /// <summary>
        /// Lists the AIP capability bits as text, and requires exactly 2 bytes.
        /// </summary>
        public static List<string> ParseAIP(byte[] data)
        {
            return ParseData(data, AipTestData, 2);
        }

        /// <summary>
        /// Lists the 3-byte terminal capabilities as text. Any other length gives an empty list.
        /// </summary>
        public static List<string> ParseTermCap(byte[] data)
        {
            return ParseData(data, TermCapTestData, 3);
        }

        /// <summary>
        /// Lists the 5-byte additional terminal capabilities as text. Any other length gives an
        /// empty list.
        /// </summary>
        public static List<string> ParseAddTermCap(byte[] data)
        {
            return ParseData(data, AddTermCapTestData, 5);
        }

        /// <summary>
        /// Shared decoder behind every bit-field parser. It gives one description for each matching
        /// table entry, ordered first by byte and then by the entry's place in the table. For
        /// example, TVR bytes 80 00 00 80 00 give two lines: "Offline data authentication was not
        /// performed" and "Transaction exceeds floor limit".
        /// </summary>
        private static List<string> ParseData(byte[] data, TestData[] testData, int bytesToExpect)
        {
            // The list is created before validation, so a failed check hands back an empty,
            // non-null list.
            List<string> returnList = new List<string>();

            // we need the passed in data to hold the exact amount of bytes otherwise we're not working on what's expected
            if (data == null || data.Length != bytesToExpect)
            {
                // Null and wrong-length data are handled the same way: callers can't tell them
                // apart from a valid value that has no bits set.
                return returnList;
            }

            // The loop runs over the data length, which the check above has made equal to
            // bytesToExpect.
            for (int byteIdx = 0; byteIdx < data.Length; byteIdx++)
            {
                // A byte of zero matches nothing, so it adds no lines.
                byte testByte = data[byteIdx];

                // The lambda captures byteIdx. This works only because AddRange enumerates the
                // query right away, inside the same iteration. If the query were deferred, it
                // would see the final index instead.
                returnList.AddRange(testData.Where(tvr => tvr.ByteIndex == byteIdx && (tvr.TestByte & testByte) != 0)
                                            .Select(tvr => tvr.Description));
            }

            return returnList;
        }

        /// <summary>
        /// Decodes the single CID byte in three parts: the cryptogram type from the top two bits, a
        /// payment-system marker from bits 0x30, and, only when bit 0x08 is set, an advice reason
        /// from the low three bits. For example, 0x80 gives only "ARQC", and 0x89 gives "ARQC" plus
        /// "Service not allowed".
        /// </summary>
        public static List<string> ParseCID(byte[] dataArray)
        {
            List<string> returnList = new List<string>();

            // Anything other than exactly one byte gives an empty list.
            if (dataArray == null || dataArray.Length != 1)
            {
                return returnList;
            }

            // Masking with 0xC0 keeps only the two top bits, so the four cases below cover every
            // possible byte.
            byte testByte = dataArray[0];

            // test the two first bits from the CID data
            switch ((Byte)(testByte & 0xC0))
            {
                // Case 0x00 means both top bits are clear.
                case 0x00:
                    returnList.Add("00XXXXXX AAC.");
                    break;
                // Case 0x40 means only bit 7 is set.
                case 0x40:
                    returnList.Add("01XXXXXX TC.");
                    break;
                // Case 0x80 means only bit 8 is set.
                case 0x80:
                    returnList.Add("10XXXXXX ARQC.");
                    break;
                // The only value left here is 0xC0, where both top bits are set.
                default:
                    returnList.Add("11XXXXXX RFU.");
                    break;
            }

            // bits 5 and 6 hold the payment system specific cryptogram
            if ((testByte & 0x30) != 0)
            {
                // This line is added when either bit of 0x30 is set, without telling which one.
                returnList.Add("XXNNXXXX Payment System-specific cryptogram.");
            }

            // if the fourth bit is zero, it means that issuer advice DOESN'T have to be returned to the issuer, therefore we can
            // cancel any further processsing
            if ((testByte & 0x08) == 0)
            {
                // Stopping here means no "Advice required" line appears when bit 0x08 is clear,
                // whatever the low three bits hold.
                return returnList;
            }

            // Masks the low three bits, so values 0 to 7 arrive here. Values 4 to 7 all fall
            // through to the RFU message.
            switch ((Byte)(testByte & 0x07))
            {
                case 0x00:
                    returnList.Add("Advice required: XXXX1000 No information given.");
                    break;
                case 0x01:
                    returnList.Add("Advice required: XXXX1001 Service not allowed.");
                    break;
                case 0x02:
                    returnList.Add("Advice required: XXXX1010 PIN Try Limit exceeded.");
                    break;
                case 0x03:
                    returnList.Add("Advice required: XXXX1011 Issuer authentication failed.");
                    break;
                default:
                    returnList.Add("Advice required: XXXX11XX RFU.");
                    break;
            }


            // With the advice bit set, the list holds two or three entries, depending on the 0x30
            // bits.
            return returnList;
        }

        /// <summary>
        /// Reads the authorisation response code as two ASCII characters. For example, bytes 0x30
        /// 0x35 become "05", and the line "05 - Do not honor" is returned.
        /// </summary>
        public static List<string> ParseARC(byte[] data)
        {
            // Only 2-byte values are decoded; any other length gives an empty list.
            if (data == null || data.Length != 2)
            {
                return new List<string>();
            }

            string arcMeaning;
            // ASCII decoding turns bytes above 0x7F into '?', so such values never match a case
            // and are reported as issuer specific.
            string dataString = Encoding.ASCII.GetString(data);

            // The match is exact and case-sensitive, so "b1" does not match "B1".
            switch (dataString)
            {
                case "00":
                    arcMeaning = "Approved and completed successfully";
                    break;
                case "01":
                    arcMeaning = "Refer to card issuer";
                    break;
                case "02":
                    arcMeaning = "Refer to card issuer, special condition";
                    break;
                case "03":
                    arcMeaning = "Invalid merchant";
                    break;
                case "04":
                    arcMeaning = "Pick up card (no fraud)";
                    break;
                case "05":
                    arcMeaning = "Do not honor";
                    break;
                case "06":
                    arcMeaning = "Error";
                    break;
                case "07":
                    arcMeaning = "Pick up card, special condition (fraud account)";
                    break;
                case "10":
                    arcMeaning = "Partial approval";
                    break;
                case "11":
                    arcMeaning = "Approved (V.I.P)";
                    break;
                case "12":
                    arcMeaning = "Invalid transaction";
                    break;
                case "13":
                    arcMeaning = "Invalid amount or currency conversion field overflow";
                    break;
                case "14":
                    arcMeaning = "Invalid account number (no such number)";
                    break;
                case "15":
                    arcMeaning = "No such issuer";
                    break;
                case "19":
                    arcMeaning = "Re-enter transaction";
                    break;
                case "21":
                    arcMeaning = "No action taken";
                    break;
                case "25":
                    arcMeaning = "Unable to locate record in file";
                    break;
                case "28":
                    arcMeaning = "File temporarily not available for update or inquiry";
                    break;
                case "39":
                    arcMeaning = "No credit account";
                    break;
                case "41":
                    arcMeaning = "Lost card, pick up (fraud account)";
                    break;
                case "43":
                    arcMeaning = "Stolen card, pick up (fraud account)";
                    break;
                case "51":
                    arcMeaning = "Not sufficient funds";
                    break;
                case "52":
                    arcMeaning = "No checking account";
                    break;
                case "53":
                    arcMeaning = "No savings account";
                    break;
                case "54":
                    arcMeaning = "Expired card or expiration date is missing";
                    break;
                case "55":
                    arcMeaning = "Incorrect PIN or PIN missing";
                    break;
                case "57":
                    arcMeaning = "Transaction not permitted to cardholder";
                    break;
                case "59":
                    arcMeaning = "Suspected fraud";
                    break;
                case "61":
                    arcMeaning = "Exceeds approval amount limit";
                    break;
                case "62":
                    arcMeaning = "Restricted card (card invalid in this region or country)";
                    break;
                case "63":
                    arcMeaning = "Security violation (source is not correct issuer)";
                    break;
                case "64":
                    arcMeaning = "Transaction does not fulfill AML requirement";
                    break;
                case "65":
                    arcMeaning = "Exceeds withdrawal frequency limit";
                    break;
                case "75":
                    arcMeaning = "Allowable number of PIN entry tries exceeded";
                    break;
                case "76":
                    arcMeaning = "Unsolicited reversal";
                    break;
                case "79":
                    arcMeaning = "Already reversed (by Switch)";
                    break;
                case "80":
                    arcMeaning = "No financial impact";
                    break;
                case "81":
                    arcMeaning = "Cryptographic error found in PIN";
                    break;
                case "82":
                    arcMeaning = "Negative CAM, dCVV, iCVV, or CVV results";
                    break;
                case "85":
                    arcMeaning = "No reason to decline a request for address verification, CVV2 verification, or a credit voucher or merchandise return";
                    break;
                case "86":
                    arcMeaning = "Cannot verify PIN; for example, no PVV";
                    break;
                case "89":
                    arcMeaning = "Ineligible to receive financial position information (GIV)";
                    break;
                case "91":
                    arcMeaning = "Issuer or switch inoperative and STIP not applicable or not available for this transaction; Time-out when no stand-in; POS Check Service: Destination unavailable; Credit Voucher and Merchandise Return Authorizations: V.I.P. sent the transaction to the issuer, but the issuer was unavailable.";
                    break;
                case "92":
                    arcMeaning = "Financial institution or intermediate network facility cannot be found for routing (receiving institution ID is invalid)";
                    break;
                case "93":
                    arcMeaning = "Transaction cannot be completed - violation of law";
                    break;
                case "94":
                    arcMeaning = "Duplicate transmission.";
                    break;
                case "96":
                    arcMeaning = "System malfunction";
                    break;
                case "B1":
                    arcMeaning = "Surcharge amount not permitted on Visa cards or EBT food stamps (U.S. acquirers only)";
                    break;
                case "B2":
                    arcMeaning = "Surcharge amount not supported by debit network issuer.";
                    break;
                case "N0":
                    arcMeaning = "Force STIP";
                    break;
                case "N3":
                    arcMeaning = "Cash service not available";
                    break;
                case "N4":
                    arcMeaning = "Cash request exceeds issuer or approved limit";
                    break;
                case "N5":
                    arcMeaning = "Ineligible for resubmission";
                    break;
                case "N7":
                    arcMeaning = "Decline for CVV2 failure";
                    break;
                case "N8":
                    arcMeaning = "Transaction amount exceeds pre-authorized approval amount";
                    break;
                case "Q1":
                    arcMeaning = "Card Authentication failed";
                    break;
                case "R0":
                    arcMeaning = "Stop Payment Order";
                    break;
                case "R1":
                    arcMeaning = "Revocation of Authorization Order";
                    break;
                case "R2":
                    arcMeaning = "The transaction does not qualify for Visa PIN";
                    break;
                case "R3":
                    arcMeaning = "Revocation of All Authorizations Order";
                    break;
                case "T0":
                    arcMeaning = "First-time check";
                    break;
                case "T1":
                    arcMeaning = "Check is OK but cannot be converted";
                    break;
                case "T2":
                    arcMeaning = "Invalid Routing Transit Number or check belongs to a category that is not eligible for conversion; Transaction failed ABA check digit validation";
                    break;
                case "T3":
                    arcMeaning = "Amount greater than established service limit";
                    break;
                case "T4":
                    arcMeaning = "Unpaid items, failed negative file check";
                    break;
                case "T5":
                    arcMeaning = "Duplicate check number";
                    break;
                case "T6":
                    arcMeaning = "MICR error";
                    break;
                case "T7":
                    arcMeaning = "Too many checks (over merchant or bank limit)";
                    break;
                case "Y1":
                    arcMeaning = "Offline-approved";
                    break;
                case "Y3":
                    arcMeaning = "Unable to go online; offline-approved";
                    break;
                case "Z1":
                    arcMeaning = "Offline-declined";
                    break;
                case "Z3":
                    arcMeaning = "Unable to go online; offline-declined";
                    break;
                // Any two characters not listed above, including digits pairs that are missing
                // from the list, land here.
                default:
                    arcMeaning = "Issuer specific code.";
                    break;
            }

            // The raw code is kept in front of its meaning, so the text is still useful when the
            // default branch was taken.
            return new List<string> { dataString + " - " + arcMeaning };
        }

        /// <summary>
        /// Decodes the single POS entry mode byte. The cases are written in hex so that they read
        /// like the two-digit codes; for example, byte 0x05 is case 0x05 and means contact EMV.
        /// </summary>
        public static List<string> ParsePosEntryMode(byte[] dataArray)
        {
            // Anything other than exactly one byte gives an empty list.
            if (dataArray == null || dataArray.Length != 1)
            {
                return new List<string>();
            }

            string entryType;

            switch (dataArray[0])
            {
                // 00 Unknown
                case 0x00:
                    // 0x00 gives the same text as the default branch, so in the output a
                    // known-unknown code and an unlisted one look alike.
                    entryType = "Unknown.";
                    break;
                // 01 Manual
                case 0x01:
                    entryType = "Manual.";
                    break;
                // 02 Magnetic Stripe Read
                case 0x02:
                    entryType = "Magnetic Stripe Read.";
                    break;
                // 03 Bar Code Read
                case 0x03:
                    entryType = "Bar Code Read.";
                    break;
                // 04 OCR Coding Read
                case 0x04:
                    entryType = "OCR Coding Read.";
                    break;
                // 05 Contact EMV
                case 0x05:
                    entryType = "Contact EMV. CVV can be checked.";
                    break;
                // 07 Contactless EMV
                case 0x07:
                    entryType = "Contactless EMV.";
                    break;
                // 09 PAN entry via electronic commerce, including remote chip.
                case 0x09:
                    entryType = "PAN entry via electronic commerce, including remote chip.";
                    break;
                // 10 Credentials on File
                case 0x10:
                    entryType = "Credentials on file.";
                    break;
                // 79 Fallback From Chip transactions when keying the prior voice authorization (for example, ACI = Y)
                case 0x79:
                    entryType = "Fallback from Chip transactions when keying the prior voice authorization.";
                    break;
                // 80 Fallback from Chip to Magnetic Stripe
                case 0x80:
                    entryType = "Fallback from Chip to magnetic stripe.";
                    break;
                // 81 PAN entry via electronic commerce, including Chip.
                case 0x81:
                    entryType = "PAN entry via electronic commerce, including Chip.";
                    break;
                // 85 RFID (only supported by credit EMVCo.)
                case 0x85:
                    entryType = "RFID (only supported for credit EMD).";
                    break;
                // 90 Magnetic Stripe Read
                case 0x90:
                    // 0x90 gives the same text as 0x02, so the two can't be told apart in the
                    // output.
                    entryType = "Magnetic Stripe Read.";
                    break;
                // 91 Contactless Magnetic Stripe
                case 0x91:
                    entryType = "Contactless Magnetic Stripe.";
                    break;
                // 94 Biometrics
                case 0x94:
                    entryType = "Biometrics.";
                    break;
                // 95 Contact EMV
                case 0x95:
                    entryType = "Contact EMV. CVV may not be checked.";
                    break;
                // For all other values
                default:
                    // Unlisted values, such as 0x06, are reported as "Unknown." and not shown as a
                    // raw value.
                    entryType = "Unknown.";
                    break;
            }

            return new List<string>() { "Entry mode: " + entryType };
        }

        /// <summary>
        /// Accepts 2 bytes (year, month) or 3 bytes (year, month, day). Each byte is shown as two
        /// hex digits, so a byte 0x12 prints as 12. Nothing here checks that the digits form a real
        /// date.
        /// </summary>
        public static List<string> ParseExpirationDate(byte[] data)
        {
            // Null, fewer than 2 or more than 3 bytes give an empty list.
            if (data == null || data.Length < 2 || data.Length > 3)
            {
                return new List<string>();
            }

            // Any length other than 2 must be 3 at this point, so reading data[2] is within range.
            return data.Length != 2
                ? new List<string>() { string.Format("Year: {0:X2}, Month: {1:X2}, Day: {2:X2}", data[0], data[1], data[2]) }
                : new List<string>() { string.Format("Year: {0:X2}, Month: {1:X2}", data[0], data[1]) };
        }

        /// <summary>
        /// Gets the expiry <see cref="DateTime"/> from EMV data in format yyMM or yyMMDD.
        /// </summary>
        /// <param name="data">The emv bytes.</param>
        /// <returns>The expiration date or nothing if parse fail.</returns>
        /// <remarks>Emv data comes in format yyMM or yyMMDD therefore avoiding possible overflow occurring in <see cref="CardHolderData(byte[])"/> constructor. The Day isn't important and therefore is being set to max of that month.</remarks>
        public static DateTime? GetExpiryDateTime(byte[] data)
        {
            // The same length rule as ParseExpirationDate: only 2 or 3 bytes are accepted.
            if (data == null || (data.Length < 2 || data.Length > 3))
            {
                return null;
            }

            // BitConverter.ToString writes each byte as two hex digits with dashes between them,
            // so removing the dashes leaves "yyMM" or "yyMMdd" digit text. A byte holding a hex
            // letter, or a month such as 0x13, makes the parse fail, and the method returns null.
            // The two-digit year is mapped to a century by the invariant culture's calendar.
            DateTime expiryDate;
            if (!DateTime.TryParseExact(BitConverter.ToString(data).Replace("-", string.Empty), new[] { "yyMM", "yyMMdd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out expiryDate))
            {
                // Returning null instead of throwing lets callers treat a bad expiry date as "no
                // date".
                return null;
            }

            // If there is no day value, lets use the max one.
            return new DateTime(expiryDate.Year, expiryDate.Month, (data.Length == 3) ? expiryDate.Day : DateTime.DaysInMonth(expiryDate.Year, expiryDate.Month), 23, 59, 59);
        }

        /// <summary>
        /// Decodes the CVM list. The first 4 bytes are amount X and the next 4 are amount Y, both
        /// big-endian and shown divided by 100. Two-byte rule/condition pairs follow. Each pair
        /// gives one line: its condition, its action and what happens if it fails.
        /// </summary>
        public static List<string> ParseCvmList(byte[] data)
        {
            // This list is returned as-is for data that is too short.
            var returnList = new List<string>();

            //X, Y value holder
            var valueArray = new byte[4];

            // we need at least 8 bytes
            if (data == null || data.Length < 8)
            {
                // Fewer than 8 bytes means X and Y are incomplete, so nothing at all is reported.
                return returnList;
            }

            // The bytes are reversed because BitConverter reads in the machine's byte order. On a
            // little-endian machine, bytes 00 00 27 10 become 10000 after the reversal, and it is
            // shown as "100".
            Array.Copy(data, 0, valueArray, 0, 4);
            Array.Reverse(valueArray);

            // The value is read as a signed Int32, so a first byte of 0x80 or more gives a
            // negative amount.
            var valueX = BitConverter.ToInt32(valueArray, 0);

            // The same buffer is overwritten for Y. X has already been copied into valueX, so
            // nothing is lost.
            Array.Copy(data, 4, valueArray, 0, 4);
            Array.Reverse(valueArray);

            var valueY = BitConverter.ToInt32(valueArray, 0);

            // Dividing by decimal 100 keeps two exact decimal places. ToString uses the current
            // culture, so the decimal separator depends on where the program runs.
            returnList.Add("CVM List X: " + (valueX / (decimal)100).ToString());
            returnList.Add("CVM List Y: " + (valueY / (decimal)100).ToString());

            /* process the CVM pairs */
            for (var i = 8; (i + 2) <= data.Length; i = i + 2)
            {
                // The first byte of each pair is the rule: bit 0x40 chooses what happens on
                // failure, and the low six bits choose the method.
                byte cvmRule = data[i];
                // The second byte of each pair is the condition code, decoded by GetCvmCondition.
                byte cvmCondition = data[i + 1];

                // Bit 0x40 set means the next rule is tried; bit 0x40 clear means verification
                // fails.
                var successRuleByte = (cvmRule & 0x40) != 0
                                          ? "X1XXXXXX Apply succeeding CV Rule if this CVM is unsuccessful."
                                          : "X0XXXXXX Fail cardholder verification if this CVM is unsuccessful.";

                // The line is ordered condition, action, then failure behaviour, which differs
                // from the order of the bytes in the pair.
                returnList.Add(string.Format("{0} {1} {2}", GetCvmCondition(cvmCondition), GetCvmAction(cvmRule), successRuleByte));
            }

            return returnList;
        }

        /// <summary>
        /// Decodes the 3-byte CVM result: byte 0 is the method, byte 1 the condition and byte 2 the
        /// outcome. It reuses the CVM list helpers so both tags describe rules the same way.
        /// </summary>
        public static List<string> ParseCvmResult(byte[] data)
        {
            var returnList = new List<string>();

            // we need exactly 3 bytes
            if (data == null || data.Length != 3)
            {
                // Anything other than exactly 3 bytes gives an empty list.
                return returnList;
            }

            // When the method byte is 0x3F, the only output is the "not performed" line, and the
            // condition and outcome bytes are ignored.
            if (data[0] != 0x3F)
            {
                string cvmResult;

                // Only outcomes 0, 1 and 2 have names. Any other value is shown in hex, so 0x07
                // gives "07 - Undocumented.".
                switch (data[2])
                {
                    case 0x00:
                        cvmResult = "00 - Unknown";
                        break;
                    case 0x01:
                        cvmResult = "01 - Failed";
                        break;
                    case 0x02:
                        cvmResult = "02 - Successful";
                        break;
                    default:
                        cvmResult = string.Format("{0:X2} - Undocumented.", data[2]);
                        break;
                }
                returnList.Add(string.Format("Result: {0}, Condition: {1}, Action: {2}.", cvmResult, GetCvmCondition(data[1]), GetCvmAction(data[0])));
            }
            else
            {
                returnList.Add("CVM was not performed.");
            }

            return returnList;
        }

        /// <summary>
        /// Ignores bits 0x80 and 0x40 so the same method is reported whatever the fail/continue
        /// flag is. For example, rules 0x42 and 0x02 both give "Enciphered PIN verified online".
        /// </summary>
        private static string GetCvmAction(byte cvmRule)
        {
            // Only the low six bits are compared against the known methods.
            switch ((cvmRule & 0x3F))
            {
                case 0x00:
                    return "XX000000 Fail CVM processing.";
                case 0x01:
                    return "XX000001 Plaintext PIN verification performed by ICC.";
                case 0x02:
                    return "XX000010 Enciphered PIN verified online.";
                case 0x03:
                    return "XX000011 Plaintext PIN verification performed by ICC and signature.";
                case 0x04:
                    return "XX000100 Enciphered PIN verification performed by ICC.";
                case 0x05:
                    return "XX000101 Enciphered PIN verification performed by ICC and signature.";
                case 0x1F:
                    return "XX011111 No CVM required.";
                case 0x1E:
                    return "XX011110 Signature.";
                default:
                    // Unlisted methods are sorted by bits 0x30: 0x20 is payment-system specific,
                    // 0x30 is issuer specific, and anything else is undocumented. Rule 0x25
                    // becomes payment-system specific.
                    switch ((cvmRule & 0x30))
                    {
                        case 0x20:
                            return "XX10XXXX Payment System Specific action.";
                        case 0x30:
                            return "XX11XXXX Issuer Specific action.";
                        default:
                            // The undocumented text shows the whole byte as 8 binary digits,
                            // including the top two bits. Rule 0x46 prints "01000110 Undocumented
                            // action.".
                            return string.Format("{0} Undocumented action.", Convert.ToString(cvmRule, 2).PadLeft(8, '0'));
                    }
            }
        }

        /// <summary>
        /// Names condition codes 0x00 to 0x09. The rest are split by range: 0x0A to 0x7F are
        /// undocumented, and 0x80 to 0xFF are payment-system specific.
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
                    // The range test only runs for values above 0x09, so the else branch covers
                    // 0x80 and up; for example, 0x85 gives "85 Payment system specific condition
                    // .".
                    return cvmCondition >= 0x0A && cvmCondition <= 0x7F
                               ? string.Format("{0:X2} Undocumented condition.", cvmCondition)
                               : string.Format("{0:X2} Payment system specific condition .", cvmCondition);
            }

        }

        /// <summary>
        /// Any non-null array is decoded without a length check and wrapped in single quotes, so an
        /// empty array gives "''" and bytes above 0x7F show as '?'.
        /// </summary>
        public static List<string> ParseAscii(byte[] data)
        {
            return data == null
                       ? new List<string>()
                       : new List<string> { "'" + Encoding.ASCII.GetString(data) + "'" };
        }

        /// <summary>
        /// Central entry point that maps a tag string to its parser. The match is exact and
        /// case-sensitive, so "9f27" gets no decoding. An unknown tag and a malformed value both
        /// return an empty list. "MsrTrack1" is an identifier, not a hex tag, and is decoded as
        /// ASCII text.
        /// </summary>
        public static List<string> ParseByTagOrId(string tag, byte[] data)
        {
            switch (tag)
            {
                /* these are actually for EMV */
                case "8A": return ParseARC(data);
                // Tag 95 is decoded with the TVR bit table.
                case "95": return ParseTVR(data);
                // Tag 9B is decoded with the TSI bit table.
                case "9B": return ParseTSI(data);
                /* for value-added services */
                case "9F27": return ParseCID(data);
                // Only one-byte values are decoded; anything else gives an empty list.
                case "9F39": return ParsePosEntryMode(data);
                // Tags 5F20 and 50 are shown as plain quoted text with no length rule.
                case "5F20": return ParseAscii(data);
                case "50": return ParseAscii(data);

                // The text form of the AUC. AucData gives the same bits as properties.
                case "9F07": return ParseAuc(data);
                // Only the display form is produced here. GetExpiryDateTime must be called
                // separately to get a DateTime.
                case "5F24": return ParseExpirationDate(data);
                // The text form of the AIP, using the same bit positions as AipData.
                case "82": return ParseAIP(data);
                // The value needs at least 8 bytes for X and Y before any rule line is produced.
                case "8E": return ParseCvmList(data);
                case "9F33": return ParseTermCap(data);
                case "9F34": return ParseCvmResult(data);
                case "9F40": return ParseAddTermCap(data);
                // This identifier is matched exactly, including its letter case.
                case "MsrTrack1": return ParseAscii(data);
                // An empty list here can't be told apart from an empty list caused by bad data for
                // a known tag.
                default: return new List<string>();
            }
        }

        /// <summary>
        /// Parses the Country Code (Tag 9F1A). It's expected that the data is hold 2 bytes as per the EMV specification.
        /// </summary>
        /// <param name="data">The data as an array of bytes holding the Country Code on the 12 least significant bits.</param>
        /// <exception cref="ArgumentException">
        /// When the provided param is null or does not hold 2 bytes or it can't be parsed into an int, hence the Country Code cannont be resolved by the server.
        /// </exception>
        /// <returns>Returns the parsed Country Code in string format.</returns>
        public static string ParseCountryCode(byte[] data)
        {
            // Unlike the other parsers, this method throws on bad length instead of returning an
            // empty result.
            if (data == null || data.Length != 2)
            {
                throw new ArgumentException("Unable to parse the Country Code, the provided data is not enough to parse it.", "data");
            }

            // Each byte is written as two uppercase hex digits, so 0x08 0x40 gives "0840".
            var value = data[0].ToString("X2") + data[1].ToString("X2");

            int countryCode;
            // The parsed int is not used; the check only rejects text that isn't decimal digits.
            // Any byte with a hex letter, such as 0x0A, makes the parse fail and throws.
            if (!int.TryParse(value, out countryCode))
            {
                throw new ArgumentException(string.Format("Unable to parse the Country Code, the value '{0}' cannot be parsed to int.", value), "data");
            }

            // The first character is always removed, whatever it is, so "0840" becomes "840" and
            // "1234" becomes "234". The result is always three characters long, which is the form
            // IsCardAllowCashback compares against.
            return value.Substring(1); // removing the first 0
        }

        /// <summary>
        /// Determines whether the current card usage allows to perform cashback.
        /// </summary>
        /// <param name="serviceCode">The <see cref="ServiceCodeData"/> of the used card.</param>
        /// <param name="countryCode">The country code fetched from the EMV (tag 9F1A).</param>
        /// <param name="aucData">AUC Data fetched from the EMV (tag 9F07), if any.</param>
        /// <param name="isMsrOrMsd">if set to <c>true</c> means the card was used through MSR or MSD slot and there's no AUC Data setup.</param>
        /// <returns>
        /// <c>true</c> if the card usage allows to perform cashback; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsCardAllowCashback(ServiceCodeData serviceCode, string countryCode, AucData? aucData, bool isMsrOrMsd = false)
        {
            // Any service code restriction other than AllowedServices.Any rules out cashback
            // before the AUC is looked at.
            if (serviceCode.AllowedServices != AllowedServices.Any)
            {
                return false;
            }

            // Without AUC data, the result depends only on the isMsrOrMsd flag, so a chip read
            // with no AUC is refused.
            if (!aucData.HasValue)
            {
                // in case the card was swiped and it doesn't have an AUC setup, that's ok
                return isMsrOrMsd;
            }

            // in case countryCode is null it means it cannot be validated and the card will be using the AUC instead
            if (countryCode == null)
            {
                // With no country code, the domestic cashback flag alone decides the result; the
                // international flag is never consulted.
                return aucData.Value.DomesticCashbackAllowed ? aucData.Value.DomesticCashbackAllowed : false;
            }

            // outside the domestic country the card must allow international cashback
            if (!aucData.Value.InternationalCashbackAllowed && countryCode != "840")
            {
                return false;
            }

            // inside the domestic country the card must allow domestic cashback
            if (!aucData.Value.DomesticCashbackAllowed && countryCode == "840")
            {
                return false;
            }

            // Reached only when the flag that matches the country code's side is set.
            return true;
        }
    }
}
