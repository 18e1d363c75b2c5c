/*
 * Declares the nested enums and plain data holders that RalteRenApi uses for card sources, payment
 * and transaction kinds, form elements, tones, status codes and call results. Many byte-backed
 * enums take their values from ASCII character codes, so a member casts straight to the single
 * byte it stands for; the rest use small integers. The response classes pair a ResultType with one
 * call's payload; some fix their values in the constructor, others expose public setters to be
 * filled after creation.
 */
using System;
using DeviceFramework;
using DeviceFramework.CommonTypes;


namespace RalteRen
{
    public partial class RalteRenApi : DeviceBase, IDisposable
    {
        /// <summary>
        /// Each value is the character code of the letter shown, e.g. Msr is (byte)'M' = 77; case
        /// matters, so ContactQuickChip 'Q' (81) and ContactlessQuickChip 'q' (113) are distinct,
        /// as are ContactlessMsd 'C' (67) and CouponOrKeyCard 'c' (99).
        /// </summary>
        public enum CardSource : byte
        {
            Msr = (byte)'M',
            ContactEmv = (byte)'S',
            ContactQuickChip = (byte)'Q',
            Wic = (byte)'W',
            ContactlessEmv = (byte)'E',
            ContactlessMsd = (byte)'C',
            ContactlessQuickChip = (byte)'q',
            Keyed = (byte)'H',
            CouponOrKeyCard = (byte)'c',
            Unknown = (byte)'?',
        }


        /// <summary>
        /// The letters run 'A' to 'H' in order, so the underlying bytes are 65 to 72, one per
        /// member.
        /// </summary>
        public enum PaymentType : byte
        {
            Debit = (byte)'A',
            Credit = (byte)'B',
            EbtCash = (byte)'C',
            EbtFoodStamps = (byte)'D',
            StoreCharge = (byte)'E',
            Loyalty = (byte)'F',
            PayPal = (byte)'G',
            Emv = (byte)'H',
        }


        /// <summary>
        /// Unlike the neighbouring byte enums this one is int-based, with plain values 1 to 5
        /// rather than character codes.
        /// </summary>
        public enum IngenicoTransactionType
        {
            Sale = 1,
            Void = 2,
            Return = 3,
            VoidReturn = 4,
            AccountVerify = 5,
        }


        public enum EntryModeType : byte
        {
            Msr = (byte)'M',
            Contactless = (byte)'C',
            Chip = (byte)'S',
            Keyed = (byte)'H',
        }


        /// <summary>
        /// Backed by digit characters, so Unconditional is the byte 48 ('0') and Conditional 49
        /// ('1'), not 0 and 1.
        /// </summary>
        public enum ForcePaymentType : byte
        {
            Unconditional = (byte)'0',
            Conditional = (byte)'1',
        }


        public enum FormElementType
        {
            Text,
            Button,
            Image,
            Timeout,
        }


        private enum FilePacketType
        {
            First = 0,
            Data = 1,
            Last = 2,
            Single = 3,
        }


        public enum OfflineReasonCode
        {
            Unknown = 0,
            NoErrorsPresent = 1,
            RequestNotValid = 2,
            MissingParameterFile = 3,
            MsrEncryptionError = 4,
        }


        public enum SoftResetType
        {
            StopAction = 6,
            ClearLineItem = 8,
            StopActionDoNotDisplayOffline = 9,
        }


        public enum StateAction : byte
        {
            Save = (byte)'S',
            Restore = (byte)'R',
            Clear = (byte)'C',
        }


        /// <summary>
        /// No member has the value 2; casting 2 to StatusCode gives an unnamed value whose
        /// ToString() is "2".
        /// </summary>
        public enum StatusCode
        {
            Ok = 0,
            Fail = 1,
            InvalidMsgHeader = 3,
            UpdateListFail = 4,
            SuspendListFail = 5,
            UpdateTimerFail = 6,
            TagListFail = 7,
            InvalidTarget = 8,
            InvalidLoadSrc = 9,
            InvalidFilename = 10,
            FileNotFound = 11,
            InvalidCmdType = 12,
        }


        public enum TagDataCommandType : byte
        {
            TagDataOnly = (byte)'T',
            ResumeAndSkipBuiltInScreen = (byte)'J',
            ResumeAndRunBuiltInScreen = (byte)'R',
            ClearSuspendListAndResume = (byte)'G',
            CancelTransaction = (byte)'C',
            RequestAac = (byte)'A',
            Fallback = (byte)'F',
        }


        /// <summary>
        /// None is the number 0 rather than a character code, so it cannot collide with any of the
        /// letter values.
        /// </summary>
        public enum TagDataFallbackType : byte
        {
            None = 0,
            Chip = (byte)'S',
            Contactless = (byte)'C',
            Msr = (byte)'M',
        }


