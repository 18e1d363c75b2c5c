/*
 * Turns a device form request into a flat list of form property updates, reports a form command's
 * outcome through a reply callback, and registers an English locale. GetUpdateProperties walks
 * five control collections and emits text, clear, selection and visibility entries for each
 * control. InvokeCallback first logs the result and then maps it to one of three replies: success,
 * fail or error. DefineLocale hands Locale.Define a single "en" Locale that holds customer screen
 * texts, POS status texts and form name templates.
 */
using System.Linq;
using DeviceFramework;
using List = System.Collections.Generic.List<DeviceFramework.FormProperty>;
using DeviceFramework.CommonTypes;

namespace FenviLin
{
    public abstract partial class HalBase : NorlaZa.ITaldeToDevice, IDeviceFactory, System.IDisposable
    {
        /// <summary>
        /// Builds the update list in a fixed order: all prompts, then buttons, check boxes, radio
        /// buttons and text boxes. Within each control, text entries come before flag entries. For
        /// example, a prompt with Clear=true, Text="Hi" and Visible=false yields three entries in
        /// this order: (Id, ""), (Id, "Hi") and (Id, "0", VISIBLE). A request with all collections
        /// empty returns an empty list. A null collection makes its foreach throw.
        /// </summary>
        private static List GetUpdateProperties(NorlaZa.DeviceFormRequest req)
        {
            var refreshPold = new List();

            foreach (var prompt in req.Prompts)
            {
                // Clearing is sent as an empty text value ahead of any new text. When both Clear
                // and Text are set, the control gets the empty value first and then the text.
                if (prompt.Clear)
                    refreshPold.Add(new FormProperty(prompt.Id, string.Empty));
                if (prompt.Text != null)
                    refreshPold.Add(new FormProperty(prompt.Id, prompt.Text));
                // Visibility is sent for every prompt whether or not it changed, encoded as "1" or
                // "0" under the "VISIBLE" property name.
                refreshPold.Add(new FormProperty(prompt.Id, prompt.Visible ? "1" : "0", null, "VISIBLE", null));
            }

            // Buttons have no clear flag, so each one gives at most one text entry plus its
            // visibility entry.
            foreach (var button in req.Buttons)
            {
                if (button.Text != null)
                    refreshPold.Add(new FormProperty(button.Id, button.Text));
                refreshPold.Add(new FormProperty(button.Id, button.Visible ? "1" : "0", null, "VISIBLE", null));
            }

            foreach (var checkBox in req.CheckBoxes)
            {
                if (checkBox.Text != null)
                    refreshPold.Add(new FormProperty(checkBox.Id, checkBox.Text));
                // Check boxes also carry their checked state as "1" or "0" under "SELECTED". Like
                // visibility, it is sent every time, not only when it differs.
                refreshPold.Add(new FormProperty(checkBox.Id, checkBox.Checked ? "1" : "0", null, "SELECTED", null));
                refreshPold.Add(new FormProperty(checkBox.Id, checkBox.Visible ? "1" : "0", null, "VISIBLE", null));
            }

            foreach (var radioButtons in req.RadioButtons)
            {
                if (radioButtons.Text != null)
                    refreshPold.Add(new FormProperty(radioButtons.Id, radioButtons.Text));
                // Radio buttons are encoded exactly like check boxes, so each one gives two or
                // three entries.
                refreshPold.Add(new FormProperty(radioButtons.Id, radioButtons.Checked ? "1" : "0", null, "SELECTED", null));
                refreshPold.Add(new FormProperty(radioButtons.Id, radioButtons.Visible ? "1" : "0", null, "VISIBLE", null));
            }

            foreach (var textBoxes in req.TextBoxes)
            {
                // Unlike prompts, text boxes get clearing and new text as named actions (the
                // ToString of FormControlAction values) rather than plain values. With both flags
                // set, the box is emptied before the text is added.
                if (textBoxes.Clear)
                    refreshPold.Add(new FormProperty(textBoxes.Id, string.Empty, FormControlAction.ClearTextboxText.ToString(), null, null));
                if (textBoxes.Text != null)
                    refreshPold.Add(new FormProperty(textBoxes.Id, textBoxes.Text, FormControlAction.AddTextboxText.ToString(), null, null));
                refreshPold.Add(new FormProperty(textBoxes.Id, textBoxes.Visible ? "1" : "0", null, "VISIBLE", null));
            }

            // Callers receive all entries in emission order. Later entries for the same Id follow
            // earlier ones, so the order must be kept if the list is reordered or merged.
            return refreshPold;
        }

