/*
 * Runs card payments on a PIN pad and sends them to the payment gateway. SwipeTransaction drives a
 * full sale in a fixed order: card capture, service-code check, tip confirmation, tender choice,
 * PIN and cashback for debit, encryption, IIAS lookup, then SubmitTransaction. creditTransaction
 * and voidTransaction skip the customer prompts and go straight to SubmitTransaction.
 * SubmitTransaction builds the gateway request from the client request plus reader, PIN and EMV
 * data, and maps the gateway reply back for the client. Every collaborator is reached through the
 * SharedUnits object passed to setupParms, so that call must come first. Per-transaction state
 * sits in this class's fields and the shared message globals, and each entry point resets it
 * through ClearLastTransactionData before it starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using NorlaZa;

namespace GalreRo
{
    /// <summary>
    /// Holds the state of one transaction at a time. The prompt methods write cardType, cashback,
    /// track data and first6, and SubmitTransaction later reads those values to build the gateway
    /// request. Starting a new transaction clears them, so two transactions must not run on the
    /// same instance at once.
    /// </summary>
    public class transaction
    {
        /// <summary>
        /// Three-state outcome of the last gateway reply. Only SubmitTransaction sets it, and
        /// ClearLastTransactionData sets it back to null at the start of each transaction.
        /// </summary>
        internal bool? xactApprovedFlag;
        /// <summary>
        /// Holds every collaborator that the properties below read. It is null until setupParms
        /// runs, so touching any of those properties earlier throws a NullReferenceException.
        /// </summary>
        private FenviLin.SharedUnits shared;

        /// <summary>
        /// These accessors read shared on every call and keep no copy. Calling setupParms again
        /// with another SharedUnits therefore switches all collaborators at once.
        /// </summary>
        private msgGlobals mglobals
        {
            get { return shared.mglobals; }
        }

        private serialPortHandler sph
        {
            get { return shared.sph; }
        }

        private signatureHandler sH
        {
            get { return shared.sH; }
        }

        private obbebex915DLLBase dll
        {
            get { return shared.dll; }
        }

        private msgBase mbase
        {
            get { return shared.mbase; }
        }

        private EMV emv
        {
            get { return shared.emv; }
        }

        /// <summary>
        /// Returns the transaction instance held by the shared units. Members reached through trans
        /// belong to that instance, while bare field names refer to this object.
        /// </summary>
        private transaction trans
        {
            get { return shared.transact; }
        }

        private commonCode cC
        {
            get { return shared.cC; }
        }

        /// <summary>
        /// Stores the reference as given, with no null check. Any other member that runs before
        /// this call throws, because every property dereferences shared.
        /// </summary>
        public void setupParms(FenviLin.SharedUnits sharedUnits)
        {
            shared = sharedUnits;
        }

        /// <summary>
        /// Resets the per-transaction state and then reports NOT_SUPPORTED. No prompt, gateway call
        /// or reply callback happens on this path.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType authTransaction(InternalDeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback)
        {
            ClearLastTransactionData();
            TotalAccepted = false;
            return obbebex915DLLBase.obbebex915ErrorType.NOT_SUPPORTED;
        }

        /// <summary>
        /// Submits a request without any card, PIN or cashback prompt, using encrypted card data
        /// supplied by the caller. The client hears the outcome through the message base's reply
        /// callback, which receives xactReplyToClient. The returned code only says whether that
        /// reply was delivered.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType creditTransaction(InternalDeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback, EMV.EncryptedDataType encryptedCardData)
        {
            trans.ClearLastTransactionData();
            TotalAccepted = false;
            TotalAccepted = false;

            double amount;
            double.TryParse(req.amount, out amount);
            // SALE, CREDIT and VOID need an amount above zero, while AUTH allows zero. An amount
            // that fails to parse counts as 0.
            if (amount <= 0d && (req.transtype.ToUpper() == "SALE" || req.transtype.ToUpper() == "CREDIT" || req.transtype.ToUpper() == "VOID") || amount < 0d && req.transtype.ToUpper() == "AUTH")
                return obbebex915DLLBase.obbebex915ErrorType.INVALID_AMOUNT;

            // Marks the request as in flight before the gateway call. ClearLastTransactionData
            // sets it back to false at the start of the next transaction.
            mbase.outForProcessing = true;
            // Besides returning the reply, SubmitTransaction stores it in xactReplyToClient. The
            // switches below forward that field and never the local reply. If the gateway returns
            // nothing, the field still holds the previous reply, with only its response, code and
            // description changed to Payment Timeout.
            DeviceTransactionReply reply = SubmitTransaction(cfg, req, encryptedCardData);

            // Gateway codes 99 and 98 are returned as configuration errors without any reply
            // callback. Code 99 is an error only when encryption is required.
            if (reply.responsecode != "0" && reply.responsecode != "1" && reply.responsecode != "2")
            {
                switch (reply.responsecode)
                {
                    case "99":
                        if (cfg.cfg_requireEncryption == "1")
                            return obbebex915DLLBase.obbebex915ErrorType.DEVICE_NOT_CONFIGURED_FOR_ENCRYPTION;
                        break;
                    case "98":
                        return obbebex915DLLBase.obbebex915ErrorType.DEVICE_NOT_CONFIGURED_WITH_DATAKEYS;
                }
            }

            // response is upper-cased before the match, so "Success" and "SUCCESS" take the same
            // branch. A Payment Timeout reply has response "Error", so it matches the ERROR case
            // and goes to the client unchanged.
            switch (reply.response.ToUpper())
            {
                case "SUCCESS":
                    mbase.obbebex915AppTransactionReplyCallback(xactReplyToClient);
                    break;
                case "FAIL":
                    mbase.obbebex915AppTransactionReplyCallback(xactReplyToClient);
                    break;
                case "ERROR":
                    mbase.obbebex915AppTransactionReplyCallback(xactReplyToClient);
                    break;
                // Any other response is recast as an error. For example, a reply with response
                // "Pending" and description "X" reaches the client with approved "E", response
                // "Error", code "2" and description "TRANSACTION FAILURE --X".
                default:
                    xactReplyToClient.approved = "E";
                    xactReplyToClient.response = "Error";
                    xactReplyToClient.responsecode = "2";
                    xactReplyToClient.description = "TRANSACTION FAILURE --" + xactReplyToClient.description;
                    mbase.obbebex915AppTransactionReplyCallback(xactReplyToClient);
                    break;
            }
            // SUCCESS here means the reply went to the client, not that the card was approved.
            // Approval is held in xactApprovedFlag.
            return obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
        }

        /// <summary>
        /// Same flow as creditTransaction, with two differences: it rejects requests that carry an
        /// emvmode, and it marks the request processed right after submission. The amount rule
        /// still applies, so a VOID request needs an amount above zero.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType voidTransaction(InternalDeviceTransactionConfig cfg, DeviceTransactionRequest req, EMV.EncryptedDataType encryptedCardData)
        {
            trans.ClearLastTransactionData();
            TotalAccepted = false;

            double amount;
            double.TryParse(req.amount, out amount);
            if (amount <= 0d && (req.transtype.ToUpper() == "SALE" || req.transtype.ToUpper() == "CREDIT" || req.transtype.ToUpper() == "VOID") || amount < 0d && req.transtype.ToUpper() == "AUTH")
                return obbebex915DLLBase.obbebex915ErrorType.INVALID_AMOUNT;

            // A void with any emvmode set is rejected.
            if (req.emvmode != string.Empty)
                return obbebex915DLLBase.obbebex915ErrorType.XACT_TYPE_ERROR;

            mbase.outForProcessing = true;
            DeviceTransactionReply reply = SubmitTransaction(cfg, req, encryptedCardData);
            // Set straight after the gateway call and before the reply is examined. Returns for
            // codes 99 or 98 therefore still leave the request marked processed.
            mbase.hasProcessed = true;

            if (reply.responsecode != "0" && reply.responsecode != "1" && reply.responsecode != "2")
            {
                switch (reply.responsecode)
                {
                    case "99":
                        if (cfg.cfg_requireEncryption == "1")
                            return obbebex915DLLBase.obbebex915ErrorType.DEVICE_NOT_CONFIGURED_FOR_ENCRYPTION;
                        break;
                    case "98":
                        return obbebex915DLLBase.obbebex915ErrorType.DEVICE_NOT_CONFIGURED_WITH_DATAKEYS;
                }
            }

            switch (reply.response.ToUpper())
            {
                case "SUCCESS":
                    mbase.obbebex915AppTransactionReplyCallback(xactReplyToClient);
                    break;
                case "FAIL":
                    mbase.obbebex915AppTransactionReplyCallback(xactReplyToClient);
                    break;
                case "ERROR":
                    mbase.obbebex915AppTransactionReplyCallback(xactReplyToClient);
                    break;
                default:
                    xactReplyToClient.approved = "E";
                    xactReplyToClient.response = "Error";
                    xactReplyToClient.responsecode = "2";
                    xactReplyToClient.description = "TRANSACTION FAILURE --" + xactReplyToClient.description;
                    mbase.obbebex915AppTransactionReplyCallback(xactReplyToClient);
                    break;
            }
            return obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
        }

        /// <summary>
        /// Resets the card flags and prompt results on the message base, the instance reached
        /// through trans, the EMV globals and the reader responses. Without this, a previous card's
        /// tracks, PIN block, EMV tags or cashback could be carried into the next request. Each
        /// transaction entry point calls it before any prompt.
        /// </summary>
        internal void ClearLastTransactionData()
        {
            mbase.track1Flag = string.Empty;
            mbase.track2Flag = string.Empty;
            mbase.track3Flag = string.Empty;
            mbase.manualEntryFlag = string.Empty;
            mbase.manualExpriryFalg = string.Empty;
            mbase.CVVFlag = string.Empty;
            mbase.cancelled = false;
            mbase.cancelled = false;
            mbase.outForProcessing = false;
            mbase.hasProcessed = false;
            // The form-agent event handler is dropped, so no handler set during the last
            // transaction stays attached.
            mbase._formAgentEventHandler = null;
            trans.manualEntryData = string.Empty;
            // Cashback returns to 0 here and on trans. A later tender with no cashback prompt
            // therefore sends cashback "0.00" in SubmitTransaction.
            trans.cashbackAmount = 0;
            trans.req_cashback = "0";
            // null marks the outcome as unknown until SubmitTransaction maps a gateway reply.
            trans.xactApprovedFlag = null;
            trans.serviceCode = string.Empty;
            trans.cardType = obbebex915DLLBase.obbebex915CardType.NONE;
            // Cleared here and again at the start of SubmitTransaction. A transaction that ends
            // before submission therefore leaves no earlier request behind.
            trans.lastTransactionRequest = null;
            trans.extraEMVTags = string.Empty;
            // A fresh 200-entry tag array is created, so tags from the last card cannot appear in
            // the next request.
            mglobals.EMVTagArray = new msgGlobals.TagArray[200];
            mglobals.EMVTagArrayLength = 0;
            mglobals.C30FallbackType = string.Empty;
            mglobals.C30FallbackTypeReason = string.Empty;
            mglobals.C34TagsList = string.Empty;
            mglobals.C25ScriptList = string.Empty;
            mglobals.C25Type = string.Empty;
            mglobals.MSDcard = false;
            mglobals.SwipeTapcard = false;
            mglobals.SwipeManualcard = false;
            mglobals.Contactcard = false;
            mglobals.posEntryMode = string.Empty;
            mglobals.SignatureFlag = string.Empty;
            mglobals.LanguageCode = string.Empty;
            mglobals.TVR = string.Empty;
            mglobals.TSI = string.Empty;
            mglobals.CryptoInfo = string.Empty;
            mglobals.ResponseCode = string.Empty;
            mglobals.ApplicationCrypto = string.Empty;
            mglobals.ATC = string.Empty;
            mglobals.KSN = string.Empty;
            mglobals.PINBlock = string.Empty;
            mglobals.ObjRequirements = string.Empty;
            mglobals.PINStatus = string.Empty;
            // Cryptogram-related reader replies from the last chip read are blanked, so they
            // cannot be read for the next card.
            dll.reader9F27Response = string.Empty;
            dll.reader9F26Response = string.Empty;
            dll.reader95Response = string.Empty;
            // SubmitTransaction fills first6 from track 1 only while first6 is empty, so this
            // reset decides which track supplies it for the next card.
            trans.first6 = "";
            TotalAccepted = false;
            mbase.iiascalled = false;
        }

        /// <summary>
        /// Runs a swipe, keyed or swipe/tap sale from card capture to end of transaction. Each
        /// stage hands back its error code as soon as it fails. The cancel flag is checked between
        /// stages, so a cancel raised during a prompt stops the flow at the next check. Success
        /// goes through cC.doEndOfTransaction with both callbacks, and the returned code then says
        /// only that the flow finished.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType SwipeTransaction(InternalDeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback, Func<string, Dictionary<string, string>> iiasCallback, bool isIiasServerCheck)
        {
            // A null status callback is replaced with a no-op, so the status calls below need no
            // null checks.
            if (statusCallback == null)
                statusCallback = msg => { };

            // Stays "No" unless the debit branch runs. It is copied to reply.pindebit after
            // submission.
            string pinDebit = "No";
            trans.ClearLastTransactionData();
            TotalAccepted = false;
            // Buffer counts are zeroed after the clear, so a count left over from earlier reader
            // traffic is not taken as this card's reply.
            mglobals.bufferCountPublic = 0;
            mglobals.bufferCountPrivateCard = 0;
            mglobals.bufferCountPrivatePIN = 0;
            mglobals.bufferCountPrivateEMV = 0;

            decimal amount;
            decimal.TryParse(req.amount, out amount);
            if (amount <= 0m && (req.transtype.ToUpper() == "SALE" || req.transtype.ToUpper() == "CREDIT" || req.transtype.ToUpper() == "VOID") || amount < 0m && req.transtype.ToUpper() == "AUTH")
                return obbebex915DLLBase.obbebex915ErrorType.INVALID_AMOUNT;

            // emvmode must be empty, FallbackTech or FallbackMSR.
            if (req.emvmode.ToUpper() != "FALLBACKTECH" && req.emvmode.ToUpper() != "FALLBACKMSR" && !string.IsNullOrEmpty(req.emvmode.ToUpper()))
                return obbebex915DLLBase.obbebex915ErrorType.INVALID_PARAMETER;

            // Each cancel check returns whatever the cancel callback returns, so the flow ends
            // with that code rather than a fixed USER_CANCEL.
            if (mbase.cancelled)
                return mbase.obbebex915AppTransactionSendCancelCallback();

            obbebex915DLLBase.obbebex915ErrorType result;
            // When contactless is off and no card was already swiped, the S16 card-entry prompt in
            // SwipeKeyCardData captures the card. Otherwise the EMV reader's swipe/tap call
            // captures it and fills posEntryMode itself.
            if (cfg.cfg_contactlessMode.ToLower() == "none" && !mbase.swipedC30)
            {
                cC.Log("<---- S T E P ---->");
                if (cfg.cfg_manualEnabled == "1" || cfg.cfg_manualEnabled.ToLower() == "yes")
                {
                    cC.Log("<---- S T E P ---->");
                    statusCallback("Enter Card on PIN Pad");
                    // SwipeKeyCardData sets the track or manual flags on the instance reached
                    // through trans. The checks that follow read the result code from here.
                    result = trans.SwipeKeyCardData(cfg);
                    mglobals.posEntryMode = mglobals.manualMode;
                    cC.Log("<---- S T E P ---->");
                }
                else
                {
                    cC.Log("<---- S T E P ---->");
                    statusCallback("Swipe Card");
                    result = trans.SwipeKeyCardData(cfg);
                    cC.Log("<---- S T E P ---->");
                }
            }
            else
            {
                statusCallback("Swipe/Tap Card");
                byte[] cardData;
                result = emv.GetSwipeOrTap(req, out cardData, true);
                if (result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS && result != obbebex915DLLBase.obbebex915ErrorType.SWIPE_TAP_SUCCESS)
                    return result;
                // SWIPE_TAP_SUCCESS is folded into SUCCESS, so the general result check further
                // down passes for a good swipe or tap.
                result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
                emv.parseSwipeTapCard(ref mglobals.posEntryMode);
            }

            if (mbase.cancelled)
                return mbase.obbebex915AppTransactionSendCancelCallback();

            // Errors from the S16 branch are handled here. The swipe/tap branch has already
            // returned its own failures.
            if (result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
            {
                cC.Log("ERROR RESULT " + result);
                return result;
            }

            // Service codes beginning with 2 or 6 mark chip cards. These must use the chip reader
            // unless an explicit fallback mode is requested.
            if (trans.serviceCode != string.Empty && cfg.cfg_emvEnabled == "1")
            {
                // The guard above ensures serviceCode is not empty, so taking its first character
                // cannot throw.
                if (trans.serviceCode.Substring(0, 1) == "2" || trans.serviceCode.Substring(0, 1) == "6")
                {
                    cC.Log("POSSIBLE FALLBACK TRANSACTION");
                    if (req.emvmode.ToUpper() != "FALLBACKTECH" && req.emvmode.ToUpper() != "FALLBACKMSR")
                    {
                        cC.Log("Chip card must use chip reader.");
                        // The chip-reader message is held for 2 seconds before INVALID_CARD is
                        // returned, so the pad keeps showing it while the call blocks.
                        dll.obbebex915DisplayUseChipReader();
                        using (Task delay = Task.Delay(2000))
                        {
                            delay.Wait();
                        }
                        return obbebex915DLLBase.obbebex915ErrorType.INVALID_CARD;
                    }
                }
            }

            if (mbase.cancelled)
                return mbase.obbebex915AppTransactionSendCancelCallback();

            cC.Log("<---- S T E P ---->");
            // Tip, cashback and surcharge confirmation runs before the tender choice. Any result
            // other than SUCCESS ends the sale with that code.
            obbebex915DLLBase.obbebex915ErrorType confirmResult = emv.ConfirmTipCashbackSurcharge(cfg, req, statusCallback);
            if (confirmResult != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                return confirmResult;

            if (mbase.cancelled)
                return mbase.obbebex915AppTransactionSendCancelCallback();

            cC.Log("<---- S T E P ---->");
            statusCallback("Credit/Debit Prompt");
            obbebex915DLLBase.obbebex915ErrorType paymentTypeResult;
            // There is no retry limit. The loop exits only when MSRPaymentType returns something
            // other than INVALID_PARAMETER.
            do
            {
                paymentTypeResult = trans.MSRPaymentType(cfg);
            } while (paymentTypeResult == obbebex915DLLBase.obbebex915ErrorType.INVALID_PARAMETER);
            cC.Log("<---- S T E P ---->");

            if (paymentTypeResult != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                return paymentTypeResult;

            if (mbase.cancelled)
                return mbase.obbebex915AppTransactionSendCancelCallback();

            // A successful tender call can still leave cardType NONE, for example when the form
            // returns an unrecognised button or no prompt mode is active. That case is handled as
            // a customer cancel: a cancelled message is shown for 3 seconds, and the card is
            // ejected when EMV is enabled.
            if (cardType == obbebex915DLLBase.obbebex915CardType.NONE)
            {
                if (dll.LIB_TYPE == "MX" && mbase.invokeFA)
                {
                    mbase.DisplayForm(mbase.xactFormData.cancelledForm);
                    using (Task delay = Task.Delay(3000))
                    {
                        delay.Wait();
                    }
                }
                else if (mbase.invokeXPI)
                {
                    dll.obbebex915DisplayMessage("", "USER CANCELLED", "", "");
                    using (Task delay = Task.Delay(3000))
                    {
                        delay.Wait();
                    }
                }
                if (cfg.cfg_emvEnabled.ToLower() == "yes" || cfg.cfg_emvEnabled == "1")
                    emv.RemoveCardEMV();
                return obbebex915DLLBase.obbebex915ErrorType.USER_CANCEL;
            }

            if (mbase.cancelled)
                return mbase.obbebex915AppTransactionSendCancelCallback();

            cC.Log("<---- S T E P ---->");
            // Only DEBIT gets the PIN and cashback prompts. Credit, gift and loyalty go straight
            // to processing.
            if (cardType == obbebex915DLLBase.obbebex915CardType.DEBIT)
            {
                pinDebit = "Yes";
                // The SwipeTapManualSent flag is cleared during the PIN prompt and restored
                // afterwards.
                bool swipeTapManualSent = mglobals.SwipeTapManualSent;
                mglobals.SwipeTapManualSent = false;

                // The PAN used for the PIN block comes from the reader's track-2 bytes when
                // present.
                string pan = mbase.GetCardPAN(mbase.ParseCardBytes("T2"));
                if (pan == string.Empty)
                {
                    // When reader bytes give no PAN, it is taken from the stored track 2, between
                    // ';' and '='.
                    if (mbase.track2Flag != string.Empty && mbase.track2Flag != "T2")
                    {
                        // Example: track2Flag ";1234567890123456=2512?" has '=' at index 17, so
                        // the PAN is the 16 characters from index 1.
                        int separator = mbase.track2Flag.IndexOf("=");
                        pan = mbase.track2Flag.Substring(1, separator - 1);
                    }
                }
                // With no PAN there is nothing to bind the PIN block to. The pad shows "Invalid
                // Swipe" for 3 seconds and the sale ends with INVALID_CARD_READ.
                if (pan == string.Empty)
                {
                    dll.obbebex915DisplayMessage("Invalid", "Swipe");
                    using (Task delay = Task.Delay(3000))
                    {
                        delay.Wait();
                    }
                    return obbebex915DLLBase.obbebex915ErrorType.INVALID_CARD_READ;
                }

                statusCallback("PIN Prompt");
                // The PAN is passed to the PIN request. The SwipeTapManualSent flag is put back on
                // the next line whatever the PIN result was.
                obbebex915DLLBase.obbebex915ErrorType pinResult = trans.MSRGetPIN73(pan);
                mglobals.SwipeTapManualSent = swipeTapManualSent;
                cC.Log("<---- S T E P ---->");
                if (pinResult != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                {
                    // MSRGetPIN73 already shows its own message for a customer cancel. "Cancelled"
                    // is therefore shown only for other PIN failures.
                    if (pinResult != obbebex915DLLBase.obbebex915ErrorType.USER_CANCEL)
                        dll.obbebex915DisplayErrorText("Cancelled");
                    return pinResult;
                }

                if (mbase.cancelled)
                    return mbase.obbebex915AppTransactionSendCancelCallback();

                mglobals.SwipeTapManualSent = false;
                if (cfg.cfg_cashback.ToLower() == "yes" || cfg.cfg_cashback == "1")
                {
                    swipeTapManualSent = mglobals.SwipeTapManualSent;
                    mglobals.SwipeTapManualSent = false;
                    statusCallback("CashBack Prompt");
                    obbebex915DLLBase.obbebex915ErrorType cashbackResult;
                    // A cashback prompt that returns INVALID_PARAMETER, such as a "04" status on
                    // text devices, is shown again. req.amount changes only on a successful answer
                    // that names an amount.
                    do
                    {
                        cashbackResult = trans.MSRGetCashback(cfg, req);
                    } while (cashbackResult == obbebex915DLLBase.obbebex915ErrorType.INVALID_PARAMETER);
                    if (cashbackResult != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                        return cashbackResult;
                    mglobals.SwipeTapManualSent = swipeTapManualSent;
                }
            }

            if (mbase.cancelled)
                return mbase.obbebex915AppTransactionSendCancelCallback();

            cC.Log("<---- S T E P ---->");
            statusCallback("Processing...");
            // Library types other than MX, VX and P show no processing message here.
            if (dll.LIB_TYPE == "MX")
            {
                cC.Log("<---- S T E P ---->");
                dll.obbebex915DisplayMessage("", "PROCESSING...");
            }
            else if (dll.LIB_TYPE == "VX" || dll.LIB_TYPE == "P")
            {
                dll.obbebex915DisplayMessage("Please", "Wait");
            }

            if (mbase.cancelled)
                return mbase.obbebex915AppTransactionSendCancelCallback();

            string encryptedBlob = "";
            // Asks for encrypted card data, and fails when encryption is required but unavailable.
            // A null result means no encryption applies: the clear track data is sent and
            // encryptedBlob stays empty.
            EMV.EncryptedDataType encryptedData = emv.GetEncryptedData(cfg.cfg_requireEncryption == "1");
            if (encryptedData != null)
            {
                if (encryptedData.ResultCode != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                {
                    cC.Log("Error. E06. GetEncryptedData failed. " + encryptedData.ErrorMessage);
                    // Encryption failures are reported to the client with gateway-style codes: 99
                    // not configured for encryption, 98 no data keys, otherwise 2.
                    string errorCode = encryptedData.ResultCode == obbebex915DLLBase.obbebex915ErrorType.DEVICE_NOT_CONFIGURED_FOR_ENCRYPTION ? "99" : encryptedData.ResultCode == obbebex915DLLBase.obbebex915ErrorType.DEVICE_NOT_CONFIGURED_WITH_DATAKEYS ? "98" : "2";
                    // On this failure path the error reply goes straight to the client through the
                    // message base, and the end-of-transaction step is never reached.
                    mbase.obbebex915AppTransactionReplyCallback(new DeviceTransactionReply
                    {
                        responsecode = errorCode,
                        response = "Error",
                        description = encryptedData.ErrorMessage
                    });
                    dll.obbebex915DisplayMessage("", encryptedData.ErrorMessage, "", "");
                    using (Task delay = Task.Delay(2000))
                    {
                        delay.Wait();
                    }
                    return encryptedData.ResultCode;
                }
                // The hex blob is passed only to the IIAS lookup. SubmitTransaction receives the
                // whole encryptedData object.
                if (encryptedData.Blob1Hex != null)
                    encryptedBlob = encryptedData.Blob1Hex;
            }

            bool cardReadValid = true;
            string cardNumber = "";
            string track2 = mbase.track2Flag;
            // Keyed entry is rebuilt as a track-2 string, so one parser serves both swipe and
            // manual input. For example, PAN 1234567890123456 with expiry 2512 becomes
            // ";1234567890123456=2512?".
            if (string.IsNullOrEmpty(track2) && !string.IsNullOrEmpty(mbase.manualEntryFlag))
                track2 = ";" + mbase.manualEntryFlag + "=" + mbase.manualExpriryFalg + "?";

            // Data with no '=' separator cannot be split into PAN and expiry, so it counts as a
            // bad read.
            if (string.IsNullOrEmpty(track2) || !track2.Contains("="))
            {
                cardReadValid = false;
            }
            else
            {
                int separator = track2.IndexOf("=", StringComparison.Ordinal);
                // A PAN of at least seven digits is required before '='. first6 is set here and
                // later becomes the reply's first6 and the FallbackMSR BIN check.
                if (separator != -1 && separator >= 8 && track2.StartsWith(";"))
                {
                    // Example: ";1234567890123456=2512?" has its separator at 17, which gives
                    // cardNumber "1234567890123456" and first6 "123456".
                    cardNumber = track2.Substring(1, separator - 1);
                    trans.first6 = cardNumber.Substring(0, 6);
                }
                else
                {
                    cardReadValid = false;
                }
            }

            // A bad read shows "CARD READ ERROR" for 3 seconds and ends the sale before any
            // gateway call.
            if (!cardReadValid)
            {
                dll.obbebex915DisplayMessage("", "CARD READ", "ERROR", "");
                using (Task delay = Task.Delay(3000))
                {
                    delay.Wait();
                }
                return obbebex915DLLBase.obbebex915ErrorType.INVALID_CARD_READ;
            }

            cC.Log("<---- STEP: IIAS Handling ---->");
            // With no IIAS callback the lookup is skipped, and the amount, sales tax and industry
            // fields stay as the client sent them.
            if (iiasCallback != null)
            {
                EMV.IiasAmountsData iiasAmounts;
                try
                {
                    // Any exception from the lookup ends the sale with INVALID_FSA_CARD_USAGE
                    // after a 2-second message, and nothing is submitted.
                    iiasAmounts = emv.GetIiasAmounts(cfg, req, encryptedBlob, track2, cardNumber, mglobals.posEntryMode, iiasCallback, isIiasServerCheck);
                }
                catch (Exception ex)
                {
                    cC.Log("Error. IIAS checkup failed. " + ex.Message);
                    dll.obbebex915DisplayMessage("", "Health card check failed", "", "");
                    using (Task delay = Task.Delay(2000))
                    {
                        delay.Wait();
                    }
                    return obbebex915DLLBase.obbebex915ErrorType.INVALID_FSA_CARD_USAGE;
                }

                // For health cards the IIAS result replaces the amount and sales tax, and adds
                // industry fields, before submission.
                if (iiasAmounts.IsHealthCard && iiasAmounts.Amount.HasValue)
                    req.amount = iiasAmounts.Amount.Value.ToString("F2");
                // Unlike the amount, sales tax is replaced whenever IIAS returns one, whether or
                // not the card is a health card.
                if (iiasAmounts.SalesTax.HasValue)
                    req.salestax = iiasAmounts.SalesTax.Value.ToString("F2");
                if (iiasAmounts.IndustrySpecificParams != null && iiasAmounts.IndustrySpecificParams.Count != 0)
                {
                    if (req.industry_specifics == null)
                        req.industry_specifics = new Dictionary<string, string>();
                    // Keys already present in industry_specifics are overwritten with the IIAS
                    // values.
                    iiasAmounts.IndustrySpecificParams.ForEach(param => req.industry_specifics[param.Key] = param.Value);
                }
            }

            mbase.outForProcessing = true;
            cC.Log("<---- S T E P ----> SUBMIT(BEG)");
            DeviceTransactionReply reply = SubmitTransaction(cfg, req, encryptedData);
            // Set after the gateway call returns, whether the reply is an approval, a decline or a
            // timeout.
            mbase.hasProcessed = true;
            cC.Log("<---- S T E P ----> SUBMIT(END)");
            reply.pindebit = pinDebit;
            // The status text comes from xactReplyToClient, which SubmitTransaction has just set.
            statusCallback(xactReplyToClient.response);

            // Codes 99 and 98 end the sale here, so the end-of-transaction step never runs for
            // them. Code 99 without required encryption carries on like any other reply.
            if (reply.responsecode != "0" && reply.responsecode != "1" && reply.responsecode != "2")
            {
                switch (reply.responsecode)
                {
                    case "99":
                        if (cfg.cfg_requireEncryption == "1")
                            return obbebex915DLLBase.obbebex915ErrorType.DEVICE_NOT_CONFIGURED_FOR_ENCRYPTION;
                        break;
                    case "98":
                        return obbebex915DLLBase.obbebex915ErrorType.DEVICE_NOT_CONFIGURED_WITH_DATAKEYS;
                }
            }

            // The finished reply and both callbacks go to cC.doEndOfTransaction with SUCCESS,
            // whatever the approval outcome.
            cC.doEndOfTransaction(cfg, req, reply, obbebex915DLLBase.obbebex915ErrorType.SUCCESS, string.Empty, replyCallback, statusCallback);
            return obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
        }

        /// <summary>
        /// Sends the S16 card-entry prompt. The field-separator-delimited flags select swipe,
        /// manual or both (3, 1 or 2) and whether to ask for CVV2. The reply is copied into the
        /// private card buffer and the public buffer is cleared, so card data does not stay in the
        /// shared buffer.
        /// </summary>
        private obbebex915DLLBase.obbebex915ErrorType SwipeKeyCardData(InternalDeviceTransactionConfig cfg)
        {
            obbebex915DLLBase.obbebex915ErrorType result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
            string response;
            int index = 0;
            string expiry = "";
            string cvv = "";
            string cardNumber = "";

            // The card flags are blanked before the prompt, so a failed or cancelled read leaves
            // no card data behind.
            mbase.track1Flag = "";
            mbase.track2Flag = "";
            mbase.track3Flag = "";
            mbase.manualEntryFlag = "";
            mbase.manualExpriryFalg = "";
            mbase.CVVFlag = "";

            // Example with swipe, manual and CVV2 all enabled: the command is "S160", FS, "0113",
            // FS, "1", FS, "0", FS, "999", where FS is byte 28.
            string command = "S16";
            command += "0";
            command += Convert.ToChar((byte)28);
            command += "0";
            command += "1";
            command += "1";
            // The mode digit falls to 2 whenever manual entry is off, including when swipe is off
            // as well.
            if ((cfg.cfg_swipeEnabled == "1" || cfg.cfg_swipeEnabled.ToLower() == "yes") && (cfg.cfg_manualEnabled == "1" || cfg.cfg_manualEnabled.ToLower() == "yes"))
                command += "3";
            else if (cfg.cfg_manualEnabled == "1" || cfg.cfg_manualEnabled.ToLower() == "yes")
                command += "1";
            else
                command += "2";
            command += Convert.ToChar((byte)28);
            if (cfg.cfg_cvv2prompt == "1" || cfg.cfg_cvv2prompt.ToLower() == "yes")
                command += "1";
            else
                command += "0";
            command += Convert.ToChar((byte)28);
            command += "0";
            command += Convert.ToChar((byte)28);
            command += "999";

            // The public count is zeroed before the send, so it counts only this prompt's reply.
            mglobals.bufferCountPublic = 0;
            cC.Log("==========>Customer: Swipe or Keyin Card<========");
            byte[] responseData;
            result = mbase.SendAndWaitForData(command, string.Empty, out responseData);
            // Cancel is checked before the send result, so a cancel during the prompt reports
            // CANCELLED even when the send itself succeeded.
            if (mbase.cancelled)
                return obbebex915DLLBase.obbebex915ErrorType.CANCELLED;
            if (result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                return result;

            if (sph.msgBufferPublic != null)
            {
                // Array.Resize creates the private buffer when it is null, and resizes it to the
                // public buffer's length otherwise, so the copy always fits.
                Array.Resize(ref sph.msgBufferPrivateCard, sph.msgBufferPublic.Length);
                Array.Copy(sph.msgBufferPublic, sph.msgBufferPrivateCard, sph.msgBufferPublic.Length);
                mglobals.bufferCountPrivateCard = mglobals.bufferCountPublic;
                Array.Clear(sph.msgBufferPublic, 0, sph.msgBufferPublic.Length);
            }
            mglobals.bufferCountPublic = 0;

            response = sph.BAtoStr(sph.msgBufferPrivateCard);
            // A reply that does not start with status "00" is a failure. The status and anything
            // from ETX onward are then removed.
            if (response.Substring(0, 2) != "00")
                return obbebex915DLLBase.obbebex915ErrorType.MESSAGE_FAILURE;

            int start = 0;
            int end = 0;
            response = response.Remove(0, 2);
            end = response.IndexOf("\u0003");
            // Example: "00" + FS + FS + ";1234567890123456=2512?" + ETX becomes FS + FS +
            // ";1234567890123456=2512?" after the status and ETX are removed.
            if (!(end < 0))
                response = response.Remove(end);

            // A reply of one character or less returns SUCCESS with every card flag empty.
            // SwipeTransaction then rejects it as a bad read.
            if (response.Length > 1)
            {
                string firstChar = response[0].ToString();
                // A reply starting with a digit is keyed entry, laid out as PAN, FS, expiry, FS.
                // CVV starts two characters after the second FS, one character past the separator.
                // Without both FS characters the result is UNSUCCESSFUL.
                if ("0123456789".Contains(firstChar))
                {
                    start = 0;
                    end = response.IndexOf("\u001C");
                    if (end < 0)
                        return obbebex915DLLBase.obbebex915ErrorType.UNSUCCESSFUL;
                    // start is 0 here, so end is the PAN length. Example: "1234567890123456" FS
                    // "2512" FS "0123" gives PAN "1234567890123456" and expiry "2512". The second
                    // FS sits at 21, so the CVV is read from 23 and comes out as "123".
                    cardNumber = response.Substring(start, end);
                    end++;
                    start = end;
                    end = response.IndexOf("\u001C", start);
                    if (end < 0)
                        return obbebex915DLLBase.obbebex915ErrorType.UNSUCCESSFUL;
                    int length = end - start;
                    expiry = response.Substring(start, length);
                    end++;
                    start = end;
                    start++;
                    if (start < response.Length)
                        cvv = response.Substring(start);
                    else
                        cvv = string.Empty;
                    mbase.manualEntryFlag = cardNumber;
                    mbase.manualExpriryFalg = expiry;
                    mbase.CVVFlag = cvv;
                }
                else
                {
                    // The length check above guarantees two characters. A reply that is neither a
                    // digit nor two FS characters returns SUCCESS with no card data.
                    string prefix = response.Substring(0, 2);
                    // A reply starting with two FS characters is a swipe. Track 2 is found from
                    // ';' and track 1 from '%', each up to and including the first '?'.
                    if (prefix == "\u001C\u001C")
                    {
                        index = response.IndexOf(";");
                        if (!(index < 0))
                        {
                            string track = response.Substring(index);
                            end = track.IndexOf("?");
                            // When the track has no '?', IndexOf gives -1 and the stored track is
                            // empty, so that track counts as absent.
                            mbase.track2Flag = track.Substring(0, end + 1);
                        }
                        index = response.IndexOf("%");
                        if (!(index < 0))
                        {
                            string track = response.Substring(index);
                            end = track.IndexOf("?");
                            mbase.track1Flag = track.Substring(0, end + 1);
                        }
                        // Only a swipe reply sets the swiped entry mode. Keyed replies leave
                        // posEntryMode to the caller.
                        mglobals.posEntryMode = mglobals.swipedMode;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A single enabled tender is chosen without prompting. Otherwise the customer picks from a
        /// form or menu. INVALID_PARAMETER (Correction) makes the caller prompt again.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType MSRPaymentType(InternalDeviceTransactionConfig cfg)
        {
            obbebex915DLLBase.obbebex915ErrorType result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
            // Each tender flag is 1 when configured as "yes" or "1", and 0 otherwise.
            int debit = cfg.cfg_PINdebit.ToLower() == "yes" || cfg.cfg_PINdebit == "1" ? 1 : 0;
            int credit = cfg.cfg_credit.ToLower() == "yes" || cfg.cfg_credit == "1" ? 1 : 0;
            int gift = cfg.cfg_gift.ToLower() == "yes" || cfg.cfg_gift == "1" ? 1 : 0;
            int loyalty = cfg.cfg_loyalty.ToLower() == "yes" || cfg.cfg_loyalty == "1" ? 1 : 0;

            // When exactly one tender is enabled, it is chosen without a prompt. With none
            // enabled, the prompt below runs with nothing to offer. On the menu device that leaves
            // cardType NONE, so only Cancel or Correction ends the loop.
            if (credit == 1 && debit == 0 && gift == 0 && loyalty == 0)
            {
                cardType = obbebex915DLLBase.obbebex915CardType.CREDIT;
                return obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
            }
            if (debit == 1 && credit == 0 && gift == 0 && loyalty == 0)
            {
                cardType = obbebex915DLLBase.obbebex915CardType.DEBIT;
                return obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
            }
            if (gift == 1 && credit == 0 && debit == 0 && loyalty == 0)
            {
                cardType = obbebex915DLLBase.obbebex915CardType.GIFT;
                return obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
            }
            if (loyalty == 1 && credit == 0 && debit == 0 && gift == 0)
            {
                cardType = obbebex915DLLBase.obbebex915CardType.LOYALTY;
                return obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
            }

            cC.Log("==========>Customer: Select payment type<========");
            if (dll.LIB_TYPE == "MX" && mbase.invokeFA)
            {
                mglobals.SwipeTapManualSent = false;
                // Only tenders that are not enabled are hidden. With all four enabled, the plain
                // form is shown.
                if (credit + debit + gift + loyalty < 4)
                {
                    // The hidden list grows by one slot per disabled tender. For example, with
                    // only credit and debit enabled it ends as {cdGift, cdLoyalty}, which is {"5",
                    // "6"}.
                    string[] hiddenButtons = new string[0];
                    int count = 0;
                    if (credit == 0)
                    {
                        Array.Resize(ref hiddenButtons, count + 1);
                        hiddenButtons[count++] = cdCredit;
                    }
                    if (debit == 0)
                    {
                        Array.Resize(ref hiddenButtons, count + 1);
                        hiddenButtons[count++] = cdDebit;
                    }
                    if (gift == 0)
                    {
                        Array.Resize(ref hiddenButtons, count + 1);
                        hiddenButtons[count++] = cdGift;
                    }
                    if (loyalty == 0)
                    {
                        Array.Resize(ref hiddenButtons, count + 1);
                        hiddenButtons[count++] = cdLoyalty;
                    }
                    result = mbase.DisplayFormHideButtons(mbase.xactFormData.creditDebitForm, hiddenButtons);
                }
                else
                {
                    result = mbase.DisplayForm(mbase.xactFormData.creditDebitForm);
                }
                if (result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                    return result;

                // No buffered button event means either a cancel or a timeout, and the cancel
                // callback wins when the cancel flag is set.
                byte[] data = mbase.GetBufferData();
                if (data == null)
                {
                    if (mbase.cancelled)
                        return mbase.obbebex915AppTransactionSendCancelCallback();
                    return mbase.RunTimeoutProcess();
                }

                object eventData = mbase.ParseEventData(data);
                obbebex915DLLBase.obbebex915ButtonEventStructure buttonEvent = (obbebex915DLLBase.obbebex915ButtonEventStructure)eventData;
                mglobals.bufferCountPublic = 0;
                // Cashback returns to 0 whenever the tender form is answered, so the later debit
                // cashback prompt starts from nothing.
                cashbackAmount = 0;

                // The Cancel button shows the cancelled form for 2 seconds and ejects the card
                // when EMV is enabled. It also sets cardType NONE, so the caller sees both the
                // cancel code and an empty tender.
                if (buttonEvent.controlID == cdCancel)
                {
                    result = mbase.DisplayForm(mbase.xactFormData.cancelledForm);
                    Thread.Sleep(2000);
                    if (cfg.cfg_emvEnabled.ToLower() == "yes" || cfg.cfg_emvEnabled == "1")
                        result = emv.RemoveCardEMV();
                    cardType = obbebex915DLLBase.obbebex915CardType.NONE;
                    return obbebex915DLLBase.obbebex915ErrorType.USER_CANCEL;
                }

                // An unrecognised control leaves cardType NONE while the method still returns
                // SUCCESS. SwipeTransaction then handles that as a cancel.
                if (buttonEvent.controlID == cdCredit)
                    cardType = obbebex915DLLBase.obbebex915CardType.CREDIT;
                else if (buttonEvent.controlID == cdDebit)
                    cardType = obbebex915DLLBase.obbebex915CardType.DEBIT;
                else if (buttonEvent.controlID == cdGift)
                    cardType = obbebex915DLLBase.obbebex915CardType.GIFT;
                else if (buttonEvent.controlID == cdLoyalty)
                    cardType = obbebex915DLLBase.obbebex915CardType.LOYALTY;
                else
                    cardType = obbebex915DLLBase.obbebex915CardType.NONE;
            }
            else if (mbase.invokeXPI)
            {
                string key = string.Empty;
                cardType = obbebex915DLLBase.obbebex915CardType.NONE;
                // Function keys are mapped as F1 loyalty, F2 credit, F3 debit and F4 gift.
                // Pressing a key for a tender that is not offered leaves cardType NONE and
                // redisplays the menu.
                do
                {
                    string loyaltyOption = loyalty == 1 ? "Rewards Card" : "";
                    string creditOption = credit == 1 ? "CREDIT" : "";
                    string debitOption = debit == 1 ? "DEBIT" : "";
                    string giftOption = gift == 1 ? "Gift Card" : "";
                    result = dll.obbebex915DisplayMenu("Please", "Select", loyaltyOption, creditOption, debitOption, giftOption, ref key);
                    if (result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                        return result;
                    switch (key)
                    {
                        case "F1":
                            if (loyaltyOption != "")
                                cardType = obbebex915DLLBase.obbebex915CardType.LOYALTY;
                            break;
                        case "F2":
                            if (creditOption != "")
                                cardType = obbebex915DLLBase.obbebex915CardType.CREDIT;
                            break;
                        case "F3":
                            if (debitOption != "")
                                cardType = obbebex915DLLBase.obbebex915CardType.DEBIT;
                            break;
                        case "F4":
                            if (giftOption != "")
                                cardType = obbebex915DLLBase.obbebex915CardType.GIFT;
                            break;
                        case "CANCELLED":
                            return obbebex915DLLBase.obbebex915ErrorType.USER_CANCEL;
                        case "CORRECTION":
                            return obbebex915DLLBase.obbebex915ErrorType.INVALID_PARAMETER;
                    }
                } while (cardType == obbebex915DLLBase.obbebex915CardType.NONE);
            }
            // When neither the MX form mode nor the XPI menu mode is active, no prompt is shown
            // and cardType keeps its value, which is NONE after a clear.
            return obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
        }

        /// <summary>
        /// Waits for the PIN keypad event on the private PIN buffer, after showing the PIN form on
        /// MX devices with forms enabled. Only the cancel control is acted on, and any other
        /// control returns SUCCESS.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType MSRGetPINEvent(InternalDeviceTransactionConfig cfg)
        {
            obbebex915DLLBase.obbebex915ErrorType result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
            cC.Log("==========>Customer: Enter PIN<========");
            if (dll.LIB_TYPE == "MX" && mbase.invokeFA)
            {
                result = mbase.DisplayForm(mbase.xactFormData.enterPINForm);
                if (result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                    return result;
            }

            byte[] data = mbase.GetBufferPrivatePINData();
            if (data == null)
            {
                if (mbase.cancelled)
                    return mbase.obbebex915AppTransactionSendCancelCallback();
                return mbase.RunTimeoutProcess();
            }

            object eventData = mbase.ParseEventData(data);
            obbebex915DLLBase.obbebex915KeypadEventStructure keypadEvent = (obbebex915DLLBase.obbebex915KeypadEventStructure)eventData;
            mglobals.bufferCountPublic = 0;
            if (keypadEvent.controlID == getpinCancel)
            {
                if (dll.LIB_TYPE == "MX" && mbase.invokeFA)
                {
                    result = mbase.DisplayForm(mbase.xactFormData.cancelledForm);
                    Thread.Sleep(2000);
                }
                else if (mbase.invokeXPI)
                {
                    dll.obbebex915DisplayMessage("", "", "USER CANCELLED");
                    Thread.Sleep(2000);
                }
                if (cfg.cfg_emvEnabled.ToLower() == "yes" || cfg.cfg_emvEnabled == "1")
                    result = emv.RemoveCardEMV();
                return obbebex915DLLBase.obbebex915ErrorType.USER_CANCEL;
            }
            return obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
        }

        /// <summary>
        /// Requests the PIN with the card's account number and then reads the reply already waiting
        /// in the private PIN buffer. PrepPrivatePINData runs first, so the reply read is the one
        /// for this request.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType MSRGetPIN73(string acctNum)
        {
            obbebex915DLLBase.obbebex915ErrorType result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
            cC.Log("==========>Customer: Enter PIN<========");
            mbase.PrepPrivatePINData();
            result = mbase.ExtendedPINData(acctNum);
            if (result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                return result;

            byte[] data = mbase.GetExistingBufferPrivatePINData();
            if (data == null)
            {
                if (mbase.cancelled)
                    return mbase.obbebex915AppTransactionSendCancelCallback();
                // The timeout process runs for its side effects only. Its result is replaced by
                // NO_USER_INPUT, so callers always see that code on a timeout.
                result = mbase.RunTimeoutProcess();
                return obbebex915DLLBase.obbebex915ErrorType.NO_USER_INPUT;
            }
            // A one-byte reply of 0x04 means the customer cancelled. A reply of six bytes or fewer
            // cannot hold a PIN block and is treated as an encryption error.
            if (data.GetUpperBound(0) == 0 && data[0] == 4)
            {
                if (dll.LIB_TYPE == "MX" && mbase.invokeFA)
                    result = mbase.DisplayForm(mbase.xactFormData.cancelledForm);
                else
                    dll.obbebex915DisplayMessage("Transaction", "Cancelled");
                Thread.Sleep(3000);
                return obbebex915DLLBase.obbebex915ErrorType.USER_CANCEL;
            }
            if (!(data.GetUpperBound(0) > 5))
            {
                dll.obbebex915DisplayMessage("Pinpad", "Encryption", "Error");
                Thread.Sleep(3000);
                return obbebex915DLLBase.obbebex915ErrorType.MESSAGE_FAILURE;
            }
            return obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
        }

        /// <summary>
        /// Asks a debit customer for cashback and adds the chosen amount to req.amount. MX devices
        /// with forms use a yes/no form and then an amount form. XPI text devices use an amount
        /// prompt whose reply is read as a status code plus cents. PrepBufferData runs first, so
        /// the reply read later belongs to this prompt.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType MSRGetCashback(InternalDeviceTransactionConfig cfg, DeviceTransactionRequest req)
        {
            obbebex915DLLBase.obbebex915ErrorType result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
            mbase.PrepBufferData();
            cC.Log("==========>Customer: Select cashback<========");
            if (dll.LIB_TYPE == "MX" && mbase.invokeFA)
            {
                result = mbase.DisplayForm(mbase.xactFormData.cashBackForm);
            }
            else if (mbase.invokeXPI)
            {
                double amount;
                // An amount that does not parse is shown as 0.00. For example, amount "25" is
                // shown as "25.00" in the prompt.
                if (!double.TryParse(req.amount, out amount))
                    amount = 0d;
                result = sph.SendAndWait("S210" + amount.ToString("0.00") + "<FS>010<FS>", string.Empty);
            }
            // When no prompt mode is active, result stays SUCCESS and the code goes on to read
            // whatever the buffer holds.
            if (result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                return result;

            byte[] data = mbase.GetExistingBufferData();
            if (data == null)
            {
                if (mbase.cancelled)
                    return mbase.obbebex915AppTransactionSendCancelCallback();
                return mbase.RunTimeoutProcess();
            }

            // Text devices return "00" FS cents FS. The cents are padded to at least three digits
            // and given a point before the last two, then added to req.amount. For example, "500"
            // becomes 5.00. cashbackAmount keeps only whole dollars.
            if (dll.LIB_TYPE == "VX" || dll.LIB_TYPE == "P" || dll.LIB_TYPE == "MX" && !mbase.invokeFA)
            {
                string response = Encoding.UTF8.GetString(data);
                int start = 0;
                int end = 0;
                switch (response.Substring(0, 2))
                {
                    case "00":
                        start = response.IndexOf("\u001C");
                        if (!(start < 0))
                        {
                            start++;
                            end = response.IndexOf("\u001C", start);
                            if (!(end < 0))
                            {
                                // Example: "00" FS "2050" FS gives "2050", which becomes "20.50"
                                // and cashback 20.50. The last three characters are then removed,
                                // leaving req_cashback "20" and cashbackAmount 20. A req.amount of
                                // 25.00 becomes "45.50". A "00" reply without both FS characters
                                // still returns SUCCESS with the amount unchanged.
                                trans.req_cashback = response.Substring(start, end - start);
                                trans.req_cashback = trans.req_cashback.PadRight(3, '0');
                                trans.req_cashback = trans.req_cashback.Insert(req_cashback.Length - 2, ".");
                                double cashback = double.Parse(trans.req_cashback);
                                trans.req_cashback = trans.req_cashback.Remove(trans.req_cashback.Length - 3);
                                trans.cashbackAmount = int.Parse(trans.req_cashback);
                                double total = double.Parse(req.amount) + cashback;
                                req.amount = total.ToString("0.00");
                            }
                        }
                        return obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
                    case "01":
                        return obbebex915DLLBase.obbebex915ErrorType.UNSUCCESSFUL;
                    case "02":
                        return obbebex915DLLBase.obbebex915ErrorType.TIMEOUT_OCCURRED;
                    case "03":
                        return obbebex915DLLBase.obbebex915ErrorType.USER_CANCEL;
                    case "04":
                        return obbebex915DLLBase.obbebex915ErrorType.INVALID_PARAMETER;
                    default:
                        return obbebex915DLLBase.obbebex915ErrorType.MESSAGE_FAILURE;
                }
            }

            object eventData = mbase.ParseEventData(data);
            obbebex915DLLBase.obbebex915ButtonEventStructure buttonEvent = (obbebex915DLLBase.obbebex915ButtonEventStructure)eventData;
            // Cancel on the yes/no form shows the cancelled message for 2 seconds and ejects the
            // card when EMV is enabled.
            if (buttonEvent.controlID == cbynCancel)
            {
                if (dll.LIB_TYPE == "MX" && mbase.invokeFA)
                {
                    result = mbase.DisplayForm(mbase.xactFormData.cancelledForm);
                    Thread.Sleep(2000);
                }
                else if (mbase.invokeXPI)
                {
                    dll.obbebex915DisplayMessage("", "", "USER CANCELLED");
                    Thread.Sleep(2000);
                }
                if (cfg.cfg_emvEnabled.ToLower() == "yes" || cfg.cfg_emvEnabled == "1")
                    result = emv.RemoveCardEMV();
                return obbebex915DLLBase.obbebex915ErrorType.USER_CANCEL;
            }

            if (buttonEvent.controlID == cbynYes)
            {
                cC.Log("==========>Customer: Cashback amount<========");
                if (dll.LIB_TYPE == "MX" && mbase.invokeFA)
                {
                    result = mbase.DisplayForm(mbase.xactFormData.cashbackAmountForm);
                    if (result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                        return result;
                }

                // GetBufferData waits for the amount form's button event. This is a separate read
                // from the yes/no answer above.
                data = mbase.GetBufferData();
                if (data == null)
                {
                    if (mbase.cancelled)
                        return mbase.obbebex915AppTransactionSendCancelCallback();
                    return mbase.RunTimeoutProcess();
                }

                eventData = mbase.ParseEventData(data);
                buttonEvent = (obbebex915DLLBase.obbebex915ButtonEventStructure)eventData;
                mglobals.bufferCountPublic = 0;
                // The private EMV count is zeroed along with the public one, so any EMV bytes left
                // in that buffer are not treated as pending.
                mglobals.bufferCountPrivateEMV = 0;
                if (buttonEvent.controlID == cbamtCancel)
                {
                    if (dll.LIB_TYPE == "MX" && mbase.invokeFA)
                    {
                        result = mbase.DisplayForm(mbase.xactFormData.cancelledForm);
                        Thread.Sleep(2000);
                    }
                    else if (mbase.invokeXPI)
                    {
                        dll.obbebex915DisplayMessage("", "", "USER CANCELLED");
                        Thread.Sleep(2000);
                    }
                    if (cfg.cfg_emvEnabled.ToLower() == "yes" || cfg.cfg_emvEnabled == "1")
                        result = emv.RemoveCardEMV();
                    return obbebex915DLLBase.obbebex915ErrorType.USER_CANCEL;
                }

                // Control 99 stands for 100.00. Other button IDs are read as the dollar amount,
                // and a non-numeric ID leaves 0.
                if (buttonEvent.controlID == cbamtHundred)
                {
                    trans.req_cashback = "100.00";
                    trans.cashbackAmount = 100;
                }
                else
                {
                    // int.TryParse writes straight into the field, so a non-numeric control ID
                    // leaves it 0. Example: control "20" with req.amount 25.00 gives
                    // cashbackAmount 20 and req.amount "45.00".
                    int.TryParse(buttonEvent.controlID, out trans.cashbackAmount);
                }
                // req.amount now includes cashback here; SubmitTransaction sends it as the gateway
                // amount.
                req.amount = (double.Parse(req.amount) + trans.cashbackAmount).ToString("0.00");
                cC.Log("==========>Customer: Cash back request $" + cashbackAmount.ToString() + "<========");
            }
            else
            {
                // Choosing No clears both cashback fields, so SubmitTransaction sends cashback
                // "0.00".
                trans.req_cashback = "0";
                trans.cashbackAmount = 0;
            }
            return obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
        }

        /// <summary>
        /// Asks the customer to confirm the total. MX devices with forms use a yes/no form with the
        /// total filled in. Other devices use the amount prompt and map its status code. A
        /// double.Parse failure on req.amount throws before any prompt.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType MSRAcceptTotal(double subAmount, InternalDeviceTransactionConfig cfg, DeviceTransactionRequest req)
        {
            obbebex915DLLBase.obbebex915ErrorType result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
            double amount = double.Parse(req.amount);
            cC.Log("==========>Customer: Accept total<========");
            mglobals.SwipeTapManualSent = false;
            byte[] data;
            object eventData;

            if (dll.LIB_TYPE == "MX" && mbase.invokeFA)
            {
                mbase.PrepBufferData();
                result = mbase.RequestInitForm(mbase.xactFormData.totalAmountForm, "1");
                data = mbase.GetExistingBufferData();
                mbase.PrepBufferData();
                // "C2" formats with the current culture's currency symbol. For example, 12.5
                // becomes "Total: $12.50" under a US English culture.
                string totalText = "Total: " + subAmount.ToString("C2");
                // The total field is filled between the form init and show steps. Each step's
                // reply is drained first so the button event read later is the customer's answer.
                result = sph.SendAndWait("XSPV", Convert.ToChar((byte)28).ToString() + "3" + Convert.ToChar((byte)28).ToString() + trans.totynTotalCaption + Convert.ToChar((byte)28).ToString() + trans.totynTotalType + Convert.ToChar((byte)28).ToString() + totalText);
                data = mbase.GetExistingBufferData();
                mbase.PrepBufferData();
                result = mbase.RequestShowForm("1");
                if (result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                    return result;
                data = mbase.GetExistingBufferData();
                data = mbase.GetBufferData();
                if (data == null)
                {
                    if (mbase.cancelled)
                        return mbase.obbebex915AppTransactionSendCancelCallback();
                    return mbase.RunTimeoutProcess();
                }

                eventData = mbase.ParseEventData(data);
                if (eventData == null)
                {
                    if (mbase.cancelled)
                        return mbase.obbebex915AppTransactionSendCancelCallback();
                    return obbebex915DLLBase.obbebex915ErrorType.MESSAGE_FAILURE;
                }

                obbebex915DLLBase.obbebex915ButtonEventStructure buttonEvent = (obbebex915DLLBase.obbebex915ButtonEventStructure)eventData;
                // Only the No button cancels. Any other button, including an unrecognised one,
                // falls through to SUCCESS.
                if (buttonEvent.controlID == totynNo)
                {
                    if (dll.LIB_TYPE == "MX" && mbase.invokeFA)
                    {
                        result = mbase.DisplayForm(mbase.xactFormData.cancelledForm);
                        Thread.Sleep(3000);
                    }
                    else if (mbase.invokeXPI)
                    {
                        dll.obbebex915DisplayMessage("", "", "USER CANCELLED");
                        Thread.Sleep(2000);
                    }
                    if (cfg.cfg_emvEnabled.ToLower() == "yes" || cfg.cfg_emvEnabled == "1")
                        result = emv.RemoveCardEMV();
                    return obbebex915DLLBase.obbebex915ErrorType.USER_CANCEL;
                }
                cC.Log("==========>Customer: Please wait<========");
            }
            else
            {
                // Amount prompt with flag "000" asks only for confirmation. Its reply status codes
                // "00" to "04" map the same way as in cashback.
                result = sph.SendAndWait("S210" + amount.ToString("0.00") + "<FS>000<FS>", string.Empty);
                if (result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                    return result;

                data = mbase.GetBufferData();
                if (data == null)
                {
                    if (mbase.cancelled)
                        return mbase.obbebex915AppTransactionSendCancelCallback();
                    return mbase.RunTimeoutProcess();
                }

                eventData = mbase.ParseEventData(data);
                // Only the VX, P and MX library types read the text status code. Other library
                // types return the result of the send, which was SUCCESS to reach this point.
                if (dll.LIB_TYPE == "VX" || dll.LIB_TYPE == "P" || dll.LIB_TYPE == "MX" && !mbase.invokeFA)
                {
                    string response = Encoding.UTF8.GetString(data);
                    switch (response.Substring(0, 2))
                    {
                        case "00":
                            return obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
                        case "01":
                            return obbebex915DLLBase.obbebex915ErrorType.UNSUCCESSFUL;
                        case "02":
                            return obbebex915DLLBase.obbebex915ErrorType.TIMEOUT_OCCURRED;
                        case "03":
                            return obbebex915DLLBase.obbebex915ErrorType.USER_CANCEL;
                        case "04":
                            return obbebex915DLLBase.obbebex915ErrorType.INVALID_PARAMETER;
                        default:
                            return obbebex915DLLBase.obbebex915ErrorType.MESSAGE_FAILURE;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Converts the two characters at index to a byte. The first character is the high nibble
        /// and the second the low nibble, so "A5" gives 165. The characters ':' through '@' and any
        /// unlisted character count as 0. The method reads two characters, so index+1 must be in
        /// range.
        /// </summary>
        internal byte AsciiHexToBinary(string input, int index)
        {
            byte value = 0;
            // The first pass adds 16 times the digit value and the second adds the digit value.
            // For example, "3F" gives 48 + 15 = 63. The largest sum is 240 + 15 = 255, so the byte
            // never wraps.
            for (int digit = 0; digit < 2; digit++)
            {
                switch (input[index++])
                {
                    case '0':
                        break;
                    case '1':
                        if (digit == 1) value++; else value += 16;
                        break;
                    case '2':
                        if (digit == 1) value += 2; else value += 32;
                        break;
                    case '3':
                        if (digit == 1) value += 3; else value += 48;
                        break;
                    case '4':
                        if (digit == 1) value += 4; else value += 64;
                        break;
                    case '5':
                        if (digit == 1) value += 5; else value += 80;
                        break;
                    case '6':
                        if (digit == 1) value += 6; else value += 96;
                        break;
                    case '7':
                        if (digit == 1) value += 7; else value += 112;
                        break;
                    case '8':
                        if (digit == 1) value += 8; else value += 128;
                        break;
                    case '9':
                        if (digit == 1) value += 9; else value += 144;
                        break;
                    case 'A':
                    case 'a':
                        if (digit == 1) value += 10; else value += 160;
                        break;
                    case 'B':
                    case 'b':
                        if (digit == 1) value += 11; else value += 176;
                        break;
                    case 'C':
                    case 'c':
                        if (digit == 1) value += 12; else value += 192;
                        break;
                    case 'D':
                    case 'd':
                        if (digit == 1) value += 13; else value += 208;
                        break;
                    case 'E':
                    case 'e':
                        if (digit == 1) value += 14; else value += 224;
                        break;
                    case 'F':
                    case 'f':
                        if (digit == 1) value += 15; else value += 240;
                        break;
                    case ':':
                        break;
                    case ';':
                        break;
                    case '<':
                        break;
                    case '=':
                        break;
                    case '>':
                        break;
                    case '?':
                        break;
                    case '@':
                        break;
                }
            }
            return value;
        }

        /// <summary>
        /// Decodes a hex string two characters at a time. With an odd length, the last pass reads
        /// past the end and throws.
        /// </summary>
        internal byte[] StrToBinary(string input)
        {
            int count = 0;
            // Each output byte takes two input characters. For example, "8A02" becomes {0x8A,
            // 0x02}.
            byte[] output = new byte[input.Length / 2];
            for (int index = 0; index < input.Length; index += 2)
            {
                output[count++] = trans.AsciiHexToBinary(input, index);
            }
            return output;
        }

        /// <summary>
        /// Builds the gateway request, sends it with the configured message timeout and converts
        /// the gateway reply. It records the sent request, the raw reply, the client reply and the
        /// approval flag in fields. For contact chip reads it also loads the EMV reply tags into
        /// the device buffers. The early validation returns produce code 2 replies without
        /// contacting the gateway and without touching xactReplyToClient.
        /// </summary>
        internal DeviceTransactionReply SubmitTransaction(InternalDeviceTransactionConfig cfg, DeviceTransactionRequest req, EMV.EncryptedDataType encryptedCardData)
        {
            // Cleared first, so an early return leaves no request from an earlier call.
            trans.lastTransactionRequest = null;
            trans.extraEMVTags = string.Empty;
            cC.Log("Executing <SubmitTransaction>. Transaction type: " + req.transtype.ToUpper());

            decimal amount;
            decimal.TryParse(req.amount, out amount);
            // Only SALE and AUTH amounts are checked again here. For example, SALE with amount "0"
            // or "abc" returns Invalid Amount, while AUTH with "0" proceeds.
            if (req.transtype.ToUpper() == "SALE" || req.transtype.ToUpper() == "AUTH")
            {
                if (amount <= 0m && (req.transtype.ToUpper() == "SALE" || req.transtype.ToUpper() == "CREDIT" || req.transtype.ToUpper() == "VOID") || amount < 0m && req.transtype.ToUpper() == "AUTH")
                    return new DeviceTransactionReply { response = "Error", responsecode = "2", description = "Invalid Amount" };
            }

            if (!mbase.isInitialized)
                return new DeviceTransactionReply { response = "Error", responsecode = "2", description = "Initialization Error" };

            cC.Log("STEP");
            // The request is copied field by field from the client request through a dictionary.
            // The device and reader fields set below then override what the client sent.
            TaldeTo.Transact.ProcessTransactionRequest request = (TaldeTo.Transact.ProcessTransactionRequest)Converters.FromDictionaryToObject(Converters.FromObjectToDictionary(req), new TaldeTo.Transact.ProcessTransactionRequest());
            // When the username equals the client id and no clerk is named, the clerk is recorded
            // as ADMIN.
            if (request.username == request.clientid.ToString() && string.IsNullOrWhiteSpace(request.clerkname))
                request.clerkname = "ADMIN";
            request.devicemake = "IxdaRa";
            // Device make, model, serial number and kernel version come from the device info,
            // overriding any values copied from the client request.
            request.devicemodel = mbase.deviceInfo.deviceModel;
            request.deviceserialno = mbase.deviceInfo.SerialNumber;
            request.emvkernel = mbase.deviceInfo.EMVKernelVersion;
            request.readerpresent = "yes";
            request.chipreaderpresent = "yes";
            request.pinpadpresent = "yes";
            // The contactless flag follows configuration only: "no" when the contactless mode is
            // "none", and "yes" otherwise.
            request.contactlessreader = cfg.cfg_contactlessMode.ToLower() == "none" ? "no" : "yes";
            // cashbackAmount holds whole dollars, so 40 becomes "40.00". After the clear at the
            // start of a transaction it is 0, which is sent as "0.00".
            request.cashback = cashbackAmount.ToString("0.00");
            // The version is always sent with an "E" suffix. It is appended only once.
            if (!request.version.ToUpper().Contains("E"))
                request.version += "E";
            // For CREDIT, VOID and FORCE, gateid is assigned explicitly from the client request.
            if (req.transtype.ToUpper() == "CREDIT" || req.transtype.ToUpper() == "VOID" || req.transtype.ToUpper() == "FORCE")
                request.gateid = req.gateid;
            // The gateway amount includes cashback, which the cashback prompt already added to
            // req.amount. For example, 20.00 with cashbackAmount 40 is sent as "60.00".
            request.amount = amount.ToString("F2");
            // postype is assigned explicitly from the client request.
            request.postype = req.postype;

            // FallbackMSR is changed according to the first six digits. BINs in the listed 51-55
            // and 2221-2720 ranges drop to an empty emvmode. BINs in the listed ranges are sent as
            // "FallbackDiscover". Any other BIN keeps the request's emvmode as it came. int.Parse
            // needs first6 to hold six digits at this point.
            if (!string.IsNullOrEmpty(req.emvmode) && req.emvmode.Equals("FallbackMSR", StringComparison.InvariantCultureIgnoreCase))
            {
                // Example: first6 "545454" falls in the first list, so emvmode becomes empty.
                // "601120" falls in the second list and becomes "FallbackDiscover". "123456"
                // matches neither list and stays "FallbackMSR".
                int bin = int.Parse(first6);
                List<Tuple<int, int>> mastercardRanges = new List<Tuple<int, int>>();
                mastercardRanges.Add(new Tuple<int, int>(510000, 559999));
                mastercardRanges.Add(new Tuple<int, int>(222100, 272099));
                if (mastercardRanges.Any(range => bin >= range.Item1 && bin <= range.Item2))
                {
                    // Both request and req are assigned, so the client request object carries the
                    // changed mode after the call.
                    request.emvmode = req.emvmode = "";
                }
                else
                {
                    List<Tuple<int, int>> discoverRanges = new List<Tuple<int, int>>();
                    discoverRanges.Add(new Tuple<int, int>(300000, 305999));
                    discoverRanges.Add(new Tuple<int, int>(309500, 309599));
                    discoverRanges.Add(new Tuple<int, int>(352800, 358999));
                    discoverRanges.Add(new Tuple<int, int>(360000, 369999));
                    discoverRanges.Add(new Tuple<int, int>(380000, 399999));
                    discoverRanges.Add(new Tuple<int, int>(601100, 601103));
                    discoverRanges.Add(new Tuple<int, int>(601104, 601104));
                    discoverRanges.Add(new Tuple<int, int>(601105, 601109));
                    discoverRanges.Add(new Tuple<int, int>(601120, 601149));
                    discoverRanges.Add(new Tuple<int, int>(601174, 601174));
                    discoverRanges.Add(new Tuple<int, int>(601177, 601179));
                    discoverRanges.Add(new Tuple<int, int>(601186, 601199));
                    discoverRanges.Add(new Tuple<int, int>(622126, 622925));
                    discoverRanges.Add(new Tuple<int, int>(624000, 626999));
                    discoverRanges.Add(new Tuple<int, int>(628200, 628899));
                    discoverRanges.Add(new Tuple<int, int>(644000, 650599));
                    discoverRanges.Add(new Tuple<int, int>(650600, 650600));
                    discoverRanges.Add(new Tuple<int, int>(650601, 650609));
                    discoverRanges.Add(new Tuple<int, int>(650610, 650610));
                    discoverRanges.Add(new Tuple<int, int>(650611, 659999));
                    if (discoverRanges.Any(range => bin >= range.Item1 && bin <= range.Item2))
                        request.emvmode = req.emvmode = "FallbackDiscover";
                }
            }
            else
            {
                // Any mode other than FallbackMSR, including empty, is sent exactly as the client
                // gave it.
                request.emvmode = req.emvmode;
            }

            // Swiped and contactless entry send the stored raw tracks as they are. Manual entry
            // sends the card number and expiry instead. Every other mode rebuilds the tracks from
            // reader bytes with fresh sentinels.
            if (mglobals.posEntryMode == mglobals.swipedMode || mglobals.posEntryMode == mglobals.contactlessMode || mglobals.posEntryMode == mglobals.contactlessMSDMode)
            {
                // The tracks are joined with their own start and end sentinels still in place,
                // track 1 before track 2 before track 3.
                request.trackdata = string.Empty;
                if (mbase.track1Flag != string.Empty)
                    request.trackdata += mbase.track1Flag;
                if (mbase.track2Flag != string.Empty)
                    request.trackdata += mbase.track2Flag;
                if (mbase.track3Flag != string.Empty)
                    request.trackdata += mbase.track3Flag;
            }
            else if (mglobals.posEntryMode == mglobals.manualMode)
            {
                // Keyed entry sends no track data, and first6 is refreshed from the typed number
                // when it has more than six digits.
                request.cardnumber = mbase.manualEntryFlag;
                if (request.cardnumber.Length > 6)
                    first6 = request.cardnumber.Substring(0, 6);
                // The manual expiry is stored as YYMM, so the month is characters 2-3 and the year
                // is 0-1. For example, "2708" gives month 08 and year 27.
                request.expmonth = mbase.manualExpriryFalg.Substring(2, 2);
                request.expyear = mbase.manualExpriryFalg.Substring(0, 2);
                if (mbase.CVVFlag != "")
                    request.cvv2 = mbase.CVVFlag;
            }
            else if (mglobals.posEntryMode != mglobals.manualMode)
            {
                // Example: T2 ";1234567890123456=2512?" loses its sentinels and is rebuilt as
                // ";1234567890123456=2512?", which sets first6 to "123456". Track 1 sets first6
                // from index 1, past its format character, only while first6 is empty. Track 2
                // replaces first6 whenever its data is longer than six characters.
                string track1 = mbase.ParseCardBytes("T1");
                track1 = track1.Replace("%", string.Empty);
                track1 = track1.Replace("?", string.Empty);
                string track2 = mbase.ParseCardBytes("T2");
                track2 = track2.Replace(";", string.Empty);
                track2 = track2.Replace("?", string.Empty);
                string track3 = mbase.ParseCardBytes("T3");
                track3 = track3.Replace("%", string.Empty);
                track3 = track3.Replace("?", string.Empty);
                request.trackdata = string.Empty;
                if (track1 != string.Empty)
                {
                    request.trackdata = request.trackdata + "%" + track1 + "?";
                    if (trans.first6 == "" && track1.Length > 7)
                        trans.first6 = track1.Substring(1, 6);
                }
                if (track2 != string.Empty)
                {
                    request.trackdata = request.trackdata + ";" + track2 + "?";
                    if (track2.Length > 6)
                        trans.first6 = track2.Substring(0, 6);
                }
                if (track3 != string.Empty)
                {
                    // Track 3 is rebuilt with a "B" start character rather than "%" or ";".
                    request.trackdata = request.trackdata + "B" + track3 + "?";
                }
            }

            cC.Log("STEP");
            // MX devices with forms and encryptType "0" take the PIN from the keypad event path.
            // All others use the extended PIN reply.
            request.pinblockdata = dll.LIB_TYPE == "MX" && mbase.invokeFA && mbase.obbebex915hardwareCfg.encryptType == "0" ? mbase.ParsePINBytesEvent() : mbase.ParsePINBytes73();

            // The contactless chip mode adds the C31 tags. Contactless MSD sends no EMV tags from
            // this step. Both take the KSN and PIN block from the globals.
            if (mglobals.posEntryMode == mglobals.contactlessMode || mglobals.posEntryMode == mglobals.contactlessMSDMode)
            {
                if (mglobals.posEntryMode == mglobals.contactlessMode)
                    request.emvtags = emv.GetC31Tags();
                request.contactless = "YES";
                request.ksn = mglobals.KSN;
                request.pinblock = mglobals.PINBlock;
            }
            else if (mglobals.posEntryMode == mglobals.contactMode)
            {
                // Contact chip reads send the C36 tags from the stored array. The KSN and PIN
                // block come from the globals only when no PIN data was parsed.
                request.emvtags = emv.GetC36TagsFromArray();
                request.contactless = string.Empty;
                if (string.IsNullOrEmpty(request.pinblockdata))
                {
                    request.ksn = mglobals.KSN;
                    request.pinblock = mglobals.PINBlock;
                }
                else
                {
                    // pinblockdata carries the KSN followed by a 16-character PIN block.
                    // Everything before the last 16 characters is the KSN. It is prefixed with
                    // "FFFF" and cut to its last 20 characters. When the data is 16 characters or
                    // shorter, ksnLength is forced to 1 so the substrings stay in range.
                    int ksnLength = request.pinblockdata.Length - 16;
                    if (!(ksnLength > 0))
                        ksnLength = 1;
                    // Example: 26 characters of PIN data give ksnLength 10, so the KSN is "FFFF"
                    // plus those 10 characters (14 in all, so it is not cut) and the PIN block is
                    // the last 16 characters.
                    request.ksn = "FFFF" + request.pinblockdata.Substring(0, ksnLength);
                    if (request.ksn.Length > 20)
                    {
                        int length = request.ksn.Length;
                        request.ksn = request.ksn.Substring(length - 20, 20);
                    }
                    request.pinblock = request.pinblockdata.Substring(ksnLength, 16);
                    request.pinblockdata = "";
                }
            }

            bool hasSerialTag = false;
            // The loop stops one entry short of EMVTagArrayLength, so the last stored tag is never
            // checked for 9F1E.
            for (int index = 0; index < mglobals.EMVTagArrayLength - 1; index++)
            {
                if (mglobals.EMVTagArray[index].TAGID == "9F1E" && mglobals.EMVTagArray[index].TagValue != "")
                {
                    hasSerialTag = true;
                    break;
                }
            }
            // When no serial tag exists and EMV tags are being sent, 9F1E is appended with length
            // 8. Its value is the device serial, padded with '0' to eight characters, with each
            // character written as its hex character code. For example, '1' becomes "31".
            if (!hasSerialTag && request.emvtags != "")
            {
                // Example: serial "123" is padded to "12300000" and appended as "9F1E08" followed
                // by "3132333030303030".
                string serial = (mbase.deviceInfo.SerialNumber + "00000000").Substring(0, 8);
                request.emvtags += "9F1E08";
                foreach (char character in serial)
                    request.emvtags += Convert.ToInt32(character).ToString("X");
            }

            // Encrypted track data replaces every clear card field, so the request carries only
            // the "VSD=" blob.
            if (encryptedCardData != null)
            {
                // Tags returned by encryption are appended to the request's EMV tags and also kept
                // in extraEMVTags. A null on either side starts from an empty string.
                if (encryptedCardData.Tags != null)
                {
                    if (trans.extraEMVTags == null)
                        trans.extraEMVTags = string.Empty;
                    trans.extraEMVTags += encryptedCardData.Tags;
                    if (request.emvtags == null)
                        request.emvtags = string.Empty;
                    request.emvtags += encryptedCardData.Tags;
                }
                if (encryptedCardData.TrackData != null)
                {
                    request.trackdata = "VSD=" + encryptedCardData.TrackData;
                    request.cardnumber = "";
                    request.expmonth = "";
                    request.expyear = "";
                    request.cvv2 = "";
                }
            }

            // Debug mode, URLs and proxy settings are copied to the gateway client on every
            // submission, so changes on the message base apply to the next transaction.
            transact.debug = mbase.debug;
            transact.transURL = mbase.transURL;
            transact.statsURL = mbase.statsURL;
            transact.UsePreconfigProxy = mbase.UsePreconfigProxy;
            transact.Proxy = mbase.Proxy;
            cC.Log("Transaction sent online");
            // Gift tender is the only one that forces a card type in the request.
            if (trans.cardType == obbebex915DLLBase.obbebex915CardType.GIFT)
                request.cardtype = "GC";

            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            System.Reflection.AssemblyName assemblyName = new System.Reflection.AssemblyName(assembly.FullName);
            request.dllversion = assembly.ManifestModule.Name + "=" + assemblyName.Version.ToString(4);
            // Stored before sending, so the request stays available even when the gateway returns
            // nothing.
            lastTransactionRequest = request;

            cC.Log("STEP ProcessTransaction() BEG");
            // transReply keeps the raw reply for the EMV tag handling below. The tag branches
            // append to its emvreplytags in place.
            transReply = transact.ProcessTransaction(request, mbase.obbebex915DLLCfg.messageTimeoutSeconds);
            cC.Log("STEP ProcessTransaction() END");

            // A null gateway reply is turned into a "Payment Timeout" error. That error is also
            // written to xactReplyToClient, so callers that read it see the failure.
            if (transReply == null)
            {
                cC.Log("Error. No response from the server, received null.");
                DeviceTransactionReply timeoutReply = new DeviceTransactionReply { response = "Error", responsecode = "2", description = "Payment Timeout" };
                trans.xactReplyToClient.response = timeoutReply.response;
                trans.xactReplyToClient.responsecode = timeoutReply.responsecode;
                trans.xactReplyToClient.description = timeoutReply.description;
                cC.Log("Out of function");
                return timeoutReply;
            }

            // first6 comes from this instance's field, set while reading tracks, and not from the
            // gateway reply. The other fields copy the gateway reply one to one.
            DeviceTransactionReply reply = new DeviceTransactionReply
            {
                response = transReply.response,
                responsecode = transReply.responsecode,
                description = transReply.description,
                responseurl = transReply.responseurl,
                approved = transReply.approved,
                authcode = transReply.authcode,
                cvv2reply = transReply.cvv2reply,
                avsreply = transReply.avsreply,
                gateid = transReply.gateid,
                bankid = transReply.bankid,
                corporatecardindicator = transReply.corporatecardindicator,
                invoiceno = transReply.invoiceno,
                firstname = transReply.firstname,
                lastname = transReply.lastname,
                cardtype = transReply.cardtype,
                first6 = first6,
                last4 = transReply.last4,
                expmonth = transReply.expmonth,
                expyear = transReply.expyear,
                processor_token = transReply.processor_token,
                approvedhsaamt = transReply.approvedhsaamt,
                approvedamt = transReply.approvedamt,
                bal = transReply.bal,
                tip = transReply.tip
            };

            // When a cashback reply is partially approved, cashback is reduced first. For example,
            // requested 60.00 with cashback 40.00 and approved 30.00 gives a purchase of 20.00, so
            // reported cashback becomes 10.00. Approved at or below 20.00 gives 0.00.
            if (!string.IsNullOrEmpty(reply.cashback))
            {
                if (string.IsNullOrEmpty(reply.approvedamt))
                {
                    reply.cashback = request.cashback;
                }
                else
                {
                    decimal approvedAmount;
                    decimal requestedAmount;
                    decimal.TryParse(reply.approvedamt, out approvedAmount);
                    decimal.TryParse(request.amount, out requestedAmount);
                    if (approvedAmount == requestedAmount)
                    {
                        reply.cashback = request.cashback;
                    }
                    else
                    {
                        decimal cashback;
                        decimal.TryParse(reply.cashback, out cashback);
                        if (approvedAmount <= requestedAmount - cashback)
                        {
                            reply.cashback = "0.00";
                        }
                        else
                        {
                            decimal purchaseAmount = requestedAmount - cashback;
                            reply.cashback = (approvedAmount - purchaseAmount).ToString("0.00");
                        }
                    }
                }
            }

            // Both fallback modes report "Fallback Swipe" and leave keyed unset. Only the other
            // branch sets keyed.
            if (request.emvmode.ToLower() == "fallbackmsr" || request.emvmode.ToLower() == "fallbacktech")
            {
                cC.Log("Fallback Swipe");
                reply.entrymode = "Fallback Swipe";
            }
            else
            {
                reply.keyed = "No";
                // Only "01" marks the reply as keyed. Any code not listed, including an empty one,
                // reports "Unknown" for both entrymode and keyed.
                switch (mglobals.posEntryMode)
                {
                    case "01":
                        cC.Log("Keyed");
                        reply.entrymode = Converters.FromEnumToString(EntryMode.Keyed);
                        reply.keyed = "Yes";
                        break;
                    case "02":
                        cC.Log("Swiped");
                        reply.entrymode = Converters.FromEnumToString(EntryMode.Swiped);
                        break;
                    case "05":
                        cC.Log("Chip Read");
                        reply.entrymode = Converters.FromEnumToString(EntryMode.ChipRead);
                        break;
                    case "07":
                        cC.Log("Contactless Chip");
                        reply.entrymode = Converters.FromEnumToString(EntryMode.ContactlessChip);
                        break;
                    case "91":
                        cC.Log("Contactless MSD");
                        reply.entrymode = Converters.FromEnumToString(EntryMode.ContactlessMSR);
                        break;
                    default:
                        cC.Log("Entry mode Unknown");
                        reply.entrymode = "Unknown";
                        reply.keyed = "Unknown";
                        break;
                }
            }

            // Reply tags are walked as BER-TLV: a tag byte whose low five bits are all set (0x1F)
            // starts a two-byte tag, so the walk skips it and its second byte. Otherwise it is a
            // one-byte tag, where 0x8A is the authorisation response code. Each step then skips
            // the length byte's value. For example, "8A023030" is tag 8A, length 2, value 0x30
            // 0x30.
            if (transReply.emvreplytags != string.Empty && !transReply.emvreplytags.Contains("\r\n") && transReply.emvreplytags != "    ")
            {
                bool hasResponseCodeTag = false;
                // Decodes the hex tag string into bytes. An odd-length string throws here.
                byte[] replyTags = StrToBinary(transReply.emvreplytags);
                for (int position = 0; position < replyTags.Length; position++)
                {
                    if ((replyTags[position] & 0x1F) == 0x1F)
                    {
                        position += 2;
                    }
                    else
                    {
                        if (replyTags[position] == 0x8A)
                        {
                            hasResponseCodeTag = true;
                            break;
                        }
                        position++;
                    }
                    // position now points at the length byte. Adding that length lands on the last
                    // value byte, and the loop's increment moves to the next tag. Example: 9F 1A
                    // 02 08 40 goes from index 0 to 2, then to 4, then the loop moves on to 5.
                    position += replyTags[position];
                }

                // Only contact chip transactions (entry mode "05") get a synthesized 8A tag, and
                // only when the gateway did not send one. The card needs a response code to finish
                // the transaction. "3030" is sent on approval. The other branches choose a code
                // from the wording of the decline description, so their order matters: "INVALID
                // PIN 775" is checked before the general "PIN" test.
                if (!hasResponseCodeTag && mglobals.posEntryMode == "05")
                {
                    if (transReply.approved == "Y")
                        transReply.emvreplytags += "8A023030";
                    else if (transReply.description.Contains("TIMEOUT") || transReply.description.Contains("TIMEDOUT") || transReply.description.Contains("TIMED OUT") || transReply.description.Contains("UNABLE TO CONNECT") || transReply.description.Contains("COMMUNICATION"))
                        transReply.emvreplytags += "8A025A33";
                    else if (transReply.description.Contains("CALL"))
                        transReply.emvreplytags += "8A023031";
                    else if (transReply.description == "INVALID PIN 775")
                        transReply.emvreplytags += "8A023735";
                    else if (transReply.description.Contains("PIN"))
                        transReply.emvreplytags += "8A023035";
                    else if (transReply.description == "*GetReqStreamWrt_Unable to connect to the remote server")
                        transReply.emvreplytags += "8A025A33";
                    else
                        transReply.emvreplytags += "8A023035";
                }

                // The private EMV buffer holds the reply tags. The public buffer holds "EMV " plus
                // their byte count, which signals to the reader side that tags are waiting.
                mglobals.msgBufferPrivateEMV = sph.StrToBA(transReply.emvreplytags);
                mglobals.bufferCountPrivateEMV = mglobals.msgBufferPrivateEMV.Length;
                // The public buffer text is "EMV " followed by the decimal byte count. For
                // example, 8 bytes of tags give "EMV 8".
                sph.msgBufferPublic = sph.StrToBA("EMV " + mglobals.bufferCountPrivateEMV);
                mglobals.bufferCountPublic = sph.msgBufferPublic.Length;
                cC.Log("EMV Tags: " + transReply.emvreplytags);
            }
            else
            {
                // With no usable reply tags, a contact chip transaction still needs an 8A response
                // code. This branch repeats the same mapping as above so the card always receives
                // one.
                if (mglobals.posEntryMode == "05")
                {
                    if (transReply.approved == "Y")
                        transReply.emvreplytags += "8A023030";
                    else if (transReply.description.Contains("TIMEOUT") || transReply.description.Contains("TIMEDOUT") || transReply.description.Contains("TIMED OUT") || transReply.description.Contains("UNABLE TO CONNECT") || transReply.description.Contains("COMMUNICATION"))
                        transReply.emvreplytags += "8A025A33";
                    else if (transReply.description.Contains("CALL"))
                        transReply.emvreplytags += "8A023031";
                    else if (transReply.description == "INVALID PIN 775")
                        transReply.emvreplytags += "8A023735";
                    else if (transReply.description.Contains("PIN"))
                        transReply.emvreplytags += "8A023035";
                    else if (transReply.description == "*GetReqStreamWrt_Unable to connect to the remote server")
                        transReply.emvreplytags += "8A025A33";
                    else
                        transReply.emvreplytags += "8A023035";

                    // The EMV buffers are loaded only inside the chip branch. Other entry modes
                    // with no usable tags leave both buffers as they were.
                    mglobals.msgBufferPrivateEMV = sph.StrToBA(transReply.emvreplytags);
                    mglobals.bufferCountPrivateEMV = mglobals.msgBufferPrivateEMV.Length;
                    sph.msgBufferPublic = sph.StrToBA("EMV " + mglobals.bufferCountPrivateEMV);
                    mglobals.bufferCountPublic = sph.msgBufferPublic.Length;
                }
                cC.Log("EMV Tags: None");
            }

            // xactApprovedFlag is true for "Y" and "B", false for "N", and null for anything else.
            // It is never left over from the previous transaction.
            xactReplyToClient = reply;
            if (reply.approved == "Y" || reply.approved == "B")
                trans.xactApprovedFlag = true;
            else if (reply.approved == "N")
                trans.xactApprovedFlag = false;
            else
                trans.xactApprovedFlag = null;
            return reply;
        }

        /// <summary>
        /// Elapsed handler for the signature timer. It sets the flag that ends AcquireSignature's
        /// wait loop, and it runs on a timer thread, not on the caller's thread.
        /// </summary>
        private void NoUserResponse2(object sender, ElapsedEventArgs e)
        {
            userTimeout2 = true;
        }

        /// <summary>
        /// The signature frame is set for the MX915 or MX925. Other models get the default frame.
        /// The method waits in 150 ms steps until data arrives or the 40-second timer fires.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType AcquireSignature()
        {
            obbebex915DLLBase.obbebex915ErrorType result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
            ElapsedEventHandler timeoutHandler = new ElapsedEventHandler(NoUserResponse2);
            // The timer is stopped and the timeout flag cleared before setup, so a timeout from an
            // earlier signature cannot end this wait early.
            NoSignatureData.Enabled = false;
            trans.userTimeout2 = false;
            cC.Log("Executing <AcquireSignature>");

            obbebex915DLLBase.obbebex915SignatureEntryField frame = new obbebex915DLLBase.obbebex915SignatureEntryField();
            if (dll.MODEL_NO == "MX915")
            {
                frame.xUpperLeft = 10;
                frame.yUpperLeft = 150;
                frame.xLowerRight = 470;
                frame.yLowerRight = 270;
            }
            else if (dll.MODEL_NO == "MX925")
            {
                frame.xUpperLeft = 105;
                frame.yUpperLeft = 280;
                frame.xLowerRight = 680;
                frame.yLowerRight = 450;
            }

            result = sH.UtilitySetSignatureFrame(frame, true);
            if (result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                return result;

            result = mbase.DisplayForm(mbase.xactFormData.signatureForm);
            if (result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                return result;

            // On failure the pad shows a cleared screen for a cancel and timeout text for anything
            // else, and the card is ejected. The original error is kept in error because result is
            // overwritten by those calls.
            result = sH.UtilityGetSignature();
            if (result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
            {
                obbebex915DLLBase.obbebex915ErrorType error = result;
                if (result == obbebex915DLLBase.obbebex915ErrorType.USER_CANCEL)
                    result = dll.obbebex915DoClearDisplay();
                else
                    result = dll.obbebex915DisplayTimeoutText();
                result = emv.RemoveCardEMV();
                return error;
            }

            cC.Log("==========>Customer: Signature<========");
            // The handler is removed before it is added so repeated calls never attach it twice.
            NoSignatureData.Elapsed -= timeoutHandler;
            NoSignatureData.Elapsed += timeoutHandler;
            // The timer fires 40 seconds after being enabled. The wait below polls every 150 ms,
            // so it makes about 267 checks before the timeout flag can end it.
            NoSignatureData.Enabled = true;
            bool waiting;
            do
            {
                Thread.Sleep(150);
                // The loop ends as soon as any bytes reach the public buffer or the timer has
                // fired. Data that arrives in the same interval as the timeout is still ignored,
                // because the timeout is checked first.
                waiting = mglobals.bufferCountPublic == 0 && !userTimeout2;
            } while (waiting);
            NoSignatureData.Enabled = false;
            NoSignatureData.Elapsed -= timeoutHandler;
            cC.Log("Found sig data " + mglobals.bufferCountPublic);

            if (userTimeout2)
                return obbebex915DLLBase.obbebex915ErrorType.NO_USER_INPUT;

            string signatureData = sph.BAtoStr(sph.msgBufferPublic);
            // A reply beginning "S0100000" means no signature and is treated as a customer cancel.
            if (signatureData.Length > 8 && signatureData.Substring(0, 8) == "S0100000")
            {
                result = dll.obbebex915DisplayTimeoutText();
                result = emv.RemoveCardEMV();
                return obbebex915DLLBase.obbebex915ErrorType.USER_CANCEL;
            }

            // All other replies are passed on as signature data. This method returns only that
            // call's result or SUCCESS.
            result = sH.UtilityCollectSignature3BA(signatureData);
            if (result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                return result;
            return obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
        }

        /// <summary>
        /// A 40-second timer, in milliseconds, used only by AcquireSignature.
        /// </summary>
        private System.Timers.Timer NoSignatureData = new System.Timers.Timer(40000d);
        private bool userTimeout2 = false;
        /// <summary>
        /// The raw gateway reply from the last submission. SubmitTransaction appends synthesized 8A
        /// tags to its emvreplytags.
        /// </summary>
        internal TaldeTo.Transact.ProcessTransactionReply transReply = new TaldeTo.Transact.ProcessTransactionReply();
        /// <summary>
        /// Gateway client whose URLs, debug and proxy settings are refreshed from the message base
        /// before each send.
        /// </summary>
        internal TaldeTo.Transact transact = new TaldeTo.Transact();
        /// <summary>
        /// The reply the client sees. SubmitTransaction sets it, and the reply callbacks in the
        /// transaction methods read it.
        /// </summary>
        internal DeviceTransactionReply xactReplyToClient = new DeviceTransactionReply();
        internal TaldeTo.Transact.ProcessTransactionRequest lastTransactionRequest = null;
        internal string extraEMVTags = string.Empty;
        internal string manualEntryData = string.Empty;
        /// <summary>
        /// Cashback in whole dollars, sent as the request's cashback with two decimals.
        /// </summary>
        internal int cashbackAmount = 0;
        /// <summary>
        /// Cashback text from the prompt. It is "0" after a clear, and on the text-device path it
        /// ends as whole dollars.
        /// </summary>
        internal string req_cashback = "";
        /// <summary>
        /// A first digit of 2 or 6 makes SwipeTransaction demand the chip reader unless a fallback
        /// mode is requested.
        /// </summary>
        internal string serviceCode = string.Empty;
        /// <summary>
        /// The chosen tender. NONE after a prompt means the customer cancelled, and GIFT sets the
        /// request card type to "GC".
        /// </summary>
        internal obbebex915DLLBase.obbebex915CardType cardType = obbebex915DLLBase.obbebex915CardType.NONE;
        /// <summary>
        /// Display command strings for the pad, with "&lt;FS&gt;" separating their fields.
        /// </summary>
        internal string invalidCardText = "XDTX<FS>140<FS>80<FS>272<FS>480<FS>53249<FS>VeraMono|VeraMoBd|VeraMoIt|VeraMoBI<FS>48<FS>Invalid Card!<FS>FFFFFF|000000|FFFF00";
        internal string xactApprovedText = "XDTX<FS>48<FS>80<FS>272<FS>480<FS>53249<FS>VeraMono|VeraMoBd|VeraMoIt|VeraMoBI<FS>48<FS>TRANSACTION APPROVED<FS>FFFFFF|000000|FFFF00";
        internal string xactDeclinedText = "XDTX<FS>48<FS>80<FS>272<FS>480<FS>53249<FS>VeraMono|VeraMoBd|VeraMoIt|VeraMoBI<FS>48<FS>TRANSACTION DECLINED<FS>FFFFFF|000000|FFFF00";
        internal string xactErrorText = "XDTX<FS>48<FS>80<FS>272<FS>480<FS>53249<FS>VeraMono|VeraMoBd|VeraMoIt|VeraMoBI<FS>48<FS>TRANSACTION ERROR3<FS>FFFFFF|000000|FFFF00";
        internal string xactTimeoutText = "XDTX<FS>48<FS>80<FS>272<FS>480<FS>53249<FS>VeraMono|VeraMoBd|VeraMoIt|VeraMoBI<FS>48<FS>      TIMEOUT<FS>FFFFFF|000000|FFFF00";
        internal string xactServiceCodeText = "XDTX<FS>48<FS>80<FS>272<FS>480<FS>53249<FS>VeraMono|VeraMoBd|VeraMoIt|VeraMoBI<FS>48<FS>CHIP CARD MUST USE CHIP READER<FS>FFFFFF|000000|FFFF00";
        /// <summary>
        /// First six card digits, taken from track 2, from a keyed number or from the reader's
        /// tracks. It drives the FallbackMSR BIN ranges and the reply's first6.
        /// </summary>
        internal string first6 = "";
        /// <summary>
        /// Control IDs compared with the tender form's button event: Cancel, Credit, Debit, Gift
        /// and Loyalty.
        /// </summary>
        internal string cdCancel = "3";
        internal string cdCredit = "2";
        internal string cdDebit = "1";
        internal string cdGift = "5";
        internal string cdLoyalty = "6";
        /// <summary>
        /// Keypad control ID that MSRGetPINEvent treats as a PIN cancel.
        /// </summary>
        private string getpinCancel = "3";
        /// <summary>
        /// Control IDs of the cashback yes/no form and the cashback amount form.
        /// </summary>
        internal string cbynYes = "1";
        internal string cbynCancel = "3";
        internal string cbamtHundred = "99";
        internal string cbamtCancel = "3";
        /// <summary>
        /// The No button of the total form, plus the caption and type values sent in the XSPV field
        /// update.
        /// </summary>
        internal string totynNo = "2";
        internal string totynTotalCaption = "CAPTION";
        internal string totynTotalType = "STRING";
        /// <summary>
        /// Reset to false by every transaction entry point and by ClearLastTransactionData.
        /// </summary>
        internal bool TotalAccepted = false;
    }
}
