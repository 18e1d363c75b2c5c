/*
 * Keeps a fixed, in-memory table of tag records and answers lookups against it by tag string. Each
 * record pairs a hex tag with a display name, a description, a source label, optional parent
 * template tags, length bounds, a DataEncodingType and an optional format hint. The static
 * constructor builds the whole table once, and GetTagInfo is the only public way to read it.
 * Callers need no setup call, because the runtime runs the static constructor before the first
 * GetTagInfo call. Nothing shown here adds or removes entries after that.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using PrilaRo.DeviceFramework.Data;

namespace PrilaRo.DeviceFramework.CommonTypes
{
    /// <summary>
    /// Being static, the class has no instances, and the table it holds is shared by every caller
    /// in the process. Its contents can change only where the table is edited: an entry added to
    /// the initializer becomes findable through GetTagInfo with no other change. Because lookups
    /// return the first match, placing a new entry before an existing one with the same tag would
    /// hide the older record from every caller.
    /// </summary>
    public static class EmvTags
    {
        #region Private Properties

        /// <summary>
        /// Backing store for all lookups. It is a plain List searched from the front, not a
        /// dictionary, so the position of an entry decides which record wins if two share a tag.
        /// Only this class can assign it, because the property is private. The constructor fills it
        /// once and GetTagInfo only reads it. Reassigning it or clearing it would silently turn
        /// every lookup into a miss.
        /// </summary>
        private static List<TagInfo> TagsInformation { get; set; }
        #endregion
        #region Public Methods

        /// <summary>
        /// Static Constructor of the Tags' Information
        /// </summary>
        static EmvTags()
        {
            // Built as one collection initializer, so the list is complete before any caller can
            // see it. A lookup never observes a half-filled table. The tag keys are one to three
            // bytes written as uppercase hex: "81" is one byte, "9F02" two and "DF900F" three. A
            // tag is found only when the caller spells it exactly this way.
            TagsInformation = new List<TagInfo>
            {
                new TagInfo
                {
                    // Each initializer sets only the fields that apply. Template names the parent
                    // tags the element may appear under: 9F26 lists "77" and "80", and both are
                    // entries further down. Where MaxSize is set, Size is the lower bound: 4F runs
                    // from 5 to 16. Entries with no MaxSize, such as this one at 1, carry only
                    // Size. Unbounded elements use Size 0 with MaxSize int.MaxValue. Source can
                    // hold a comma-separated pair, as "Issuer,Terminal" on 8A. Format strings are
                    // a kind, a colon, then an argument, such as "float:2" or "datetime:yyMMdd".
                    Tag = "5F57", Name = "Account Type", Description = "Indicates the type of account selected on the terminal. 00 - Default (Unspecified), 10 - Savings, 20, Cheque/debit, 30 - Credit, all other values RFU.",
                    Source = "Terminal", Size = 1, Encoding = DataEncodingType.PackedBcd
                },
                new TagInfo
                {
                    Tag = "9F01", Name = "Acquirer Identifier", Description = "Uniquely identifies the acquirer within each payment system.",
                    Source = "Terminal", Size = 6, Encoding = DataEncodingType.PackedBcd
                },
                new TagInfo
                {
                    Tag = "9F40", Name = "Additional Terminal Capabilities", Description = "Indicates the data input and output capabilities of the terminal.",
                    Source = "Terminal", Size = 5, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "81", Name = "Amount, Authorized (Binary)", Description = "Authorized amount of the transaction (excluding adjustments).",
                    Source = "Terminal", Size = 4, Encoding = DataEncodingType.Integer, Format = "float:2"
                },
                new TagInfo
                {
                    Tag = "9F02", Name = "Amount, Authorized (Numeric)", Description = "Authorized amount of the transaction (excluding adjustments).",
                    Source = "Terminal", Size = 6, Encoding = DataEncodingType.PackedBcd, Format = "float:2"
                },
                new TagInfo
                {
                    Tag = "9F04", Name = "Amount, Other (Binary)", Description = "Secondary amount associated with the transaction representing a cashback amount.",
                    Source = "Terminal", Size = 4, Encoding = DataEncodingType.Integer, Format = "float:2"
                },
                new TagInfo
                {
                    Tag = "9F03", Name = "Amount, Other (Numeric)", Description = "Secondary amount associated with the transaction representing a cashback amount.",
                    Source = "Terminal", Size = 6, Encoding = DataEncodingType.PackedBcd, Format = "float:2"
                },
                new TagInfo
                {
                    Tag = "9F3A", Name = "Amount, Reference Currency", Description = "Authorized amount expressed in the reference currency.",
                    Source = "Terminal", Size = 4, Encoding = DataEncodingType.Integer, Format = "float:2"
                },
                new TagInfo
                {
                    Tag = "9F26", Name = "Application Cryptogram", Description = "Cryptogram returned by the ICC in response of the GENERATE AC command.",
                    Source = "ICC", Template = new [] { "77", "80" }, Size = 8, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F42", Name = "Application Currency Code", Description = "Indicates the currency in which the account is managed according to ISO 4217.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 2, Encoding = DataEncodingType.PackedBcd
                },
                new TagInfo
                {
                    Tag = "9F44", Name = "Application Currency Exponent", Description = "Indicates the implied position of the decimal point from the right of the amount represented according to ISO 4217.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 1, Encoding = DataEncodingType.PackedBcd
                },
                new TagInfo
                {
                    Tag = "9F05", Name = "Application Discretionary Data", Description = "Issuer or payment system specified data relating to the application.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 1, MaxSize = 32, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "5F25", Name = "Application Effective Date", Description = "Date from which the application may be used.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 3, Encoding = DataEncodingType.PackedBcd, Format = "datetime:yyMMdd"
                },
                new TagInfo
                {
                    Tag = "5F24", Name = "Application Expiration Date", Description = "Date after which application expires.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 3, Encoding = DataEncodingType.PackedBcd, Format = "datetime:yyMMdd"
                },
                new TagInfo
                {
                    Tag = "94", Name = "Application File Locator (AFL)", Description = "Indicates the location (SFI, range of records) of the AEFs related to a given application.",
                    Source = "ICC", Template = new [] { "70", "80" }, Size = 0, MaxSize = 252, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "4F", Name = "Application Dedicated File (ADF) Name", Description = "Identifies the application as described in ISO/IEC 7816-5.",
                    Source = "ICC", Template = new [] { "61" }, Size = 5, MaxSize = 16, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F06", Name = "Application Identifier (AID) – terminal", Description = "Identifies the application as described in ISO/IEC 7816-5.",
                    Source = "Terminal", Size = 5, MaxSize = 16, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "82", Name = "Application Interchange Profile", Description = "Indicates the capabilities of the card to support specific functions in the application.",
                    Source = "ICC", Template = new [] { "77", "80" }, Size = 2, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "50", Name = "Application Label", Description = "Mnemonic associated with the AID according to ISO/IEC 7816-5.",
                    Source = "ICC", Template = new [] { "61", "A5" }, Size = 1, MaxSize = 16, Encoding = DataEncodingType.Ascii
                },
                new TagInfo
                {
                    Tag = "9F12", Name = "Application Preferred Name", Description = "Preferred mnemonic associated with the AID.",
                    Source = "ICC", Template = new [] { "61", "A5" }, Size = 1, MaxSize = 16, Encoding = DataEncodingType.Ascii
                },
                new TagInfo
                {
                    Tag = "5A", Name = "Application Primary Account Number (PAN)", Description = "Valid cardholder account number.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 0, MaxSize = 10, Encoding = DataEncodingType.CompressedNumber
                },
                new TagInfo
                {
                    Tag = "5F34", Name = "Application Primary Account Number (PAN) Sequence Number", Description = "Identifies and differentiates cards with the same PAN.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 1, Encoding = DataEncodingType.PackedBcd
                },
                new TagInfo
                {
                    Tag = "87", Name = "Application Priority Indicator", Description = "Indicates the priority of a given application or group of applications in a directory.",
                    Source = "ICC", Template = new [] { "61", "A5" }, Size = 1, Encoding = DataEncodingType.Integer
                },
                new TagInfo
                {
                    Tag = "9F3B", Name = "Application Reference Currency", Description = "1-4 currency codes used between the terminal and the ICC when the Transaction Currency Code is different from the Application Currency Code; each code is 3 digits according to ISO 4217.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 2, MaxSize = 8, Encoding = DataEncodingType.PackedBcd
                },
                new TagInfo
                {
                    Tag = "9F43", Name = "Application Reference Currency Exponent", Description = "Indicates the implied position of the decimal point from the right of the amount, for each of the 1-4 reference currencies represented according to ISO 4217.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 1, MaxSize = 4, Encoding = DataEncodingType.PackedBcd
                },
                new TagInfo
                {
                    Tag = "61", Name = "Application Template", Description = "Contains one or more data objects relevant to an application directory entry according to ISO/IEC 7816-5.",
                    Source = "ICC", Template = new [] { "70" }, Size = 0, MaxSize = 252, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F36", Name = "Application Transaction Counter (ATC)", Description = "Counter maintained by the application in the ICC (incrementing the ATC is managed by the ICC).",
                    Source = "ICC", Template = new [] { "77", "80" }, Size = 2, Encoding = DataEncodingType.Integer
                },
                new TagInfo
                {
                    Tag = "9F07", Name = "Application Usage Control", Description = "Indicates issuer’s specified restrictions on the geographic usage and services allowed for the application.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 2, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F08", Name = "Application Version Number", Description = "Version number assigned by the payment system for the application.",
                    Source = "Terminal", Template = new [] { "70", "77" }, Size = 2, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F09", Name = "Application Version Number", Description = "Version number assigned by the payment system for the application.",
                    Source = "Terminal", Size = 2, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "89", Name = "Authorization Code", Description = "Value generated by the authorization authority for an approved transaction",
                    Source = "Issuer", Size = 6, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "8A", Name = "Authorization Response Code", Description = "Code that defines the disposition of a message.",
                    Source = "Issuer,Terminal", Size = 2, Encoding = DataEncodingType.Ascii
                },
                new TagInfo
                {
                    Tag = "5F54", Name = "Bank Identifier Code (BIC)", Description = "Uniquely identifies a bank as defined in ISO 9362.",
                    Source = "ICC", Template = new [] { "BF0C", "73" }, Size = 8, MaxSize = 10, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "8C", Name = "Card Risk Management Data Object List 1 (CDOL1)", Description = "List of data objects (tag and length) to be passed to the ICC in the first GENERATE AC command.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 0, MaxSize = 252, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "8D", Name = "Card Risk Management Data Object List 2 (CDOL2)", Description = "List of data objects (tag and length) to be passed to the ICC in the second GENERATE AC command.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 0, MaxSize = 252, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "5F20", Name = "Cardholder Name", Description = "Indicates cardholder name according to ISO 7813.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 2, MaxSize = 26, Encoding = DataEncodingType.Ascii
                },
                new TagInfo
                {
                    Tag = "9F0B", Name = "Cardholder Name Extended", Description = "Indicates the whole cardholder name when greater than 26 characters using the same coding convention as in ISO 7813.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 27, MaxSize = 45, Encoding = DataEncodingType.Ascii
                },
                new TagInfo
                {
                    Tag = "8E", Name = "Cardholder Verification Method (CVM) List", Description = "Identifies a method of verification of the cardholder supported by the application.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 10, MaxSize = 252, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F34", Name = "Cardholder Verification Method (CVM) Results", Description = "Indicates the results of the last CVM performed.",
                    Source = "Terminal", Size = 3, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "8F", Name = "Certification Authority Public Key Index", Description = "Identifies the certification authority’s public key in conjunction with the RID.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 1, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F22", Name = "Certification Authority Public Key Index", Description = "Identifies the certification authority’s public key in conjunction with the RID",
                    Source = "Terminal", Size = 1, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "83", Name = "Command Template", Description = "Identifies the data field of a command message.",
                    Source = "Terminal", Size = 0, MaxSize = int.MaxValue, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F27", Name = "Cryptogram Information Data", Description = "Indicates the type of cryptogram and the actions to be performed by the terminal.",
                    Source = "ICC", Template = new [] { "77", "80" }, Size = 1, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F45", Name = "Data Authentication Code", Description = "An issuer assigned value that is retained by the terminal during the verification process of the Signed Static Application Data.",
                    Source = "ICC", Size = 2, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "84", Name = "Dedicated File (DF) Name", Description = "Identifies the name of the DF as described in ISO/IEC 7816-4.",
                    Source = "ICC", Template = new [] { "6F" }, Size = 5, MaxSize = 16, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9D", Name = "Directory Definition File (DDF) Name", Description = "Identifies the name of a DF associated with a directory.",
                    Source = "ICC", Template = new [] { "61" }, Size = 5, MaxSize = 16, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "73", Name = "Directory Discretionary Template", Description = "Issuer discretionary part of the directory according to ISO/IEC 7816-5.",
                    Source = "ICC", Template = new [] { "61" }, Size = 0, MaxSize = 252, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F49", Name = "Dynamic Data Authentication Data Object List (DDOL)", Description = "List of data objects (tag and length) to be passed to the ICC in the INTERNAL AUTHENTICATE command.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 0, MaxSize = 252, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "BF0C", Name = "File Control Information (FCI) Issuer Discretionary Data", Description = "Issuer discretionary part of the FCI",
                    Source = "ICC", Template = new [] { "A5" }, Size = 0, MaxSize = 222, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "A5", Name = "File Control Information (FCI) Proprietary Template", Description = "Identifies the data object proprietary to this specification in the FCI template according to ISO/IEC 7816-4.",
                    Source = "ICC", Template = new [] { "6F" }, Size = 0, MaxSize = int.MaxValue, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "6F", Name = "File Control Information (FCI) Template", Description = "Identifies the FCI template according to ISO/IEC 7816-4.",
                    Source = "ICC", Size = 0, MaxSize = 252, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F4C", Name = "ICC Dynamic Number", Description = "Time-variant number generated by the ICC, to be captured by the terminal.",
                    Source = "ICC", Size = 2, MaxSize = 8, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F2D", Name = "Integrated Circuit Card (ICC) PIN Encipherment Public Key Certificate", Description = "ICC PIN Encipherment Public Key certified by the issuer.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 0, MaxSize = int.MaxValue, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F2E", Name = "Integrated Circuit Card (ICC) PIN Encipherment Public Key Exponent", Description = "ICC PIN Encipherment Public Key Exponent used for PIN encipherment.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 1, MaxSize = 3, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F2F", Name = "Integrated Circuit Card (ICC) PIN Encipherment Public Key Remainder", Description = "Remaining digits of the ICC PIN Encipherment Public Key Modulus.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 0, MaxSize = int.MaxValue, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F46", Name = "Integrated Circuit Card (ICC) Public Key Certificate", Description = "ICC Public Key certified by the issuer.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 0, MaxSize = int.MaxValue, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F47", Name = "Integrated Circuit Card (ICC) Public Key Exponent", Description = "ICC Public Key Exponent used for the verification of the Signed Dynamic Application Data",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 1, MaxSize = 3, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F48", Name = "Integrated Circuit Card (ICC) Public Key Remainder", Description = "Remaining digits of the ICC Public Key Modulus",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 0, MaxSize = int.MaxValue, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F1E", Name = "Interface Device (IFD) Serial Number", Description = "Unique and permanent serial number assigned to the IFD by the manufacturer",
                    Source = "Terminal", Size = 8, Encoding = DataEncodingType.Ascii
                },
                new TagInfo
                {
                    Tag = "5F53", Name = "International Bank Account Number (IBAN)", Description = "Uniquely identifies the account of a customer at a financial institution as defined in ISO 13616.",
                    Source = "ICC", Template = new [] { "BF0C", "73" }, Size = 0, MaxSize = 34, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F0D", Name = "Issuer Action Code - Default", Description = "Specifies the issuer’s conditions that cause a transaction to be rejected if it might have been approved online, but the terminal is unable to process the transaction online.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 5, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F0E", Name = "Issuer Action Code - Denial", Description = "Specifies the issuer’s conditions that cause the denial of a transaction without attempt to go online.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 5, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F0F", Name = "Issuer Action Code - Online", Description = "Specifies the issuer’s conditions that cause a transaction to be transmitted online.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 5, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F10", Name = "Issuer Application Data", Description = "Contains proprietary application data for transmission to the issuer in an online transaction.",
                    Source = "ICC", Template = new [] { "77", "80" }, Size = 0, MaxSize = 32, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "91", Name = "Issuer Authentication Data", Description = "Data sent to the ICC for online issuer authentication.",
                    Source = "Issuer", Size = 8, MaxSize = 16, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F11", Name = "Issuer Code Table Index", Description = "Indicates the code table according to ISO/IEC 8859 for displaying the Application Preferred Name",
                    Source = "ICC", Template = new [] { "A5" }, Size = 1, Encoding = DataEncodingType.PackedBcd
                },
                new TagInfo
                {
                    Tag = "5F28", Name = "Issuer Country Code", Description = "Indicates the country of the issuer according to ISO 3166",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 2, Encoding = DataEncodingType.PackedBcd
                },
                new TagInfo
                {
                    Tag = "5F55", Name = "Issuer Country Code (alpha2 format)", Description = "Indicates the country of the issuer as defined in ISO 3166 (using a 2 character alphabetic code)",
                    Source = "ICC", Template = new [] { "BF0C", "73" }, Size = 2, Encoding = DataEncodingType.Ascii
                },
                new TagInfo
                {
                    Tag = "5F56", Name = "Issuer Country Code (alpha3 format)", Description = "Indicates the country of the issuer as defined in ISO 3166 (using a 3 character alphabetic code)",
                    Source = "ICC", Template = new [] { "BF0C", "73" }, Size = 3, Encoding = DataEncodingType.Ascii
                },
                new TagInfo
                {
                    Tag = "42", Name = "Issuer Identification Number (IIN)", Description = "The number that identifies the major industry and the card issuer and that forms the first part of the Primary Account Number (PAN).",
                    Source = "ICC", Template = new [] { "BF0C", "73" }, Size = 3, Encoding = DataEncodingType.PackedBcd
                },
                new TagInfo
                {
                    Tag = "90", Name = "Issuer Public Key Certificate", Description = "Issuer public key certified by a certification authority.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 0, MaxSize = int.MaxValue, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F32", Name = "Issuer Public Key Exponent", Description = "Issuer public key exponent used for the verification of the Signed Static Application Data and the ICC Public Key Certificate.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 1, MaxSize = 3, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "92", Name = "Issuer Public Key Remainder", Description = "Remaining digits of the Issuer Public Key Modulus.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 0, MaxSize = int.MaxValue, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "86", Name = "Issuer Script Command", Description = "Contains a command for transmission to the ICC.",
                    Source = "Issuer", Template = new [] { "71", "72" }, Size = 0, MaxSize = 261, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F18", Name = "Issuer Script Identifier", Description = "Identification of the Issuer Script.",
                    Source = "Issuer", Template = new [] { "71", "72" }, Size = 4, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "71", Name = "Issuer Script Template 1", Description = "Contains proprietary issuer data for transmission to the ICC before the second GENERATE AC command.",
                    Source = "Issuer", Size = 0, MaxSize = int.MaxValue, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "72", Name = "Issuer Script Template 2", Description = "Contains proprietary issuer data for transmission to the ICC after the second GENERATE AC command.",
                    Source = "Issuer", Size = 0, MaxSize = int.MaxValue, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "5F50", Name = "Issuer URL", Description = "The URL provides the location of the Issuer’s Library Server on the Internet.",
                    Source = "ICC", Template = new [] { "BF0C", "73" }, Size = 0, MaxSize = int.MaxValue, Encoding = DataEncodingType.Ascii
                },
                new TagInfo
                {
                    Tag = "5F2D", Name = "Language Preference", Description = "1-4 languages stored in order of preference, each represented by 2 alphabetical characters according to ISO 639.",
                    Source = "ICC", Template = new [] { "A5" }, Size = 2, MaxSize = 8, Encoding = DataEncodingType.Ascii
                },
                new TagInfo
                {
                    Tag = "9F13", Name = "Last Online Application Transaction Counter (ATC) Register", Description = "ATC value of the last transaction that went online.",
                    Source = "ICC", Size = 2, Encoding = DataEncodingType.Integer
                },
                new TagInfo
                {
                    Tag = "9F4D", Name = "Log Entry", Description = "Provides the SFI of the Transaction Log file and its number of records.",
                    Source = "ICC", Template = new [] { "BF0C", "73" }, Size = 2, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F4F", Name = "Log Format", Description = "List (in tag and length format) of data objects representing the logged data elements that are passed to the terminal when a transaction log record is read.",
                    Source = "ICC", Size = 0, MaxSize = int.MaxValue, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F14", Name = "Lower Consecutive Offline Limit", Description = "Issuer-specified preference for the maximum number of consecutive offline transactions for this ICC application allowed in a terminal with online capability.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 1, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F15", Name = "Merchant Category Code", Description = "Classifies the type of business being done by the merchant, represented according to ISO 8583:1993 for Card Acceptor Business Code.",
                    Source = "Terminal", Size = 2, Encoding = DataEncodingType.PackedBcd
                },
                new TagInfo
                {
                    Tag = "9F16", Name = "Merchant Identifier", Description = "When concatenated with the Acquirer Identifier, uniquely identifies a given merchant.",
                    Source = "Terminal", Size = 15, Encoding = DataEncodingType.Ascii
                },
                new TagInfo
                {
                    Tag = "9F4E", Name = "Merchant Name and Location", Description = "Indicates the name and location of the merchant.",
                    Source = "Terminal", Size = 0, MaxSize = int.MaxValue, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F17", Name = "Personal Identification Number (PIN) Try Counter", Description = "Number of PIN tries remaining.",
                    Source = "ICC", Size = 1, Encoding = DataEncodingType.Integer
                },
                new TagInfo
                {
                    Tag = "9F39", Name = "Point-of-Service (POS) Entry Mode", Description = "Indicates the method by which the PAN was entered, according to the first two digits of the ISO 8583:1987 POS Entry Mode.",
                    Source = "Terminal", Size = 1, Encoding = DataEncodingType.PackedBcd
                },
                new TagInfo
                {
                    Tag = "9F38", Name = "Processing Options Data Object List (PDOL)", Description = "Contains a list of terminal resident data objects (tags and lengths) needed by the ICC in processing the GET PROCESSING OPTIONS command.",
                    Source = "ICC", Template = new [] { "A5" }, Size = 0, MaxSize = int.MaxValue, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "70", Name = "READ RECORD Response Message Template", Description = "Contains the contents of the record read. (Mandatory for SFIs 1-10. Response messages for SFIs 11-30 are outside the scope of EMV, but may use template '70').",
                    Source = "ICC", Size = 0, MaxSize = 252, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "80", Name = "Response Message Template Format 1", Description = "Contains the data objects (without tags and lengths) returned by the ICC in response to a command.",
                    Source = "ICC", Size = 0, MaxSize = int.MaxValue, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "77", Name = "Response Message Template Format 2", Description = "Contains the data objects (with tags and lengths) returned by the ICC in response to a command.",
                    Source = "ICC", Size = 0, MaxSize = int.MaxValue, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "5F30", Name = "Service Code", Description = "Service code as defined in ISO/IEC 7813 for track 1 and track 2.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 2, Encoding = DataEncodingType.PackedBcd
                },
                new TagInfo
                {
                    Tag = "88", Name = "Short File Identifier (SFI)", Description = "Identifies the AEF referenced in commands related to a given ADF or DDF. It is a binary data object having a value in the range 1 to 30 and with the three high order bits set to zero.",
                    Source = "ICC", Template = new [] { "A5" }, Size = 1, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F4B", Name = "Signed Dynamic Application Data", Description = "Digital signature on critical application parameters for DDA or CDA.",
                    Source = "ICC", Template = new [] { "77", "80" }, Size = 0, MaxSize = int.MaxValue, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "93", Name = "Signed Static Application Data", Description = "Digital signature on critical application parameters for SDA.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 0, MaxSize = int.MaxValue, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F4A", Name = "Static Data Authentication Tag List", Description = "List of tags of primitive data objects defined in this specification whose value fields are to be included in the Signed Static or Dynamic Application Data.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 0, MaxSize = int.MaxValue, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F33", Name = "Terminal Capabilities", Description = "Indicates the card data input, CVM, and security capabilities of the terminal.",
                    Source = "Terminal", Size = 3, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F1A", Name = "Terminal Country Code", Description = "Indicates the country of the terminal, represented according to ISO 3166.",
                    Source = "Terminal", Size = 2, Encoding = DataEncodingType.PackedBcd
                },
                new TagInfo
                {
                    Tag = "9F1B", Name = "Terminal Floor Limit", Description = "Indicates the floor limit in the terminal in conjunction with the AID.",
                    Source = "Terminal", Size = 4, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F1C", Name = "Terminal Identification", Description = "Designates the unique location of a terminal at a merchant.",
                    Source = "Terminal", Size = 8, Encoding = DataEncodingType.Ascii
                },
                new TagInfo
                {
                    Tag = "9F1D", Name = "Terminal Risk Management Data", Description = "Application-specific value used by the card for risk management purposes.",
                    Source = "Terminal", Size = 1, MaxSize = 8, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F35", Name = "Terminal Type", Description = "Indicates the environment of the terminal, its communications capability, and its operational control.",
                    Source = "Terminal", Size = 1, Encoding = DataEncodingType.PackedBcd
                },
                new TagInfo
                {
                    Tag = "95", Name = "Terminal Verification Results", Description = "Status of the different functions as seen from the terminal.",
                    Source = "Terminal", Size = 5, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F1F", Name = "Track 1 Discretionary Data", Description = "Discretionary part of track 1 according to ISO/IEC 7813.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 0, MaxSize = int.MaxValue, Encoding = DataEncodingType.Ascii
                },
                new TagInfo
                {
                    Tag = "9F20", Name = "Track 2 Discretionary Data", Description = "Discretionary part of track 2 according to ISO/IEC 7813.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 0, MaxSize = int.MaxValue, Encoding = DataEncodingType.CompressedNumber
                },
                new TagInfo
                {
                    Tag = "57", Name = "Track 2 Equivalent Data", Description = "Contains the data elements of track 2 according to ISO/IEC 7813, excluding start sentinel, end sentinel, and Longitudinal Redundancy Check (LRC).",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 0, MaxSize = 19, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "97", Name = "Transaction Certificate Data Object List (TDOL)", Description = "List of data objects (tag and length) to be used by the terminal in generating the TC Hash Value.",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 0, MaxSize = int.MaxValue, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "98", Name = "Transaction Certificate (TC) Hash Value", Description = "Result of a hash function specified in Book 2, Annex B3.1.",
                    Source = "Terminal", Size = 20, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "5F2A", Name = "Transaction Currency Code", Description = "Indicates the currency code of the transaction according to ISO 4217.",
                    Source = "Terminal", Size = 2, Encoding = DataEncodingType.PackedBcd
                },
                new TagInfo
                {
                    Tag = "5F36", Name = "Transaction Currency Exponent", Description = "Indicates the implied position of the decimal point from the right of the transaction amount represented according to ISO 4217.",
                    Source = "Terminal", Size = 1, Encoding = DataEncodingType.PackedBcd
                },
                new TagInfo
                {
                    Tag = "9A", Name = "Transaction Date", Description = "Local date that the transaction was authorized.",
                    Source = "Terminal", Size = 3, Encoding = DataEncodingType.PackedBcd, Format = "datetime:yyMMdd"
                },
                new TagInfo
                {
                    Tag = "99", Name = "Transaction Personal Identification Number (PIN) Data", Description = "Data entered by the cardholder for the purpose of the PIN verification.",
                    Source = "Terminal", Size = 0, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F3C", Name = "Transaction Reference Currency Code", Description = "Code defining the common currency used by the terminal in case the Transaction Currency Code is different from the Application Currency Code",
                    Source = "Terminal", Size = 2, Encoding = DataEncodingType.PackedBcd
                },
                new TagInfo
                {
                    Tag = "9F3D", Name = "Transaction Reference Currency Exponent", Description = "Indicates the implied position of the decimal point from the right of the transaction amount, with the Transaction Reference Currency Code represented according to ISO 4217.",
                    Source = "Terminal", Size = 1, Encoding = DataEncodingType.PackedBcd
                },
                new TagInfo
                {
                    Tag = "9F41", Name = "Transaction Sequence Counter", Description = "Counter maintained by the terminal that is incremented by one for each transaction.",
                    Source = "Terminal", Size = 2, MaxSize = 4, Encoding = DataEncodingType.PackedBcd
                },
                new TagInfo
                {
                    Tag = "9B", Name = "Transaction Status Information", Description = "Indicates the functions performed in a transaction.",
                    Source = "Terminal", Size = 2, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F21", Name = "Transaction Time", Description = "Local time that the transaction was authorized.",
                    Source = "Terminal", Size = 3, Encoding = DataEncodingType.PackedBcd, Format = "datetime:HHmmss"
                },
                new TagInfo
                {
                    Tag = "9C", Name = "Transaction Type", Description = "Indicates the type of financial transaction, represented by the first two digits of the ISO 8583:1987 Processing Code. The actual values to be used for the Transaction Type data element are defined by the relevant payment system",
                    Source = "Terminal", Size = 1, Encoding = DataEncodingType.PackedBcd
                },
                new TagInfo
                {
                    Tag = "9F37", Name = "Unpredictable Number", Description = "Value to provide variability and uniqueness to the generation of a cryptogram",
                    Source = "Terminal", Size = 4, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F23", Name = "Upper Consecutive Offline Limit", Description = "Issuer-specified preference for the maximum number of consecutive offline transactions for this ICC application allowed in a terminal without online capability",
                    Source = "ICC", Template = new [] { "70", "77" }, Size = 1, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F53", Name = "Mastercard Transaction Category Code", Description = "Mastercard specific transaction category code",
                    Source = "Terminal", Size = 1, Encoding = DataEncodingType.Ascii
                },
                new TagInfo
                {
                    Tag = "9F6E", Name = "Mastercard Third Party Data", Description = "First 2 bytes - Country Code, Next 2 - Unique Id assigned by MC or '0000', next 2 - Device Type, the rest is a Proprietary Data.",
                    Source = "ICC", Size = 5, MaxSize = 32, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F70", Name = "Amex Card Interface and Payment Capabilities", Description = "Indicates entry modes and capabilities supported by the card.",
                    Source = "ICC", Size = 2, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9F71", Name = "Amex Mobile CVM Results", Description = "Proprietary data element returned from the Card in the GET PROCESSING OPTIONS response, indicating the status of Mobile CVM entry.",
                    Source = "ICC", Size = 3, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "DF900F", Name = "Ixdara VSD Tag. Card Type", Description = "Specifies card type. At present, there are only four possible card types: 0000 - Payment Card, 0001 - Gift Card, 0002 - LYNT (Loyalty), 0003 - NONISO.",
                    Source = "Terminal", Size = 2, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "DF9001", Name = "Ixdara VSD Tag. Payment Type", Description = "Specifies transaction Payment type: 0001 - Track data, 0002 - EMV data, 0003 - Manual entry.",
                    Source = "Terminal", Size = 2, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "DF9002", Name = "Ixdara VSD Tag. PAN", Description = "Primary Account Number (PAN).",
                    Source = "Terminal", Size = 16, MaxSize = 19, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "DF9003", Name = "Ixdara VSD Tag. Expiry Date", Description = "Expiry Date in YYMM format.",
                    Source = "Terminal", Size = 4, Encoding = DataEncodingType.PackedBcd, Format = "datetime:yyMM"
                },
                new TagInfo
                {
                    Tag = "DF9004", Name = "Ixdara VSD Tag. CXX", Description = "Card Security / Validation Codes: CVV - VISA, CVC - MasterCard, CID - AMEX.",
                    Source = "Terminal", Size = 3, MaxSize = 4, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "DF9005", Name = "Ixdara VSD Tag. PAN first 6 digits", Description = "The first 6 digits of Primary Account Number (PAN).",
                    Source = "Terminal", Size = 6, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "DF9006", Name = "Ixdara VSD Tag. PAN last 4 digits", Description = "The last 4 digits of Primary Account Number (PAN)",
                    Source = "Terminal", Size = 4, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "DF9007", Name = "Ixdara VSD Tag. Service Code", Description = "Service Code.",
                    Source = "Terminal", Size = 3, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "DF9008", Name = "Ixdara VSD Tag. Cardholder Name", Description = "Card holder name.",
                    Source = "Terminal", Size = 0, MaxSize = 30, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "DF9011", Name = "Ixdara VSD Tag. Trk-1 Regular", Description = "The card Track-1 data.",
                    Source = "Terminal", Size = 0, MaxSize = 79, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "DF9012", Name = "Ixdara VSD Tag. Trk-2 Regular", Description = "The card Track-2 data.",
                    Source = "Terminal", Size = 0, MaxSize = 40, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "DF9013", Name = "Ixdara VSD Tag. Trk-3 Regular", Description = "The card Track-3 data.",
                    Source = "Terminal", Size = 0, MaxSize = 107, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "DF9014", Name = "Ixdara VSD Tag. Trk-1 Random", Description = "The card Track-1 data randomized. Track data is randomized per PCI DSS Requirements, Ver 3.0.",
                    Source = "Terminal", Size = 0, MaxSize = 79, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "DF9015", Name = "Ixdara VSD Tag. Trk-2 Random", Description = "The card Track-2 data randomized. Track data is randomized per PCI DSS Requirements, Ver 3.0.",
                    Source = "Terminal", Size = 0, MaxSize = 40, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "DF9017", Name = "Ixdara VSD Tag. Trk-1 SHA1", Description = "SHA1 message digest of Trk-1 Regular",
                    Source = "Terminal", Size = 20, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "DF9018", Name = "Ixdara VSD Tag. Trk-2 SHA1", Description = "SHA1 message digest of Trk-2 Regular",
                    Source = "Terminal", Size = 20, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "DF901A", Name = "Ixdara VSD Tag. Trk-1 Masked", Description = "The card Track-1 data is first randomized and then masked. Only the middle digits (all digits except the first 6 and last 4) of the PAN are masked .The masking character is (X).",
                    Source = "Terminal", Size = 0, MaxSize = 79, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "DF901B", Name = "Ixdara VSD Tag. Trk-2 Masked", Description = "The card Track-2 data is first randomized and then masked. Only the middle digits (all digits except the first 6 and last 4) of the PAN are masked .The masking character is (X).",
                    Source = "Terminal", Size = 0, MaxSize = 40, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "DF9020", Name = "Ixdara VSD Tag. Encrypted Blob-0", Description = "2TDES encryption of the track data",
                    Source = "Terminal", Size = 0, MaxSize = int.MaxValue, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "DF9021", Name = "Ixdara VSD Tag. Key Serial", Description = "Key Serial Number associated with the Encrypted Blob",
                    Source = "Terminal", Size = 10, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "DF9022", Name = "Ixdara VSD Tag. Initialization Vector", Description = "Initialization Vector (IV) associated with Encrypted Blob. This field is populated only, if the IV is random. It is ignored in other instances.",
                    Source = "Terminal", Size = 8, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "DF9009", Name = "Ixdara Voltage Tag. Encryption Type", Description = "Encryption used to encrypt ciphered parts of the blob. 00 - No encryption, 01 - ADE 3DES DUKPT using, Data Variant Key, 02 - Voltage Security.",
                    Source = "Terminal", Size = 2, Encoding = DataEncodingType.Ascii
                },
                new TagInfo
                {
                    Tag = "DF9040", Name = "Ixdara Voltage Tag. Voltage ETB", Description = "Voltage Security Encryption Transmission Block (ETB).",
                    Source = "Terminal", Size = 0, MaxSize = int.MaxValue, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "DF9041", Name = "Ixdara Voltage Tag. Voltage Track-1", Description = "Voltage Security Encrypted Track-1 data.",
                    Source = "Terminal", Size = 0, MaxSize = 79, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "DF9042", Name = "Ixdara Voltage Tag. Voltage Track-2", Description = "Voltage Security Encrypted Track-2 data.",
                    Source = "Terminal", Size = 0, MaxSize = 40, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "DF9043", Name = "Ixdara Voltage Tag. Voltage Track-3", Description = "Voltage Security Encrypted Track-3 data.",
                    Source = "Terminal", Size = 0, MaxSize = 107, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "DF9044", Name = "Ixdara Voltage Tag. Voltage PAN", Description = "Voltage Security Encrypted PAN.",
                    Source = "Terminal", Size = 16, MaxSize = 19, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "DF9045", Name = "Ixdara Voltage Tag. Voltage CXX", Description = "Voltage Security Encrypted CXX data.",
                    Source = "Terminal", Size = 0, MaxSize = 12, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9FA060", Name = "Ixdara Tag. Track 1", Description = "Card Track Data.",
                    Source = "ICC", Size = 0, MaxSize = 79, Encoding = DataEncodingType.Ascii
                },
                new TagInfo
                {
                    Tag = "9FA061", Name = "Ixdara Tag. Track 2", Description = "Card Track Data.",
                    Source = "ICC", Size = 0, MaxSize = 40, Encoding = DataEncodingType.Ascii
                },
                new TagInfo
                {
                    Tag = "9FA062", Name = "Ixdara Tag. Track 3", Description = "Card Track Data.",
                    Source = "ICC", Size = 0, MaxSize = 107, Encoding = DataEncodingType.Ascii
                },
                new TagInfo
                {
                    Tag = "9FA03A", Name = "Ixdara Tag. Encryption Result", Description = "Result of the Encryption, response code from E07.",
                    Source = "Terminal", Size = 1, MaxSize = 1, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9FA03B", Name = "Ixdara Tag. Encryption Type", Description = "Type of the encryption that is been used.",
                    Source = "Terminal", Size = 3, MaxSize = 3, Encoding = DataEncodingType.Ascii
                },
                new TagInfo
                {
                    Tag = "9FA03D", Name = "Ixdara Tag. Blob1", Description = "Encrypted Base64 Compressed Transaction Data.",
                    Source = "Terminal", Size = 0, MaxSize = int.MaxValue, Encoding = DataEncodingType.Ascii
                },
                new TagInfo
                {
                    Tag = "9FA005", Name = "Ixdara Tag. PIN Data", Description = "PIN KSN and PIN Block divided by <FS>.",
                    Source = "Terminal", Size = 0, MaxSize = int.MaxValue, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9FA006", Name = "Ixdara Tag. PIN Entry Status", Description = "0 - PIN Entered, 1 - PIN Not Entered, 2 - PIN Failed.",
                    Source = "Terminal", Size = 1, MaxSize = 1, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9FA020", Name = "Ixdara Tag. Expiry Date", Description = "Card Expiration Date in Clear.",
                    Source = "ICC", Size = 2, MaxSize = 3, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9FA030", Name = "Ixdara Tag. Timeout", Description = "Indicates timeout value in seconds, 00 - infinite.",
                    Source = "Terminal", Size = 1, Encoding = DataEncodingType.Integer
                },
                new TagInfo
                {
                    Tag = "9FA031", Name = "Ixdara Tag. Transaction Indicator Tag", Description = "Byte 9 indicates if the QuickCip transaction has been performed.",
                    Source = "Terminal", Size = 0, MaxSize = int.MaxValue, Encoding = DataEncodingType.Binary
                },
                new TagInfo
                {
                    Tag = "9FA032", Name = "Ixdara Tag. Additional tags", Description = "Contain the additional tags that was requested in TLV format.",
                    Source = "Terminal", Size = 0, MaxSize = int.MaxValue, Encoding = DataEncodingType.Binary
                }
            };
        }
        #endregion

        #region Static Methods

        /// <summary>
        /// Returns the Object that contains the description for the specified Tag.
        /// </summary>
        /// <param name="tag">Tag to find</param>
        /// <returns>Object that contains the description for the specified Tag.</returns>
        public static TagInfo GetTagInfo(string tag)
        {
            // Linear scan with ordinal, case-sensitive string equality, so a lookup costs time
            // proportional to the table size. Asking for "9F02" returns the numeric
            // authorized-amount record, while "9f02", " 9F02" or a byte-array form finds nothing.
            // When no entry matches, including a null or empty tag, FirstOrDefault yields
            // default(TagInfo) rather than throwing, and callers must check for it. If two entries
            // shared a tag, the one earlier in the list would be returned.
            return TagsInformation.FirstOrDefault(tagInfo => tagInfo.Tag == tag);
        }
        #endregion
    }
}