        /// <summary>
        /// The caller string only prefixes log lines. formName becomes the reply description on
        /// success and on rejection. responseCodesStr is logged in normalized form but passed raw
        /// in ExitType.
        /// </summary>
        private void InvokeCallback(string caller, string formName, ResultType result, string responseCodesStr, System.Action<NorlaZa.DeviceFormReplyBase> responseCallback)
        {
            // Normalizes the codes for logging only: it removes \r and \t, splits on \n while
            // dropping empty lines, trims each line and joins them with ", ". For example,
            // "A\r\n\tB\n\n" becomes "A, B". A null or empty string logs as "N/A".
            var responseCodeEnumStr = string.IsNullOrEmpty(responseCodesStr)
                ? "N/A"
                : string.Join(", ", responseCodesStr.Replace("\r", "").Replace("\t", "").Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries)
                    .Select(str => str.Trim()));

            // The result is logged before the callback check, so the outcome is recorded even when
            // no reply can be delivered.
            Log.WriteTrace($"FenviLin.{caller}: Call result: {result}. Response Codes: {responseCodeEnumStr}.", Logger.RecordType.Trace);

            // A missing callback is only logged. Nothing is thrown, so the command's caller never
            // gets a reply.
            if (responseCallback == null)
            {
                Log.WriteTrace($"FenviLin.{caller}: Error. responseCallback is null, impossible to invoke. Returning.", Logger.RecordType.Trace);
                return;
            }

            // IsCompleted is tested before Code, so a completed result always produces the success
            // reply, whatever its code.
            if (result.IsCompleted)
            {
                Log.WriteTrace($"FenviLin.{caller}: Invoking responseCallback", Logger.RecordType.Trace);
                // A success reply uses responsecode "0" and ExitCode 0, with the form name as
                // description and the raw, unnormalized response codes as ExitType.
                responseCallback(new NorlaZa.DeviceFormReply
                {
                    responsecode = "0",
                    response = "SUCCESS",
                    description = formName,
                    ExitCode = 0,
                    ExitType = responseCodesStr
                });
                return;
            }

            // A rejected command still carries the form name and raw codes, but with responsecode
            // "1" and "FAIL"; ExitCode stays 0 as on success.
            if (result.Code == CommandStatusType.Rejected)
            {
                Log.WriteTrace($"FenviLin.{caller}: Invoking responseCallback", Logger.RecordType.Trace);
                responseCallback(new NorlaZa.DeviceFormReply
                {
                    responsecode = "1",
                    response = "FAIL",
                    description = formName,
                    ExitCode = 0,
                    ExitType = responseCodesStr
                });
            }
            else
            {
                // Any other unfinished state falls through to here, including codes other than
                // Rejected.
                Log.WriteTrace($"FenviLin.{caller}: Invoking responseCallback", Logger.RecordType.Trace);
                // The error reply describes the failure with result.Message instead of the form
                // name. It leaves ExitCode and ExitType unset, so they keep their default values.
                responseCallback(new NorlaZa.DeviceFormReply
                {
                    responsecode = "2",
                    response = "ERROR",
                    description = result.Message,
                });
            }
        }

