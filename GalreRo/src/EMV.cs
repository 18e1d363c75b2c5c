/*
 * Runs one card sale on the terminal and reports its outcome through the reply and status
 * callbacks. PerformEMVTransaction drives the chip flow: C30 starts it, then come the card-type,
 * cashback and tip/total prompts, C32 for cardholder verification, C36 for the required tags,
 * optional E06 encryption, the IIAS amounts, the online submit, and finally C34 with the host's
 * decision. Every card answer passes through SendEMV, then TagsOf and StoreTags, into the shared
 * EMVTagArray, and GetTag reads values back from there. The class keeps no card state of its own
 * except c31Tags; everything else lives in the objects reached through shared, so setupParms must
 * run before any other method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using NorlaZa;

namespace GalreRo
{
    /// <summary>
    /// The card flows the sale calls: the chip (EMV) sale over C30/C31, C32/C33, C36 and C34, the
    /// swipe or tap read (S20), encrypted data (E06), tip and total confirmation, IIAS amounts and
    /// card removal (I02).
    /// EMV commands are "Cxx" + 2-byte length + TLV; their replies are "Cxx" + 2 status characters
    /// + 2-byte length + TLV. Tags C1 to C5 are the terminal's own: C30 C1 time-out, C2 language,
    /// C3 merchant type; C32 C1 merchant decision, C2 display flags (card, PIN try, amount,
    /// expired), C3 minimum tag list; C33 C1 signature flag, C2 language, C3 PIN status, C4 KSN,
    /// C5 PIN block; C34 C1 host decision (00 approved, 01 declined, 02 not online).
    /// </summary>
    public class EMV
    {
        /// <summary>
        /// Result of the E06 request; ResultCode decides whether the other fields are filled.
        /// </summary>
        public class EncryptedDataType
        {
            public obbebex915DLLBase.obbebex915ErrorType ResultCode;
            public string ErrorMessage;
            /// <summary>
            /// Upper-case hex of the base64-decoded encrypted data, with no separators.
            /// </summary>
            public string Blob1Hex;
            public string Tags;
            /// <summary>
            /// The base64 data field of the E07 answer, kept exactly as the device sent it.
            /// </summary>
            public string TrackData;
        }

        /// <summary>
        /// Plain-field holder for the IIAS amounts. Built with new, it has IsHealthCard false, no
        /// amounts and an empty parameter list, which GetIiasAmounts returns for a card the server
        /// says is not a health card.
        /// </summary>
        public class IiasAmountsData
        {
            public bool IsHealthCard;
            public decimal? Amount;
            public decimal? SalesTax;
            public List<KeyValuePair<string, string>> IndustrySpecificParams = new List<KeyValuePair<string, string>>();
        }

        private FenviLin.SharedUnits shared;
        /// <summary>
        /// These accessors read through shared on every use, so they all throw until setupParms has
        /// been called.
        /// </summary>
        private msgGlobals mglobals { get { return shared.mglobals; } }
        private msgBase mbase { get { return shared.mbase; } }
        private serialPortHandler sph { get { return shared.sph; } }
        private obbebex915DLLBase dll { get { return shared.dll; } }
        private transaction trans { get { return shared.transact; } }
        private commonCode cC { get { return shared.cC; } }

        /// <summary>
        /// Starts as a fresh default instance, so the AID lookups work even when setDataLists is
        /// never called.
        /// </summary>
        private DeviceDataLists dataLists = new DeviceDataLists();
        /// <summary>
        /// Hex TLV of the last C31 answer. It is cleared at the start of each transaction and stays
        /// empty when C30 fails or the card is swiped.
        /// </summary>
        private string c31Tags = string.Empty;

        public void setupParms(FenviLin.SharedUnits s)
        {
            shared = s;
        }

        public void setDataLists(DeviceDataLists lists)
        {
            // A null argument is replaced with a default instance rather than stored.
            dataLists = lists ?? new DeviceDataLists();
        }

        internal obbebex915DLLBase.obbebex915ErrorType PerformEMVTransaction(InternalDeviceTransactionConfig cfg, DeviceTransactionRequest req,
            Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback, Func<string, Dictionary<string, string>> iiasCallback, bool isIiasServerCheck)
        {
            // Replaced with a no-op so the many status calls below need no null check.
            if (statusCallback == null)
                statusCallback = msg => { };

            // Reply, callback and last-transaction data are reset first so nothing carries over
            // from an earlier sale.
            trans.xactReplyToClient = new DeviceTransactionReply();
            mbase.SetTransactionCallback(replyCallback);
            trans.ClearLastTransactionData();
            c31Tags = string.Empty;
            cC.Log("Executing <PerformEMVTransaction>");

            decimal amount;
            // A failed parse leaves amount at 0, so an unreadable amount is rejected for SALE,
            // CREDIT and VOID.
            decimal.TryParse(req.amount, out amount);
            // && binds tighter than ||: SALE, CREDIT or VOID need an amount above 0, while AUTH
            // only rejects a negative one. An AUTH for 0.00 goes on; a SALE for 0.00 stops here.
            if (amount <= 0m && (req.transtype.ToUpper() == "SALE" || req.transtype.ToUpper() == "CREDIT" || req.transtype.ToUpper() == "VOID") || amount < 0m && req.transtype.ToUpper() == "AUTH")
                return obbebex915DLLBase.obbebex915ErrorType.INVALID_AMOUNT;

            // C30: start the chip session; the C31 answer carries the card's application data.
            obbebex915DLLBase.obbebex915EMVInitialize init = new obbebex915DLLBase.obbebex915EMVInitialize();
            init.timeOut = "60";
            init.language = "EN";
            init.merchantType = mbase.obbebex915EMVCfg.merchantType ?? "0";
            init.currencyCode = "0840";
            init.xactAmount = AmountBCD(req.amount);
            init.xactAmountOther = AmountBCD("0");
            // A CREDIT sends 9C as 20 and every other type sends 00.
            init.ctlessTransType = req.transtype.ToUpper() == "CREDIT" ? "20" : "00";
            statusCallback("Insert Card");
            byte[] c31;
            // C1 to C3 are text and are sent as ASCII turned into hex; the standard tags are sent
            // as their hex values.
            obbebex915DLLBase.obbebex915ErrorType result = SendEMV("C30", Tlv("C1", Ascii(init.timeOut)) + Tlv("C2", Ascii(init.language)) + Tlv("C3", Ascii(init.merchantType))
                + Tlv("5F2A", init.currencyCode) + Tlv("9F02", init.xactAmount) + Tlv("9F03", init.xactAmountOther) + Tlv("9C", init.ctlessTransType), "C31", out c31);
            // A card swiped at the chip prompt goes on as a magstripe sale, its tracks read with S20.
            mbase.swipedC30 = result == obbebex915DLLBase.obbebex915ErrorType.SWIPE_TAP_SUCCESS;
            // The swiped sale runs entirely in SwipeTransaction. The flag is cleared afterwards so
            // it does not affect a later call.
            if (mbase.swipedC30)
            {
                result = trans.SwipeTransaction(cfg, req, replyCallback, statusCallback, iiasCallback, isIiasServerCheck);
                mbase.swipedC30 = false;
                dll.errorVerbage = mbase.errorAsVerbage(result);
                return result;
            }
            if (result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                return EndWithError(cfg, result, false);

            c31Tags = TagsOf(c31);
            StoreTags(c31Tags);
            mglobals.Contactcard = true;
            mglobals.posEntryMode = mglobals.contactMode;

            // The track 2 equivalent (57) is kept in the card buffer in the "81." layout, so the
            // request is built from it as from a swipe.
            string track2 = GetTag("57").ToUpper().Replace('D', '=').TrimEnd('F');
            // Tag 57 is hex. Each D separator becomes '=' and trailing F padding is trimmed. A
            // card that gave no tag 57 ends the sale as a bad read, and the card is removed.
            if (track2 == string.Empty)
                return EndWithError(cfg, obbebex915DLLBase.obbebex915ErrorType.INVALID_CARD_READ, true);
            string fs = Convert.ToChar((byte)28).ToString();
            // Character 28 is the field separator. Track 2 is wrapped in ';' and '?' sentinels,
            // matching the layout of a swiped read.
            sph.msgBufferPrivateCard = Encoding.ASCII.GetBytes("81." + fs + ";" + track2 + "?" + fs + fs + "0" + fs);
            mglobals.bufferCountPrivateCard = sph.msgBufferPrivateCard.Length;
            // This runs only after the card buffer and its count have been set from tag 57.
            trans.serviceCode = mbase.getMSRServiceCode();

            // Debit or credit from the application ID: a debit AID is debit, a dual AID lets the
            // customer choose, any other is credit.
            string aid = GetTag("4F").ToUpper();
            // The AID is compared in upper case on both sides. DebitAID is checked first, so an
            // AID found in both lists is treated as debit.
            if (dataLists.DebitAID.Any(a => a.ToUpper() == aid))
                trans.cardType = obbebex915DLLBase.obbebex915CardType.DEBIT;
            else if (dataLists.DualAID.Any(a => a.ToUpper() == aid))
            {
                statusCallback("Credit/Debit Prompt");
                do
                {
                    // INVALID_PARAMETER repeats the prompt; any other non-success result ends the
                    // sale.
                    result = trans.MSRPaymentType(cfg);
                } while (result == obbebex915DLLBase.obbebex915ErrorType.INVALID_PARAMETER);
                if (result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                    return EndWithError(cfg, result, true);
            }
            else
                trans.cardType = obbebex915DLLBase.obbebex915CardType.CREDIT;

            if (mbase.cancelled)
                return mbase.obbebex915AppTransactionSendCancelCallback();

            // Cashback is offered only to debit cards, and only when the setting is "1" or "yes"
            // in any letter case.
            if (trans.cardType == obbebex915DLLBase.obbebex915CardType.DEBIT && (cfg.cfg_cashback == "1" || cfg.cfg_cashback.ToLower() == "yes"))
            {
                statusCallback("CashBack Prompt");
                do
                {
                    result = trans.MSRGetCashback(cfg, req);
                } while (result == obbebex915DLLBase.obbebex915ErrorType.INVALID_PARAMETER);
                if (result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                    return EndWithError(cfg, result, true);
            }

            // Runs before C32, so any tip and total the customer accepts are settled before the
            // card is asked for a cryptogram.
            result = ConfirmTipCashbackSurcharge(cfg, req, statusCallback);
            if (result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                return EndWithError(cfg, result, true);

            // C32: card risk management and cardholder verification; the C33 answer holds the
            // first cryptogram and the CVM outcome.
            obbebex915DLLBase.obbebex915EMVRequest emvRequest = new obbebex915DLLBase.obbebex915EMVRequest();
            emvRequest.xactAmount = AmountBCD(req.amount);
            // Any cashback is sent as the 'other' amount (9F03).
            emvRequest.xactAmountOther = AmountBCD(trans.cashbackAmount.ToString());
            emvRequest.merchantDecision = String.IsNullOrEmpty(cfg.cfg_emvMerchantDecision) ? "0" : cfg.cfg_emvMerchantDecision;
            emvRequest.displayCard = mbase.obbebex915EMVCfg.displayCard ?? "0";
            emvRequest.displayPINTry = mbase.obbebex915EMVCfg.displayPINTry ?? "0";
            emvRequest.displayAmount = mbase.obbebex915EMVCfg.displayAmount ?? "0";
            emvRequest.displayExpired = mbase.obbebex915EMVCfg.displayExpired ?? "0";
            emvRequest.EMVMinimumTagList = mbase.obbebex915EMVCfg.EMVMinimumTagList ?? "";
            statusCallback("Processing card");
            byte[] c33;
            result = SendEMV("C32", Tlv("9F02", emvRequest.xactAmount) + Tlv("9F03", emvRequest.xactAmountOther) + Tlv("C1", Ascii(emvRequest.merchantDecision))
                + Tlv("C2", Ascii(emvRequest.displayCard + emvRequest.displayPINTry + emvRequest.displayAmount + emvRequest.displayExpired)) + Tlv("C3", emvRequest.EMVMinimumTagList), "C33", out c33);
            if (result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                return EndWithError(cfg, result, true);
            StoreTags(TagsOf(c33));
            // C1 to C5 come back as ASCII text in hex, so FromAscii turns them back into text; a
            // missing tag gives an empty string.
            mglobals.SignatureFlag = FromAscii(GetTag("C1"));
            mglobals.LanguageCode = FromAscii(GetTag("C2"));
            mglobals.PINStatus = FromAscii(GetTag("C3"));
            mglobals.KSN = FromAscii(GetTag("C4"));
            mglobals.PINBlock = FromAscii(GetTag("C5"));
            mglobals.CryptoInfo = dll.reader9F27Response = GetTag("9F27");
            mglobals.ApplicationCrypto = dll.reader9F26Response = GetTag("9F26");
            mglobals.TVR = dll.reader95Response = GetTag("95");
            mglobals.TSI = GetTag("9B");
            mglobals.ATC = GetTag("9F36");
            // Any PIN block makes the sale debit, even when credit was chosen or derived from the
            // AID.
            if (mglobals.PINBlock != string.Empty)
                trans.cardType = obbebex915DLLBase.obbebex915CardType.DEBIT;

            // An AAC (9F27 00) is the card's own decline: nothing goes online.
            if (mglobals.CryptoInfo.StartsWith("00"))
            {
                DeviceTransactionReply offlineDecline = new DeviceTransactionReply { response = "Fail", responsecode = "1", approved = "N", description = "Declined by card", entrymode = Converters.FromEnumToString(EntryMode.ChipRead) };
                // The device part succeeded, so SUCCESS is passed and returned; the decline is
                // carried only in the reply.
                cC.doEndOfTransaction(cfg, req, offlineDecline, obbebex915DLLBase.obbebex915ErrorType.SUCCESS, string.Empty, replyCallback, statusCallback);
                RemoveCardEMV();
                return obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
            }

            // C36: the tags the processor requires.
            obbebex915DLLBase.obbebex915EMVTagList tagList = new obbebex915DLLBase.obbebex915EMVTagList();
            // The commas are removed, so "9F26,9F27" becomes "9F269F27", which is sent as raw tag
            // bytes.
            tagList.EMVRequiredTagList = (mbase.obbebex915EMVCfg.EMVRequiredTagList ?? "").Replace(",", "");
            byte[] c36;
            result = SendEMV("C36", Bytes(tagList.EMVRequiredTagList), "C36", out c36);
            if (result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                return EndWithError(cfg, result, true);
            StoreTags(TagsOf(c36));

            if (mbase.cancelled)
                return mbase.obbebex915AppTransactionSendCancelCallback();

            // Returns null when encryption is not required. Any other result besides SUCCESS stops
            // the sale below.
            EncryptedDataType encryptedData = GetEncryptedData(cfg.cfg_requireEncryption == "1");
            if (encryptedData != null && encryptedData.ResultCode != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
            {
                // The E07 status is mapped back to a response code: 99 for no encryption, 98 for
                // no data keys, and 2 for any other encryption error.
                string errorCode = encryptedData.ResultCode == obbebex915DLLBase.obbebex915ErrorType.DEVICE_NOT_CONFIGURED_FOR_ENCRYPTION ? "99" : encryptedData.ResultCode == obbebex915DLLBase.obbebex915ErrorType.DEVICE_NOT_CONFIGURED_WITH_DATAKEYS ? "98" : "2";
                mbase.obbebex915AppTransactionReplyCallback(new DeviceTransactionReply { responsecode = errorCode, response = "Error", description = encryptedData.ErrorMessage });
                RemoveCardEMV();
                return encryptedData.ResultCode;
            }

            // Trailing F padding is trimmed off the PAN (tag 5A), in either letter case.
            string pan = GetTag("5A").TrimEnd('F', 'f');
            if (iiasCallback != null)
            {
                IiasAmountsData iiasAmounts;
                try
                {
                    // The blob is empty when no encryption was asked for. Track 2 goes to the
                    // server check with its sentinels.
                    iiasAmounts = GetIiasAmounts(cfg, req, encryptedData == null ? "" : encryptedData.Blob1Hex, ";" + track2 + "?", pan, mglobals.posEntryMode, iiasCallback, isIiasServerCheck);
                }
                catch (Exception ex)
                {
                    // Both a server-check failure and a rejected amount end up here, and both give
                    // INVALID_FSA_CARD_USAGE after the card is removed.
                    cC.Log("Error. IIAS checkup failed. " + ex.Message);
                    dll.obbebex915DisplayMessage("", "Health card check failed", "", "");
                    RemoveCardEMV();
                    return obbebex915DLLBase.obbebex915ErrorType.INVALID_FSA_CARD_USAGE;
                }
                // The request amount is replaced only for a health card; the sales tax is replaced
                // whenever one was given.
                if (iiasAmounts.IsHealthCard && iiasAmounts.Amount.HasValue)
                    req.amount = iiasAmounts.Amount.Value.ToString("F2");
                if (iiasAmounts.SalesTax.HasValue)
                    req.salestax = iiasAmounts.SalesTax.Value.ToString("F2");
                if (iiasAmounts.IndustrySpecificParams.Count != 0)
                {
                    if (req.industry_specifics == null)
                        req.industry_specifics = new Dictionary<string, string>();
                    // Itemized amounts are merged into the industry specifics, overwriting any
                    // entry with the same key.
                    iiasAmounts.IndustrySpecificParams.ForEach(param => req.industry_specifics[param.Key] = param.Value);
                }
            }

            // Online: the gateway's reply tags (8A made up when missing) land in the EMV buffer.
            statusCallback("Processing...");
            dll.obbebex915DisplayMessage("", "PROCESSING...");
            mbase.outForProcessing = true;
            DeviceTransactionReply reply = trans.SubmitTransaction(cfg, req, encryptedData);
            mbase.hasProcessed = true;
            reply.pindebit = trans.cardType == obbebex915DLLBase.obbebex915CardType.DEBIT ? "Yes" : "No";
            // Compared with true explicitly; any other value counts as not approved.
            bool hostApproved = trans.xactApprovedFlag == true;
            string hostTags = mglobals.bufferCountPrivateEMV > 0 ? Encoding.ASCII.GetString(mglobals.msgBufferPrivateEMV) : string.Empty;
            // 00 means the host approved. 02 means no host reply, or a reply with response code 2,
            // treated as not online. Anything else is 01, a decline.
            string hostDecision = hostApproved ? "00" : (trans.transReply == null || reply.responsecode == "2" ? "02" : "01");

            // C34: the card's second cryptogram on the host's decision.
            byte[] c34;
            // The host's reply tags are sent to the card as they were received, after the C1
            // decision.
            result = SendEMV("C34", Tlv("C1", Ascii(hostDecision)) + Bytes(hostTags), "C34", out c34);
            // SendEMV returns SUCCESS for every C34 answer, so the card's own verdict is read here
            // from the two status characters at offset 3.
            bool cardApproved = result == obbebex915DLLBase.obbebex915ErrorType.SUCCESS && Encoding.ASCII.GetString(c34, 3, 2) == "00";
            if (result == obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
            {
                string c34Tags = TagsOf(c34);
                mglobals.C34TagsList = c34Tags;
                StoreTags(c34Tags);
                mglobals.TVR = GetTag("95");
                mglobals.TSI = GetTag("9B");
                mglobals.CryptoInfo = GetTag("9F27");
                mglobals.ResponseCode = FromAscii(GetTag("8A"));
            }

            obbebex915DLLBase.obbebex915ErrorType endResult = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
            if (hostApproved && !cardApproved)
            {
                // Approved online but declined by the card: the sale is reversed.
                cC.Log("Card declined after host approval; reversing gateid " + reply.gateid);
                // Copies the sale request as a VOID with no EMV mode.
                DeviceTransactionRequest reversal = new DeviceTransactionRequest(req) { transtype = "VOID", emvmode = "" };
                int gateid;
                // A gateid that cannot be parsed leaves 0.
                int.TryParse(reply.gateid, out gateid);
                reversal.gateid = gateid;
                // declined is the same object as reply, so the changes below rewrite the reply
                // itself.
                DeviceTransactionReply declined = reply;
                // A failed void call, or a void reply other than "Success", makes the result
                // REVERSAL_FAILURE. The sale is still reported as declined.
                if (trans.voidTransaction(cfg, reversal, null) != obbebex915DLLBase.obbebex915ErrorType.SUCCESS || trans.xactReplyToClient.response != "Success")
                    endResult = obbebex915DLLBase.obbebex915ErrorType.REVERSAL_FAILURE;
                declined.approved = "N";
                declined.response = "Fail";
                declined.responsecode = "1";
                declined.description = "Declined by card";
                reply = declined;
            }

            // Error text is passed only when endResult is not SUCCESS.
            cC.doEndOfTransaction(cfg, req, reply, endResult, endResult == obbebex915DLLBase.obbebex915ErrorType.SUCCESS ? string.Empty : mbase.errorAsVerbage(endResult), replyCallback, statusCallback);
            RemoveCardEMV();
            return endResult;
        }

        /// <summary>
        /// Shows the result on the terminal, takes the card out when one was read, and hands the
        /// error back to the caller.
        /// </summary>
        private obbebex915DLLBase.obbebex915ErrorType EndWithError(InternalDeviceTransactionConfig cfg, obbebex915DLLBase.obbebex915ErrorType result, bool cardIn)
        {
            // A cancel takes priority over whatever result was passed in.
            if (mbase.cancelled)
                return mbase.obbebex915AppTransactionSendCancelCallback();
            if (result == obbebex915DLLBase.obbebex915ErrorType.USER_CANCEL)
                dll.obbebex915DisplayMessage("", "USER CANCELLED", "", "");
            else
                dll.obbebex915DisplayErrorText(result.ToString());
            if (cardIn)
                RemoveCardEMV();
            // The error text is set for every result passed in, before it is handed back.
            dll.errorVerbage = mbase.errorAsVerbage(result);
            return result;
        }

        /// <summary>
        /// Sends an EMV command and waits for its answer in the EMV buffer. A two-character
        /// status frame in its place means cancel (03), time-out (02), fallback (11), a swiped
        /// card (21) or failure.
        /// </summary>
        private obbebex915DLLBase.obbebex915ErrorType SendEMV(string command, string tlv, string answer, out byte[] buf)
        {
            buf = null;
            // Runs before every send.
            mbase.PrepPrivateEMV();
            // The TLV is preceded by a two-character big-endian length. For example, 300
            // characters give (char)1 and (char)44, since 1*256 + 44 = 300.
            obbebex915DLLBase.obbebex915ErrorType result = sph.SendAndWait(command, (char)(tlv.Length / 256) + "" + (char)(tlv.Length % 256) + tlv);
            if (result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                return result;
            buf = mbase.GetExistingBufferPrivateEMV();
            if (mbase.cancelled)
                return obbebex915DLLBase.obbebex915ErrorType.CANCELLED;
            // The buffer is checked for cancellation before it is checked for null, so a cancelled
            // wait reports CANCELLED rather than a time-out.
            if (buf == null)
                return obbebex915DLLBase.obbebex915ErrorType.TIMEOUT_OCCURRED;
            string head = Encoding.ASCII.GetString(buf, 0, Math.Min(buf.Length, 5));
            // An answer needs at least 7 bytes: the command, two status characters and two length
            // bytes. A shorter frame, or one headed by something else, is read by its first two
            // characters.
            if (head.StartsWith(answer) && buf.Length >= 7)
            {
                string status = head.Substring(3);
                // C34 succeeds for any status, because its status is the card's decision and
                // PerformEMVTransaction reads it there.
                if (status == "00" || answer == "C34")
                    return obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
                // A non-zero status falls through to the switch. For example, "C3103" gives status
                // "03", which maps to USER_CANCEL.
                head = status;
            }
            switch (head.Substring(0, Math.Min(head.Length, 2)))
            {
                case "02": return obbebex915DLLBase.obbebex915ErrorType.TIMEOUT_OCCURRED;
                case "03": return obbebex915DLLBase.obbebex915ErrorType.USER_CANCEL;
                case "11":
                    // The fallback kind is recorded in the shared globals for later use.
                    mglobals.C30FallbackType = "1";
                    return obbebex915DLLBase.obbebex915ErrorType.FALLBACK_REQUIRED;
                case "21": return obbebex915DLLBase.obbebex915ErrorType.SWIPE_TAP_SUCCESS;
                default: return obbebex915DLLBase.obbebex915ErrorType.UNSUCCESSFUL;
            }
        }

        /// <summary>
        /// Sends S20 and waits for the swiped or tapped card ("00;" reply) in the card buffer.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType GetSwipeOrTap(DeviceTransactionRequest req, out byte[] cardData, bool showAmount)
        {
            // The flag is raised only while the S20 wait runs.
            mglobals.SwipeTapManualSent = true;
            decimal amount;
            decimal.TryParse(req.amount, out amount);
            // With showAmount, "12.5" is sent as "<FS>12.50". An amount that cannot be parsed
            // shows as 0.00.
            obbebex915DLLBase.obbebex915ErrorType result = mbase.SendAndWaitForCardData("S20", "<FS>" + (showAmount ? amount.ToString("0.00") : ""), out cardData);
            mglobals.SwipeTapManualSent = false;
            if (result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                return result;
            if (cardData == null)
                return mbase.cancelled ? obbebex915DLLBase.obbebex915ErrorType.CANCELLED : obbebex915DLLBase.obbebex915ErrorType.TIMEOUT_OCCURRED;
            // Only a reply beginning with the success marker counts as a card; any other reply is
            // a bad read.
            if (Encoding.ASCII.GetString(cardData).StartsWith(msgGlobals.EMV_STM_SUCCESS))
            {
                mglobals.SwipeTapcard = true;
                return obbebex915DLLBase.obbebex915ErrorType.SWIPE_TAP_SUCCESS;
            }
            return obbebex915DLLBase.obbebex915ErrorType.INVALID_CARD_READ;
        }

        /// <summary>
        /// Takes the tracks of the "00;" reply: track 2, FS, track 1, FS, track 3, FS, then "1"
        /// for a tap or "0" for a swipe. Sets the entry mode to 91 (contactless MSD) or 02.
        /// </summary>
        internal bool parseSwipeTapCard(ref string posEntryMode)
        {
            mbase.track1Flag = mbase.ParseCardBytes("T1");
            mbase.track2Flag = mbase.ParseCardBytes("T2");
            mbase.track3Flag = mbase.ParseCardBytes("T3");
            trans.serviceCode = mbase.getMSRServiceCode();
            // Splits on the field separator; the fourth field holds the tap or swipe flag.
            string[] fields = Encoding.ASCII.GetString(sph.msgBufferPrivateCard).Split(Convert.ToChar((byte)28));
            // With fewer than four fields, the card is treated as swiped.
            bool tapped = fields.Length > 3 && fields[3].StartsWith(msgGlobals.EMV_STM_TAPED);
            mglobals.MSDcard = tapped;
            posEntryMode = tapped ? mglobals.contactlessMSDMode : mglobals.swipedMode;
            // Succeeds only when track 2 was parsed as non-empty.
            return mbase.track2Flag != string.Empty;
        }

        /// <summary>
        /// E06 asks for the encrypted card data; E07 answers status, encryption type, FS, data type,
        /// FS, base64 data. Asked only when encryption is required; null otherwise.
        /// </summary>
        internal EncryptedDataType GetEncryptedData(bool required)
        {
            if (!required)
                return null;
            EncryptedDataType data = new EncryptedDataType();
            byte[] buf;
            obbebex915DLLBase.obbebex915ErrorType result = mbase.SendAndWaitForData("E06", string.Empty, out buf);
            string reply = sph.BAtoStr(buf);
            // A failed wait, a reply not headed "E07", or one too short to carry a two-character
            // status all count as an unknown encryption error.
            if (result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS || !reply.StartsWith("E07") || reply.Length < 6)
            {
                data.ResultCode = obbebex915DLLBase.obbebex915ErrorType.UNKNOWN_ENCRYPTION_ERROR;
                data.ErrorMessage = mbase.errorAsVerbage(data.ResultCode);
                return data;
            }
            switch (reply.Substring(3, 2))
            {
                case "00": data.ResultCode = obbebex915DLLBase.obbebex915ErrorType.SUCCESS; break;
                case "99": data.ResultCode = obbebex915DLLBase.obbebex915ErrorType.DEVICE_NOT_CONFIGURED_FOR_ENCRYPTION; break;
                case "98": data.ResultCode = obbebex915DLLBase.obbebex915ErrorType.DEVICE_NOT_CONFIGURED_WITH_DATAKEYS; break;
                default: data.ResultCode = obbebex915DLLBase.obbebex915ErrorType.UNKNOWN_ENCRYPTION_ERROR; break;
            }
            data.ErrorMessage = mbase.errorAsVerbage(data.ResultCode);
            string[] fields = reply.Split(Convert.ToChar((byte)28));
            // The data is taken only on success and only when a third field exists; otherwise
            // TrackData and Blob1Hex stay null.
            if (data.ResultCode == obbebex915DLLBase.obbebex915ErrorType.SUCCESS && fields.Length > 2)
            {
                data.TrackData = fields[2];
                data.Blob1Hex = BitConverter.ToString(Convert.FromBase64String(fields[2])).Replace("-", "");
            }
            return data;
        }

        /// <summary>
        /// The tip prompt (S21 flag 020, answered "00" FS cents FS) when tips are on, then the
        /// confirmation of the total when totals are on.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType ConfirmTipCashbackSurcharge(InternalDeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<string> statusCallback)
        {
            decimal amount, surcharge;
            decimal.TryParse(req.amount, out amount);
            if (cfg.cfg_tip == "1" || (cfg.cfg_tip ?? "").ToLower() == "yes")
            {
                statusCallback("Tip Prompt");
                byte[] buf;
                // The prompt carries the base amount, then flag 020 between field separators.
                obbebex915DLLBase.obbebex915ErrorType result = mbase.SendAndWaitForData("S210" + amount.ToString("0.00") + "<FS>020<FS>", string.Empty, out buf);
                if (result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                    return result;
                // No buffer means a cancel, answered through the cancel callback, or else the
                // time-out handling.
                if (buf == null)
                    return mbase.cancelled ? mbase.obbebex915AppTransactionSendCancelCallback() : mbase.RunTimeoutProcess();
                string[] fields = sph.BAtoStr(buf).Split(Convert.ToChar((byte)28));
                // Status 03 is a customer cancel; any status other than 00 is a failure.
                if (!fields[0].StartsWith("00"))
                    return fields[0].StartsWith("03") ? obbebex915DLLBase.obbebex915ErrorType.USER_CANCEL : obbebex915DLLBase.obbebex915ErrorType.UNSUCCESSFUL;
                int cents;
                // The tip comes back in cents: "250" sets gratuity to "2.50". A zero or unreadable
                // value leaves any gratuity already in the request unchanged.
                if (fields.Length > 1 && int.TryParse(fields[1], out cents) && cents > 0)
                    req.gratuity = (cents / 100m).ToString("0.00");
            }
            if (cfg.cfg_totals == "1" || (cfg.cfg_totals ?? "").ToLower() == "yes")
            {
                statusCallback("Total Prompt");
                decimal tip;
                decimal.TryParse(req.gratuity, out tip);
                // The surcharge counts only when it is enabled and parses; otherwise it is 0.
                if (!(cfg.cfg_surcharge == "1" || (cfg.cfg_surcharge ?? "").ToLower() == "yes") || !decimal.TryParse(req.surcharge, out surcharge))
                    surcharge = 0m;
                // Total is amount plus tip plus surcharge: 10.00 + 2.50 + 0.35 = 12.85. It is
                // passed as a double and in a copy of the request, so req.amount is not changed.
                DeviceTransactionRequest total = new DeviceTransactionRequest(req) { amount = (amount + tip + surcharge).ToString("0.00") };
                obbebex915DLLBase.obbebex915ErrorType result = trans.MSRAcceptTotal((double)(amount + tip + surcharge), cfg, total);
                if (result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                    return result;
                // Set only after the customer accepts the total.
                trans.TotalAccepted = true;
            }
            return obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
        }

        /// <summary>
        /// The IIAS amounts of a health card from the POS callback (given the first 6 digits):
        /// Amount wins over AmtHealth4S, then the sale amount; the itemized amounts may not exceed
        /// it, nor may the sales tax. With a server check the gateway first says whether the card
        /// is a health card at all. Throws on an invalid answer.
        /// </summary>
        internal IiasAmountsData GetIiasAmounts(InternalDeviceTransactionConfig cfg, DeviceTransactionRequest req, string encryptedBlob, string track2, string pan,
            string posEntryMode, Func<string, Dictionary<string, string>> iiasCallback, bool isIiasServerCheck)
        {
            // The flag is set even when the server check then finds the card is not a health card.
            mbase.iiascalled = true;
            if (isIiasServerCheck)
            {
                TaldeTo.Transact transact = new TaldeTo.Transact(mbase.transURL, mbase.statsURL, mbase.debug) { Proxy = mbase.Proxy, UsePreconfigProxy = mbase.UsePreconfigProxy };
                // EMV tags are sent only for a chip read. The encryption type is "VSD" only when
                // an encrypted blob exists.
                TaldeTo.Transact.GetHealthCardReply health = transact.GetHealthCard(new TaldeTo.Transact.GetHealthCardRequest
                {
                    username = req.username, password = req.password, clientid = req.clientid, siteid = req.siteid, gateid = req.gateid,
                    cardnumber = pan, trackdata = track2, emvtags = posEntryMode == mglobals.contactMode ? GetC36TagsFromArray() : "", encryption_type = String.IsNullOrEmpty(encryptedBlob) ? "" : "VSD"
                }, mbase.obbebex915DLLCfg.messageTimeoutSeconds);
                // A missing reply or any response other than "success" (in any letter case)
                // throws, and the caller turns that into INVALID_FSA_CARD_USAGE.
                if (health == null || health.response.ToLower() != "success")
                    throw new InvalidOperationException("Unable to obtain health card indicator from the server. " + (health == null ? "" : health.description));
                if (!health.HealthCard)
                    return new IiasAmountsData();
            }

            // The POS callback gets only the first six digits of the PAN.
            Dictionary<string, string> iias = iiasCallback(pan.Substring(0, 6));
            IiasAmountsData data = new IiasAmountsData { IsHealthCard = true };
            decimal? healthAmount = null;
            decimal items = 0m;
            foreach (KeyValuePair<string, string> kvp in iias)
            {
                string key = kvp.Key.ToUpper();
                decimal d = 0m;
                // Only these keys must parse as amounts. Other keys are copied into the parameters
                // without any check.
                bool known = key == "AMOUNT" || key == "SALESTAX" || key == "AMTHEALTH4S" || key == "AMTPRESCR4U" || key == "AMTVISION4V" || key == "AMTDENTAL4X" || key == "AMTCLINIC4W";
                if (known && !decimal.TryParse(kvp.Value, out d))
                    throw new FormatException("Invalid amount '" + kvp.Value + "' provided in the IIAS response parameter " + kvp.Key + ".");
                if (key == "AMOUNT")
                    data.Amount = d;
                else if (key == "SALESTAX")
                    data.SalesTax = d;
                else
                {
                    // AMTHEALTH4S is kept as the fallback total and is not added to the item sum;
                    // the other known item amounts are summed.
                    if (key == "AMTHEALTH4S")
                        healthAmount = d;
                    else if (known)
                        items += d;
                    data.IndustrySpecificParams.Add(kvp);
                }
            }
            decimal requested;
            decimal.TryParse(req.amount, out requested);
            // For example, AMTHEALTH4S=60, AMTPRESCR4U=30 and AMTVISION4V=20 with no AMOUNT give
            // Amount 60 and items 50, which passes. With AMTHEALTH4S=40, the check below throws.
            data.Amount = data.Amount ?? healthAmount ?? requested;
            // A zero total is accepted only for a "load" transaction.
            if (data.Amount == 0m && req.transtype.ToLower() != "load")
                throw new InvalidOperationException("Invalid FSA card usage.");
            if (data.Amount < items)
                throw new InvalidOperationException("Invalid FSA card usage, itemized sum is greater than the total.");
            // A sales tax that was not given is null, so this comparison is false and nothing is
            // thrown.
            if (data.SalesTax > data.Amount)
                throw new InvalidOperationException("Sales tax is greater than the sales.");
            return data;
        }

        /// <summary>
        /// I02 asks the customer to take the card out of the chip reader.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType RemoveCardEMV()
        {
            cC.Log("Executing <RemoveCardEMV>");
            // The send result is passed back to the caller.
            return sph.SendAndWait(msgGlobals.EMV_REMOVE_CARD_MSG_COMMAND, string.Empty);
        }

        /// <summary>
        /// Empty before a successful C30 in the current transaction.
        /// </summary>
        internal string GetC31Tags()
        {
            return c31Tags;
        }

        /// <summary>
        /// Every tag held from the card (C31, C33, C36, C34) as one hex TLV string.
        /// </summary>
        internal string GetC36TagsFromArray()
        {
            StringBuilder tags = new StringBuilder();
            for (int i = 0; i < mglobals.EMVTagArrayLength; i++)
                if (!mglobals.EMVTagArray[i].TAGID.StartsWith("C"))
                    tags.Append(ToHex(Tlv(mglobals.EMVTagArray[i].TAGID, mglobals.EMVTagArray[i].TagValue)));
            return tags.ToString();
        }

        #region TLV helpers

        /// <summary>
        /// The TLV of an answer ("Cxx" + status + 2-byte length + TLV + ETX + LRC) as hex.
        /// </summary>
        private string TagsOf(byte[] buf)
        {
            // Bytes 5 and 6 are the big-endian length, so 0x01 0x02 is 258. The length is clamped
            // to the bytes actually present after the header.
            int length = buf[5] * 256 + buf[6];
            length = Math.Min(length, buf.Length - 7);
            return BitConverter.ToString(buf, 7, length).Replace("-", "");
        }

        /// <summary>
        /// Keeps each tag of a hex TLV string in EMVTagArray, replacing an earlier value.
        /// </summary>
        private void StoreTags(string hex)
        {
            int pos = 0;
            // Four hex characters are the least a tag byte and a length byte can take.
            while (pos + 4 <= hex.Length)
            {
                // A first byte whose low five bits are all set starts a two-byte tag: 9F gives
                // "9F27", while 5A gives the one-byte "5A". Longer tags are not handled.
                int tagLength = (Convert.ToByte(hex.Substring(pos, 2), 16) & 0x1F) == 0x1F ? 4 : 2;
                string tag = hex.Substring(pos, tagLength);
                pos += tagLength;
                int length = Convert.ToByte(hex.Substring(pos, 2), 16);
                pos += 2;
                // A length byte above 0x80 gives the count of bytes that follow it and hold the
                // real length. For example, "81 C8" is 200.
                if (length > 0x80)
                {
                    int count = length & 0x7F;
                    length = Convert.ToInt32(hex.Substring(pos, count * 2), 16);
                    pos += count * 2;
                }
                // The value is cut off at the end of the string. pos then passes the end, which
                // stops the loop.
                string value = hex.Substring(pos, Math.Min(length * 2, hex.Length - pos));
                pos += length * 2;
                int index = Array.FindIndex(mglobals.EMVTagArray, 0, mglobals.EMVTagArrayLength, t => t.TAGID == tag);
                if (index < 0)
                {
                    // When the array is full, a new tag is dropped, though known tags are still
                    // updated.
                    if (mglobals.EMVTagArrayLength >= mglobals.EMVTagArray.Length)
                        continue;
                    index = mglobals.EMVTagArrayLength++;
                }
                mglobals.EMVTagArray[index].TAGID = tag;
                mglobals.EMVTagArray[index].TagValue = value;
                mglobals.EMVTagArray[index].TagValues = trans.StrToBinary(value);
            }
        }

        private string GetTag(string tag)
        {
            int index = Array.FindIndex(mglobals.EMVTagArray, 0, mglobals.EMVTagArrayLength, t => t.TAGID == tag);
            // A missing tag gives an empty string, which callers test against string.Empty.
            return index < 0 ? string.Empty : mglobals.EMVTagArray[index].TagValue;
        }

        /// <summary>
        /// One TLV item as a string of byte characters, the value given in hex.
        /// </summary>
        private string Tlv(string tag, string hexValue)
        {
            string bytes = Bytes(tag + hexValue);
            int length = hexValue.Length / 2;
            // Tlv("9F02", "000000001234") gives the two tag bytes, then length 6, then the six
            // value bytes. A value longer than 127 bytes is preceded by 0x81 and a single length
            // byte.
            return bytes.Substring(0, tag.Length / 2) + (length > 127 ? "\x81" + (char)length : "" + (char)length) + bytes.Substring(tag.Length / 2);
        }

        private string Bytes(string hex)
        {
            // Code page 28591 (ISO-8859-1) maps each byte 0 to 255 to exactly one character, so
            // the string can be turned back into the same bytes.
            return Encoding.GetEncoding(28591).GetString(trans.StrToBinary(hex));
        }

        private static string Ascii(string text)
        {
            // A null gives an empty string; "EN" gives "454E".
            return BitConverter.ToString(Encoding.ASCII.GetBytes(text ?? "")).Replace("-", "");
        }

        private string FromAscii(string hex)
        {
            return Encoding.ASCII.GetString(trans.StrToBinary(hex));
        }

        private static string ToHex(string bytes)
        {
            // The reverse of Bytes: each character, read under the same code page, becomes two
            // upper-case hex digits.
            return BitConverter.ToString(Encoding.GetEncoding(28591).GetBytes(bytes)).Replace("-", "");
        }

        /// <summary>
        /// An amount such as "12.34" as the 6-byte BCD of its cents, in hex: "000000001234".
        /// </summary>
        private static string AmountBCD(string amount)
        {
            decimal value;
            decimal.TryParse(amount, out value);
            // An unparseable amount gives all zeros. Math.Round defaults to rounding half to even,
            // so "12.345" becomes 1234.
            return ((long)Math.Round(value * 100m)).ToString("D12");
        }

        #endregion
    }
}
