/*
 * Holds one card-table entry as twenty string fields, parsed from a fixed-column text line and
 * written back in the same space-separated layout. The constructor slices the line by position and
 * stores each piece directly in its backing field. Each public setter applies its own format check
 * and throws ArgumentException, naming the property, when the value does not fit. IsAllDigits is
 * the shared digit test for the numeric setters, and ToString rebuilds the line by right-aligning
 * multi-character fields to their column widths.
 */
using System;
using System.Globalization;

namespace RaldaRio.Configuration
{
    public class CardStructure
    {
        /// <summary>
        /// Every field keeps raw text; nothing in this class converts a value to a number.
        /// </summary>
        private string _enable;
        private string _cardType;
        private string _requiredTrack;
        private string _displayShowCardToCashierTimeout;
        private string _pinPromptIndex;
        private string _cashbackLimit;
        private string _verifyCashback;
        private string _amountIndex;
        private string _verifyAmount;
        private string _signatureCapture;
        private string _signatureThreshold;
        private string _cardDescriptionIndex;
        private string _checkExpirationDate;
        private string _onPINEntryCancel;
        private string _amountVerifyScreenPartialPaymentButton;
        private string _encriptionKeyIndex;
        private string _manualEntryPromptForExpirationDate;
        private string _manualEntryPromptForCVV;
        private string _allowedCardSources;
        private string _emvRefundOption;

