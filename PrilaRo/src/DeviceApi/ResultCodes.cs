/*
 * Maps the two-character result codes returned by the device to readable text and to
 * CardReadResultType values, with one set for C31 responses and one for F30 responses. Each
 * message table is a fixed two-column array of code and message, searched by the private
 * GetMessage extension. The two GetCardEntryResult switches do not use the tables, so a code can
 * have a message and still map to Error. Both tables are static readonly and are only read, so the
 * class holds no changing state.
 */
using DeviceFramework.CommonTypes;

namespace PrilaRo.DeviceApi
{
    internal static class ResultCodes
    {
        /// <summary>
        /// Each row is {code, message}. Codes are not contiguous (for example 12 to 19 are absent),
        /// so a row's index is not its code: row 12 holds "20". Messages are returned as written,
        /// whether a sentence or an upper-case token.
        /// </summary>
        static readonly string[,] MessagesForC31 = new string[,] {
    /*00*/  {"00", "Operation successful."},
    /*01*/  {"01", "Invalid command code. The packet ID is not recognized."},
    /*02*/  {"02", "Invalid data format. One or more parameters are not valid."},
    /*03*/  {"03", "Response has more packets. The resultant packet has more than 512 bytes and the remaining contents are immediately sent in an additional packet."},
    /*04*/  {"04", "Previous step missing. Some mandatory step for the required task was not performed."},
    /*05*/  {"05", "Invalid configuration."},
    /*06*/  {"06", "Timed out."},
    /*07*/  {"07", "Timer error."},
    /*08*/  {"08", "Operation cancelled."},
    /*09*/  {"09", "Communication error."},
    /*10*/  {"10", "Chip reader failure."},
    /*11*/  {"11", "BAD_KEY"},
    /*20*/  {"20", "USE_CHIP_READER"},
    /*21*/  {"21", "Card was swiped."},
    /*22*/  {"22", "Chip error."},
    /*23*/  {"23", "Card removed."},
    /*24*/  {"24", "Card blocked."},
    /*25*/  {"25", "Card not supported."},
    /*26*/  {"26", "Card swiped during fallback mode."},
    /*27*/  {"27", "DO_ABSENT"},
    /*28*/  {"28", "DO_REPEAT"},
    /*29*/  {"29", "INVALID_PIN"},
    /*30*/  {"30", "PIN_LAST_CHANCE"},
    /*31*/  {"31", "PIN_RETRYLIMIT"},
    /*32*/  {"32", "TLVCOLLECTION_FULL"},
    /*33*/  {"33", "TLVFORMAT"},
    /*34*/  {"34", "INVALID_PDOL"},
    /*35*/  {"35", "INVALID_CDOL"},
    /*36*/  {"36", "INVALID_TDOL"},
    /*37*/  {"37", "INVALID_DDOL"},
    /*38*/  {"38", "INVALID_SDOL"},
    /*39*/  {"39", "AID_LIST_FULL"},
    /*40*/  {"40", "PSE_NOT_FOUND"},
    /*41*/  {"41", "ICC_DATA_MISSING"},
    /*42*/  {"42", "Candidates list empty."},
    /*43*/  {"43", "APDU_FORMAT"},
    /*44*/  {"44", "HASH_FAILED"},
    /*45*/  {"45", "BAD_TRACK2"},
    /*46*/  {"46", "CERTIFICATE_EXPIRED"},
    /*47*/  {"47", "DIFF_AVN_ERR"},
    /*48*/  {"48", "SERVICE_NOT_ALLOWED"},
    /*49*/  {"49", "APP_NOTYET_EFFECTIVE"},
    /*50*/  {"50", "APP_EXPIRED"},
    /*51*/  {"51", "LOWER_LMT_EXCEED"},
    /*52*/  {"52", "UPPER_LMT_EXCEED"},
    /*53*/  {"53", "CVM_FAILED"},
    /*54*/  {"54", "UNRECOGNIZED_CVM"},
    /*55*/  {"55", "BAD_DATA_FORMAT"},
    /*56*/  {"56", "BAD_HASHALGO"},
    /*57*/  {"57", "BAD_IPKALGO"},
    /*58*/  {"58", "INVALID_LENGTH"},
    /*59*/  {"59", "TAG_NOTFOUND"},
    /*60*/  {"60", "INVALID_OFFSET"},
    /*61*/  {"61", "BAD_COMMAND"},
    /*62*/  {"62", "TAG_ALREADY_PRESENT"},
    /*63*/  {"63", "READ_RECORD_FAILED"},
    /*64*/  {"64", "EXPLICIT_SELEC_REQD"},
    /*65*/  {"65", "COND_NOT_SATISFIED"},
    /*66*/  {"66", "CSN_FAILURE"},
    /*67*/  {"67", "BAD_SLOT"},
    /*68*/  {"68", "BAD_LEN"},
    /*69*/  {"69", "NO_MEM"},
    /*70*/  {"70", "CAPK_ERROR"},
    /*71*/  {"71", "PIN_CONFIG_ERR"},
    /*72*/  {"72", "EST_TAB_ERR"},
    /*73*/  {"73", "MVT_TAB_ERR"},
    /*74*/  {"74", "SCRIPT_ERROR"},
    /*75*/  {"75", "LOG_ERROR"},
    /*76*/  {"76", "COMBINED_DDA_AC_GEN_REQD"},
    /*77*/  {"77", "COMBINED_DDA_AC_GEN_FAILED"},
    /*78*/  {"78", "CARD_INSERTED"},
    /*79*/  {"79", "NO_KEYS"},
    /*90*/  {"90", "Vx700 external reader not available."},
    /*91*/  {"91", "CARD_UNAVAILABLE"},
    /*97*/  {"97", "UNRECOG_RETURN"},
    /*98*/  {"98", "UNEXPECTED_RETURN"},
    /*99*/  {"99", "Failure or busy."}
        };