        public enum ToneDuration
        {
            Click150Ms = 0,
            Short500Ms = 1,
            Long1000Ms = 2,
            Error500Ms = 3,
        }


        public enum ToneFrequency
        {
            LowTone4200Hz = 0,
            MidTone6000Hz = 1,
            HighTone9000Hz = 2,
            ErrorTone3800Hz = 3,
        }


        /// <summary>
        /// The nq specifiers drop the quotes around Type and Id in the debugger view, while Content
        /// keeps them.
        /// </summary>
        [System.Diagnostics.DebuggerDisplay("{Type,nq}, Id: {Id,nq}, Content: {Content}.")]
        public class FormElement
        {
            /// <summary>
            /// The setters are private, so an element cannot change after construction; no argument
            /// is checked for null.
            /// </summary>
            public FormElement(FormElementType type, string id, string content)
            {
                Type = type;
                Id = id;
                Content = content;
            }


            public FormElementType Type { get; private set; }
            public string          Id { get; private set; }
            public string          Content { get; private set; }
        }


        public class DisplayFormResponse
        {
            /// <summary>
            /// When buttonsStates is omitted, ButtonsStates stays null rather than an empty array.
            /// </summary>
            public DisplayFormResponse(ResultType result, Parameter[] buttonsStates = null)
            {
                Result = result;
                ButtonsStates = buttonsStates;
            }


            public ResultType Result { get; private set; }
            public Parameter[]   ButtonsStates { get; private set; }
        }


        public class NumericInputResponse
        {
            public NumericInputResponse(ResultType result, decimal number)
            {
                Result = result;
                Number = number;
            }

            /// <summary>
            /// Number keeps decimal's default of 0 here, so a caller must check Result before
            /// trusting Number, since 0 alone does not tell this case from an entered zero.
            /// </summary>
            public NumericInputResponse(ResultType result)
            {
                Result = result;
            }


            public ResultType Result { get; private set; }
            public decimal       Number { get; private set; }
        }


        [System.Diagnostics.DebuggerDisplay("{Left}, {Right}")]
        private class LineItem
        {
            /// <summary>
            /// Both sides start as empty strings, but the setters accept null, which Length allows
            /// for.
            /// </summary>
            private string _left = string.Empty;
            private string _right = string.Empty;

            public string Left { get { return _left; } set { _left = value; } }
            public string Right { get { return _right; } set { _right = value; } }

            /// <summary>
            /// Null counts as length 0; e.g. Left "Total" and Right "5.00" give 5 + 4 = 9.
            /// </summary>
            public int    Length { get { return (_left == null ? 0 : _left.Length) + (_right == null ? 0 : _right.Length); } }
        }

        private class TrackParameters
        {
            public string Pan { get; set; }
            public string ServiceCode { get; set; }
            /// <summary>
            /// Nullable, so an absent expiry is null rather than DateTime.MinValue.
            /// </summary>
            public DateTime? ExpiryDate { get; set; }
        }
       

        public class ReadCardResponse
        {
            public ReadCardResponse()
            {
                // Stamped once in UTC when the object is created and guarded by a private setter,
                // so it records construction time, not when the other properties are filled.
                ResponseTime = DateTime.UtcNow;
            }


            public ResultType          Result { get; set; }
            public DateTime         ResponseTime { get; private set; }
            public ReadCardExitType ExitType { get; set; }
            public CardSource       CardSource { get; set; }
            public string           Track1 { get; set; }
            public string           Track2 { get; set; }
            public string           Track3 { get; set; }
        }


        public class TagDataResponse
        {
            public ResultType       Result { get; set; }
            public Parameter[]      Tags { get; set; }
        }


        /// <summary>
        /// A struct, so default(GetCardStatusResponse) carries the default ResultType and a null
        /// CardStatus, and assignment copies it.
        /// </summary>
        public struct GetCardStatusResponse
        {
            public ResultType       Result { get; set; }
            public string           CardStatus { get; set; }
        }


        public class GetTxnAndCardStatusResponse
        {
            public ResultType                Result { get; set; }
            public CardStatusType            CardStatus { get; set; }
            public SybenoTransactionStep   TransactionStep { get; set; }
        }


        public class GetSignatureBlocksResponse
        {
            public ResultType       Result { get; set; }
            public int              SignatureBlocksCount { get; set; }
        }


        private enum PinEntryResult
        {
            /// <summary>
            /// Unknown is 0, so an uninitialised PinEntryResult reads as Unknown.
            /// </summary>
            Unknown = 0,
            PinEntered = 1,
            CancelledOrBadForm = 2,
            InvalidLength = 3,
            InvalidIndex = 4,
            PinKeyPressed = 5,
            InvalidPrompt = 6,
            PanMismatch = 7,
            RequestDeclined = 8,
            UnknownError = 9,
        }
    }
}