        public string Enable
        {
            get { return _enable; }
            set
            {
                // Exact, case-sensitive match against fixed strings, the same pattern as the other
                // fixed-choice setters. A null value throws NullReferenceException from Equals
                // before any ArgumentException, and null likewise fails in every other setter
                // through Length or IsAllDigits.
                if (!(value.Equals("0") || value.Equals("1")))
                {
                    throw (new ArgumentException("Must be either '0' or '1'.", "Enable"));
                }
                _enable = value;
            }
        }
        public string CardType
        {
            get { return _cardType; }
            set
            {
                if (!(value.Equals("0") || value.Equals("1")))
                {
                    throw (new ArgumentException("Must be either '0' or '1'.", "CardType"));
                }
                _cardType = value;
            }
        }
        public string RequiredTrack
        {
            get { return _requiredTrack; }
            set
            {
                // Only the single characters '1' to '5' are accepted.
                if (!(value.Equals("1") || value.Equals("2") || value.Equals("3") || value.Equals("4") || value.Equals("5")))
                {
                    throw (new ArgumentException("Must be either '1', '2', '3', '4' or '5'.", "RequiredTrack"));
                }
                _requiredTrack = value;
            }
        }
        public string DisplayShowCardToCashierTimeout
        {
            get { return _displayShowCardToCashierTimeout; }
            set
            {
                if (!IsAllDigits(value))
                {
                    throw (new ArgumentException("Must contain only digits.", "DisplayShowCardToCashierTimeout"));
                }
                // The digit test runs first, so an empty string passes it and is then rejected
                // here as having 0 digits. "7" and "15" are accepted and "150" is not, and a
                // one-digit value is later padded by ToString to " 7".
                if (value.Length < 1 || value.Length > 2)
                {
                    throw (new ArgumentException("Must have 1 or 2 digits.", "DisplayShowCardToCashierTimeout"));
                }
                _displayShowCardToCashierTimeout = value;
            }
        }
        public string PINPromptIndex
        {
            get { return _pinPromptIndex; }
            set
            {
                if (!IsAllDigits(value))
                {
                    throw (new ArgumentException("Must contain only digits.", "PINPromptIndex"));
                }
                if (value.Length < 1 || value.Length > 3)
                {
                    throw (new ArgumentException("Must have 1 to 3 digits.", "PINPromptIndex"));
                }
                _pinPromptIndex = value;
            }
        }
        public string CashbackLimit
        {
            get { return _cashbackLimit; }
            set
            {
                if (!IsAllDigits(value))
                {
                    throw (new ArgumentException("Must contain only digits.", "CashbackLimit"));
                }
                // A value shorter than the column is allowed, for example "500", which ToString
                // writes as "  500" so it still fills columns 13 to 17.
                if (value.Length < 1 || value.Length > 5)
                {
                    throw (new ArgumentException("Must have 1 to 5 digits.", "CashbackLimit"));
                }
                _cashbackLimit = value;
            }
        }
        public string VerifyCashback
        {
            get { return _verifyCashback; }
            set
            {
                if (!(value.Equals("0") || value.Equals("1")))
                {
                    throw (new ArgumentException("Must be either '0' or '1'.", "VerifyCashback"));
                }
                _verifyCashback = value;
            }
        }
        public string AmountIndex
        {
            get { return _amountIndex; }
            set
            {
                if (!IsAllDigits(value))
                {
                    throw (new ArgumentException("Must contain only digits.", "AmountIndex"));
                }
                // Exactly one digit, so "0" to "9" are the only accepted values.
                if (value.Length != 1)
                {
                    throw (new ArgumentException("Must have 1 digit.", "AmountIndex"));
                }
                _amountIndex = value;
            }
        }
        public string VerifyAmount
        {
            get { return _verifyAmount; }
            set
            {
                if (!(value.Equals("0") || value.Equals("1") || value.Equals("2")))
                {
                    throw (new ArgumentException("Must be either '0', '1' or '2'.", "VerifyAmount"));
                }
                _verifyAmount = value;
            }
        }
        public string SignatureCapture
        {
            get { return _signatureCapture; }
            set
            {
                if (!(value.Equals("0") || value.Equals("1") || value.Equals("2")))
                {
                    throw (new ArgumentException("Must be either '0', '1' or '2'.", "SignatureCapture"));
                }
                _signatureCapture = value;
            }
        }
        public string SignatureThreshold
        {
            get { return _signatureThreshold; }
            set
            {
                // Only leading spaces are trimmed for the digit test, but the length check counts
                // them. So a right-aligned "   500" (six characters) is accepted, while "500   "
                // fails the digit test because its trailing spaces remain.
                if (!IsAllDigits(value.TrimStart()))
                {
                    throw (new ArgumentException("Must contain only digits.", "SignatureThreshold"));
                }
                if (value.Length < 1 || value.Length > 6)
                {
                    throw (new ArgumentException("Must have 1 to 6 digits.", "SignatureThreshold"));
                }
                _signatureThreshold = value;
            }
        }
        public string CardDescriptionIndex
        {
            get { return _cardDescriptionIndex; }
            set
            {
                if (!IsAllDigits(value))
                {
                    throw (new ArgumentException("Must contain only digits.", "CardDescriptionIndex"));
                }
                if (value.Length < 1 || value.Length > 3)
                {
                    throw (new ArgumentException("Must have 1 to 3 digits.", "CardDescriptionIndex"));
                }
                _cardDescriptionIndex = value;
            }
        }
        public string CheckExpirationDate
        {
            get { return _checkExpirationDate; }
            set
            {
                if (!(value.Equals("0") || value.Equals("1")))
                {
                    throw (new ArgumentException("Must be either '0' or '1'.", "CheckExpirationDate"));
                }
                _checkExpirationDate = value;
            }
        }
        public string OnPINEntryCancel
        {
            get { return _onPINEntryCancel; }
            set
            {
                if (value.Length != 1)
                {
                    throw (new ArgumentException("Must have 1 character.", "OnPINEntryCancel"));
                }
                // Accepts exactly one of '0' to '9', 'A' to 'P' or '-'. Characters below '0' other
                // than '-', the seven characters between '9' and 'A', and anything above 'P',
                // including every lowercase letter, are rejected.
                if ((value[0] < '0' && value[0] != '-') || (value[0] > '9' && value[0] < 'A') || value[0] > 'P')
                {
                    throw (new ArgumentException("Must be either '0 - 9', 'A - P' or '-'.", "OnPINEntryCancel"));
                }
                _onPINEntryCancel = value;
            }
        }
        public string AmountVerifyScreenPartialPaymentButton
        {
            get { return _amountVerifyScreenPartialPaymentButton; }
            set
            {
                if (!(value.Equals("0") || value.Equals("1")))
                {
                    throw (new ArgumentException("Must be either '0' or '1'.", "AmountVerifyScreenPartialPaymentButton"));
                }
                _amountVerifyScreenPartialPaymentButton = value;
            }
        }
        public string EncriptionKeyIndex
        {
            get { return _encriptionKeyIndex; }
            set
            {
                // Any single character is accepted; there is no range check.
                if (value.Length != 1)
                {
                    throw (new ArgumentException("Must have 1 character.", "EncriptionKeyIndex"));
                }
                _encriptionKeyIndex = value;
            }
        }
        public string ManualEntryPromptForExpirationDate
        {
            get { return _manualEntryPromptForExpirationDate; }
            set
            {
                if (!(value.Equals("0") || value.Equals("1")))
                {
                    throw (new ArgumentException("Must be either '0' or '1'.", "ManualEntryPromptForExpirationDate"));
                }
                _manualEntryPromptForExpirationDate = value;
            }
        }
        public string ManualEntryPromptForCVV
        {
            get { return _manualEntryPromptForCVV; }
            set
            {
                if (!(value.Equals("0") || value.Equals("1")))
                {
                    throw (new ArgumentException("Must be either '0' or '1'.", "ManualEntryPromptForCVV"));
                }
                _manualEntryPromptForCVV = value;
            }
        }
        public string AllowedCardSources
        {
            get { return _allowedCardSources; }
            set
            {
                // The length test trims both ends, but TryParse with only AllowHexSpecifier allows
                // no surrounding whitespace. In effect only exactly three hex digits pass, in
                // either letter case: "1FF" passes, while " 1FF" passes the length test and then
                // fails parsing.
                if (value.Trim().Length != 3)
                {
                    throw (new ArgumentException("Must have 3 hex digits.", "AllowedCardSources"));
                }
                int output;
                if (!Int32.TryParse(value, NumberStyles.AllowHexSpecifier, null, out output))
                {
                    throw (new ArgumentException("Must be hex digits.", "AllowedCardSources"));
                }
                // The parsed number is discarded, and the text is stored as given.
                _allowedCardSources = value;
            }
        }
        public string EMVRefundOption
        {
            get { return _emvRefundOption; }
            set
            {
                if (!(value.Equals("0") || value.Equals("1")))
                {
                    throw (new ArgumentException("Must be either '0' or '1'.", "EMVRefundOption"));
                }
                _emvRefundOption = value;
            }
        }