        /// <summary>
        /// Same {code, message} layout as the C31 table, with codes 00 to 12, then 70 and 99, so
        /// row 13 holds "70". A code can mean something different here than in C31: "06" is card
        /// removed here but timed out in C31.
        /// </summary>
        static readonly string[,] MessagesForF30 = new string[,]
        {
    /*00*/  {"00", "Operation successful."},
    /*01*/  {"01", "Invalid command code or data format."},
    /*02*/  {"02", "Timeout."},
    /*03*/  {"03", "Cancelled by timeout or customer."},
    /*04*/  {"04", "Non-ISO Card."},
    /*05*/  {"05", "Chip error."},
    /*06*/  {"06", "Card removed."},
    /*07*/  {"07", "Candidate list empty."},
    /*08*/  {"08", "Card blocked."},
    /*09*/  {"09", "Contactless error."},
    /*10*/  {"10", "Previous step missing."},
    /*11*/  {"11", "Response has more packets"},
    /*12*/  {"12", "Gen AC failed, Mag. swipe needed."},
    /*70*/  {"70", "WIC card inserted."},
    /*99*/  {"99", "Failure or busy."},

        };

        /// <summary>
        /// Linear search on column 0. Input must match exactly, so "7" does not find "07". If a
        /// code appeared twice, the first row would win.
        /// </summary>
        private static string GetMessage(this string[,] codes, string responseCode)
        {
            // GetLength(0) is the row count; only column 0 is compared.
            for (int rows = codes.GetLength(0), i = 0; i < rows; i++)
            {
                // String == is an ordinal comparison, so a null responseCode never matches any
                // row.
                if (codes[i, 0] == responseCode)
                {
                    return codes[i, 1];
                }
            }

            // Reached when no row matches, so callers get empty text rather than null.
            return string.Empty;
        }

        /// <summary>
        /// Example: "42" returns "Candidates list empty.", while "12" returns string.Empty because
        /// the C31 table has no row for it.
        /// </summary>
        public static string GetMessageC31(string responseCode)
        {
            return MessagesForC31.GetMessage(responseCode);
        }