        /// <summary>
        /// Static, so it can be called without a device instance. Each call passes a new
        /// one-element array to Locale.Define.
        /// </summary>
        public static void DefineLocale()
        {
            // Only one locale, "en", is supplied. A language added here needs its own Locale entry
            // in this array with the same set of properties filled.
            Locale.Define(new[]
            {
                new Locale
                {
                    // Customer screen texts put "\n" between lines, for example "DECLINED\nBY
                    // CHIP" holds two lines of text. The Pos* texts are single-line status
                    // strings. Several keys share one text: ConfirmCharge and AcceptTotal are both
                    // "Accept?", and TapNotAccepted and EmvTapNotSupported are identical. The
                    // Form* values are form name templates containing a literal "{DeviceModel}"
                    // token. FormZipEntry uses the same form name as FormAmountEntry.
                    // FormSingleLine and FormSeveralLines place the token at the end rather than
                    // the start.
                    LocaleId = "en",
                    Welcome = "WELCOME\nPlease wait for cashier",
                    EnterPin = "ENTER PIN",
                    EnterPinCanBypass = "ENTER PIN OR PRESS ENTER TO CONTINUE",
                    EnterPinLast = "ENTER PIN, LAST TRY",
                    EnterPinLastCanBypass = "ENTER PIN OR PRESS ENTER TO CONTINUE, LAST TRY",
                    EnterPinProcessing = "",
                    ConfirmSale = "Sale",
                    ConfirmAuth = "Auth",
                    ConfirmVoid = "Void",
                    ConfirmRefund = "Refund",
                    LoadCardEntry = "",
                    ConfirmTotalPrompt = "Confirm Total?",
                    ConfirmSurchargePrompt = "Accept Surcharge?",
                    ProcessingTransaction = "AUTHORIZING\nPLEASE WAIT",
                    RemoveCard = "",
                    ApprovedMessage = "APPROVED",
                    ApprovedPartiallyMessage = "APPROVED\nPARTIALLY",
                    DeclinedMessage = "DECLINED",
                    DeclinedAppBlocked = "BLOCKED\nCARD",
                    ReversalApproved = "APPROVED\nVOID",
                    ReversalDeclined = "DECLINED\nVOID",
                    InvalidPin = "INVALID PIN",
                    InvalidPinDecline = "DECLINED\nINVALID PIN",
                    PinTryLimitExceeded = "DECLINED\nPIN TRY LIMIT\nEXCEEDED",
                    TotalRejected = "TOTAL REJECTED\nTRANSACTION\nCANCELLED",
                    ChipDecline = "DECLINED\nBY CHIP",
                    TransactionError = "TRANSACTION\nERROR",
                    VoiceReferralDecline = "DECLINED\nVOICE\nREFERRAL",
                    ConnectionErrorDecline = "DECLINED\nCONNECTION\nERROR",
                    SignatureTimeout = "TRANSACTION\nCANCELLED\nSIGNATURE\nTIMED OUT",
                    SignatureError = "DECLINED\nSIGNATURE\nERROR",
                    ConnectionTimeoutError = "TRANSACTION\nERROR\nCONNECTION\nTIMEOUT",
                    TransactionCancelled = "TRANSACTION\nCANCELLED",
                    TransactionCancelledByAttendant = "TRANSACTION\nCANCELLED",
                    PinEntryTimeout = "TRANSACTION\nCANCELLED\nPIN ENTRY\nTIMED OUT",
                    KeyedFormsPromptForPan = "ENTER CARD NUMBER",
                    KeyedFormsPromptForExpDate = "ENTER EXPIRY DATE",
                    KeyedFormsPromptForCvv = "ENTER CVV NUMBER",
                    AllCardTypesDisabled = "CARD\nNOT SUPPORTED",
                    SwipeNotSupported = "ERROR\nSWIPING\nDISABLED",
                    InsertionNotSupported = "ERROR\nINSERTING\nDISABLED",
                    TapNotSupported = "ERROR\nCONTACTLESS\nDISABLED",
                    OtherTipAmount = "OTHER AMOUNT",
                    NoTip = "NO TIP",
                    TipAskPrompt = "Add Tip?",
                    AdditionalTipAskPrompt = "Additional Tip?",
                    TipEntryPrompt = "Enter Tip",
                    CashbackAskPrompt = "Would you like\nCashback?",
                    CashbackEntryPrompt = "Enter Cashback",
                    ConfirmCharge = "Accept?",
                    AcceptTotal = "Accept?",
                    CashbackNotSupported = "CANCELLED\nCASHBACK\nNOT SUPPORTED",
                    SignatureRequired = "SIGNATURE\nREQUIRED",
                    SignaturePrompt = "Please sign and tap OK with pen",
                    TapNotAccepted = "TAP NOT\nACCEPTED\nINSERT OR SWIPE",
                    EmvTapNotSupported = "TAP NOT\nACCEPTED\nINSERT OR SWIPE",
                    SurchargeNotSupported = "CANCELLED\nSURCHARGE\nNOT SUPPORTED",
                    EnterZipPrompt = "ENTER ZIP",
                    InsertPrompt = "Insert Card",
                    SwipePrompt = "Swipe Card",
                    TapPrompt = "Tap Card",
                    InsertSwipePrompt = "Insert or Swipe\nCard",
                    InsertTapPrompt = "Tap or Insert\nCard",
                    SwipeTapPrompt = "Tap or Swipe\nCard",
                    InsertSwipeTapPrompt = "Tap, Insert\nOr Swipe Card",

                    ButtonOtherAmount = "OTHER",
                    ButtonDebit = "DEBIT",
                    ButtonCredit = "CREDIT",
                    ButtonLoyalty = "REWARDS",
                    ButtonGift = "GIFT",

                    CashbackSelectPrompt = "Please Select\nCashback Amount",
                    TipSelectPrompt = "Please Select\nTip Amount",
                    CardTypeSelectPrompt = "Please Select\nCard Type",
                    ChipError = "DECLINED\nCHIP ERROR",
                    WaitCashier = "PLEASE WAIT\nFOR CASHIER",
                    BadCard = "BAD CARD",
                    TooManyBadSwipes = "TOO MANY\nBAD SWIPES",
                    CardRemoved = "CARD REMOVED",
                    TimeoutError = "TIMEOUT",
                    CandidatesListEmpty = "CANDIDATES\nLIST EMPTY",
                    CardNotSupported = "CARD\nNOT SUPPORTED",
                    CardExpired = "CARD\nEXPIRED",

                    PosProcessing = "Authorizing",
                    PosPinEntry = "PIN Entry",
                    PosPinReentry = "PIN Reentry",
                    PosPinReentryLastTry = "PIN Reentry, Last Try",
                    PosPinInvalid = "Invalid PIN",
                    PosPinOnline = "PIN Entered",
                    PosPinOffline = "PIN OK",
                    PosPinBypassed = "PIN Bypassed",
                    PosPinError = "PIN Error",
                    PosApproved = "Approved",
                    PosApprovedPartially = "Approved Partially",
                    PosDeclined = "Declined",
                    PosDeclinedByChip = "Declined by chip",
                    PosDeclinedByChipReversalFailed = "Declined by chip, reversal failed",
                    PosDeclinedPinTryLimit = "Declined. PIN Try Limit Exceeded",
                    PosDeclinedInvalidPin = "Declined. Invalid PIN",
                    PosDeclinedConnectionError = "Declined, connection error",
                    PosDeclinedConnectionErrorReversalFailed = "Declined, connection error. Reversal failed",
                    PosDeclinedReferral = "Declined. Voice Referral",
                    PosDeviceConnectionLost = "Device connection lost",
                    PosSignatureEntry = "Signature",
                    PosCardTypeEntry = "Card type entry",
                    PosKeyedCardEntry = "Keyed card entry",
                    PosZipEntry = "ZIP entry",
                    PosAddressEntry = "Address entry",
                    PosSwipeFallbackTech = "Swipe Card, Fallback Tech",
                    PosSwipeFallbackMsr = "Swipe Card, Fallback MSR",
                    PosConfirmTotal = "Confirm Total",
                    PosTotalRejected = "Total amount rejected",
                    PosConfirmSurcharge = "Confirm Surcharge",
                    PosConfirmConvenienceFee = "Confirm convenience fee",
                    PosCashbackEntry = "Cashback Entry",
                    PosTipEntry = "Tip Entry",
                    PosRemoveCard = "Remove Card",
                    PosCompletingTransaction = "Completing Transaction",
                    PosChipError = "Declined, Chip Error",
                    PosPinEntryTimeout = "PIN Entry Timeout",
                    PosWaitCashier = "Waiting for the Amount",
                    PosStartingTransaction = "Starting transaction",
                    PosWaitingCardEntry = "Reading Card",
                    PosDeclinedAppBlocked = "Card application blocked",
                    PosBadCard = "Bad card",
                    PosTooManyBadSwipes = "Too many bad swipes",
                    PosCardRemoved = "Card removed",
                    PosTimeoutError = "Timeout",
                    PosCandidatesListEmpty = "Candidates list empty",
                    PosTransactionCancelled = "Transaction cancelled",
                    PosTransactionCancelledByCustomer = "Cancelled by customer",
                    PosTransactionCancelledByAttendant = "Cancelled by attendant",
                    PosCardNotSupported = "Card not supported",
                    PosCardExpired = "Card expired",
                    PosCashbackNotSupported = "Cashback is not supported for the card",
                    PosSurchargeOnContactless = "Cannot apply surcharge to a contactless tap",
                    PosConvenienceFeeOnContactless = "Cannot apply convenience fee to a contactless tap",
                    PosCashbackOnHealthCard = "Cashback is not allowed on the health card",
                    PosTipOnHealthCard = "Tip is not allowed on the health card",
                    PosSurchargeOnHealthCard = "Surcharge is not allowed on the health card",
                    PosTransactionError = "Transaction error",
                    PosConfirmCardPresent = "Confirm if card is present",
                    PosEncryptionError = "Encryption failed",

                    FormCancelYesNoAsk = "{DeviceModel}_OBBEBEX_YES_NO_CANCEL",
                    FormSelectButtons = "{DeviceModel}_OBBEBEX_BTN_SELECT",
                    FormAmountEntry = "{DeviceModel}_OBBEBEX_AMT_ENTRY",
                    FormZipEntry = "{DeviceModel}_OBBEBEX_AMT_ENTRY",
                    FormConfirmAmount = "{DeviceModel}_OBBEBEX_CONFIRM",
                    FormConfirmTotalAmount = "{DeviceModel}_OBBEBEX_TOTAL_CONFIRM",
                    FormSignature = "{DeviceModel}_OBBEBEX_FASIGN",
                    FormSingleLine = "FORM_2LINE20_{DeviceModel}",
                    FormSeveralLines = "FORM_4LINE20_{DeviceModel}",
                    FormWelcome = "{DeviceModel}_OBBEBEX_WELCOME",
                    FormStartup = "{DeviceModel}_OBBEBEX_STARTUP"

                }
            });
        }
    }
}