        /// <summary>
        /// Each field sits at a fixed offset followed by one separator character, and the
        /// separators are never read or checked. For example, Enable is column 0,
        /// DisplayShowCardToCashierTimeout is columns 6 to 7, CashbackLimit is 13 to 17,
        /// SignatureThreshold is 27 to 32, AllowedCardSources is 50 to 52 and EMVRefundOption is
        /// column 54. A line shorter than 55 characters makes Substring throw
        /// ArgumentOutOfRangeException, and a null line throws NullReferenceException. Values
        /// bypass the setters, so padding spaces and out-of-range text are kept as read.
        /// </summary>
        public CardStructure(string dfsCardEntry)
        {
            _enable = dfsCardEntry.Substring(0, 1);
            _cardType = dfsCardEntry.Substring(2, 1);
            _requiredTrack = dfsCardEntry.Substring(4, 1);
            _displayShowCardToCashierTimeout = dfsCardEntry.Substring(6, 2);
            _pinPromptIndex = dfsCardEntry.Substring(9, 3);
            _cashbackLimit = dfsCardEntry.Substring(13, 5);
            _verifyCashback = dfsCardEntry.Substring(19, 1);
            _amountIndex = dfsCardEntry.Substring(21, 1);
            _verifyAmount = dfsCardEntry.Substring(23, 1);
            _signatureCapture = dfsCardEntry.Substring(25, 1);
            _signatureThreshold = dfsCardEntry.Substring(27, 6);
            _cardDescriptionIndex = dfsCardEntry.Substring(34, 3);
            _checkExpirationDate = dfsCardEntry.Substring(38, 1);
            _onPINEntryCancel = dfsCardEntry.Substring(40, 1);
            _amountVerifyScreenPartialPaymentButton = dfsCardEntry.Substring(42, 1);
            _encriptionKeyIndex = dfsCardEntry.Substring(44, 1);
            _manualEntryPromptForExpirationDate = dfsCardEntry.Substring(46, 1);
            _manualEntryPromptForCVV = dfsCardEntry.Substring(48, 1);
            _allowedCardSources = dfsCardEntry.Substring(50, 3);
            _emvRefundOption = dfsCardEntry.Substring(54, 1);
        }

        /// <summary>
        /// Joins the fields with single spaces in the same order the constructor reads them. Each
        /// ",n" alignment pads on the left with spaces, so a PINPromptIndex of "5" becomes "  5" at
        /// columns 9 to 11, and values already at full width pass through unchanged. A value wider
        /// than its column is not cut, which shifts every later column.
        /// </summary>
        public override string ToString()
        {
            return $"{Enable} {CardType} {RequiredTrack} {DisplayShowCardToCashierTimeout,2} {PINPromptIndex,3} {CashbackLimit,5} {VerifyCashback} {AmountIndex} {VerifyAmount} {SignatureCapture} {SignatureThreshold, 6} {CardDescriptionIndex,3} {CheckExpirationDate} {OnPINEntryCancel} {AmountVerifyScreenPartialPaymentButton} {EncriptionKeyIndex} {ManualEntryPromptForExpirationDate} {ManualEntryPromptForCVV} {AllowedCardSources,3} {EMVRefundOption}";
        }

        /// <summary>
        /// Returns true for an empty string, so callers pair it with a length check. char.IsDigit
        /// also accepts non-ASCII Unicode decimal digits, not only '0' to '9'.
        /// </summary>
        internal static bool IsAllDigits(string value)
        {
            foreach (char x in value)
            {
                if (!char.IsDigit(x))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