        /// <summary>
        /// Example: "12" returns "Gen AC failed, Mag. swipe needed."; "13" returns string.Empty.
        /// </summary>
        public static string GetMessageF30(string responseCode)
        {
            return MessagesForF30.GetMessage(responseCode);
        }

        /// <summary>
        /// Works apart from the message table. Any code not listed, and null, falls to the default:
        /// "29" has a message but yields Error.
        /// </summary>
        public static CardReadResultType GetCardEntryResultC31(string deviceResponseCode)
        {
            switch (deviceResponseCode)
            {
                case "00": return CardReadResultType.Success;                   // "/0" = Operation successful.
                // A swiped card also yields Success, so this result alone does not separate a
                // swipe from other successful reads.
                case "21": return CardReadResultType.Success;                   // "/!" = Card was swiped.
                // Code "01" yields TooManyBadSwipes, not the generic Error.
                case "01": return CardReadResultType.TooManyBadSwipes;          // "/1" = Invalid command code. The packet ID is not recognized.
                case "06": return CardReadResultType.TimedOut;                  // "/6" = Timed out.
                case "08": return CardReadResultType.CancelledByCustomer;       // "/8" = Operation cancelled.
                case "10": return CardReadResultType.ChipReaderFailure;         // "/:" = Chip reader failure.
                case "22": return CardReadResultType.ChipError;                 // "/\042" = Chip error.
                case "23": return CardReadResultType.CardRemoved;               // "/\043" = Card removed.
                // Code "24" yields ApplicationBlocked; this method never returns CardBlocked.
                case "24": return CardReadResultType.ApplicationBlocked;        // "/\044" = Card blocked.
                // Code "70" falls through to share the CardNotSupported result of "25".
                case "70":
                case "25": return CardReadResultType.CardNotSupported;          // "/\071 or /\045" = Card not supported.
                case "26": return CardReadResultType.BadCard;                   // "/\046" = Card swiped during fallback mode.
                case "31": return CardReadResultType.ContactlessError;          // "/\061" = Contactless Error
                case "42": return CardReadResultType.CandidatesListEmpty;       // "/<" = Candidates list empty.

                // Covers every unlisted code, null, and codes of the wrong length.
                default: return CardReadResultType.Error;
            }
        }

        /// <summary>
        /// F30 counterpart, also independent of its message table; unknown codes and null fall to
        /// Error.
        /// </summary>
        public static CardReadResultType GetCardEntryResultF30(string deviceResponseCode)
        {
            switch (deviceResponseCode)
            {
                case "00": return CardReadResultType.Success;           //00 Operation successful.
                // Codes "01", "10", "11" and "99" are listed explicitly but give the same Error as
                // the default.
                case "01": return CardReadResultType.Error;             //01 Invalid command code or data format.
                case "02": return CardReadResultType.TimedOut;          //02 Timeout.
                case "03": return CardReadResultType.CancelledByCustomer;//03 Cancelled by timeout or customer.
                // Codes "04" and "70" both yield CardNotSupported.
                case "04":
                case "70": return CardReadResultType.CardNotSupported;      //04 Non-ISO Card. 70 WIC card inserted.
                case "05": return CardReadResultType.ChipError;             //05 Chip error.
                case "06": return CardReadResultType.CardRemoved;           //06 Card removed.
                case "07": return CardReadResultType.CandidatesListEmpty;   //07 Candidate list empty.
                case "08": return CardReadResultType.ApplicationBlocked;    //08 Card blocked.
                case "09": return CardReadResultType.ContactlessError;      //09 Contactless error.
                case "10": return CardReadResultType.Error;                 //10 Previous step missing.
                case "11": return CardReadResultType.Error;                 //11 Response has more packets
                case "99": return CardReadResultType.Error;                 //99 Failure or busy.
                // Code "12" is the only code in either method that yields QuickChipFallback.
                case "12": return CardReadResultType.QuickChipFallback;     //12 Gen AC failed, Mag. swipe needed.
                default: return CardReadResultType.Error;
            }
        }
    }
}
