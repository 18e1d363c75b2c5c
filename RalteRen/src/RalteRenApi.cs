/*
 * Runs cancellation and the customer prompts for card type, tip and cash back on a form-driven
 * terminal. CancelBegin asks the command queue to cancel and, once that completes, wakes every
 * wait in the transaction context. CancelEnd, given CancelBegin's result, then resets the device,
 * waits out a contactless card and returns to the welcome form. The prompt methods each mark the
 * processing message as overridden under TransactionContextLock, build a FormElement list, call
 * DisplayForm and turn the first button state into a response; the "other amount" paths end in
 * EnterTipAmount. TransactionContext is shared across threads and guarded by
 * TransactionContextLock, and FormEntryResponseWaitCancel by its own lock.
 */
using DeviceFramework.CommonTypes;
using FenviLin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using NorlaZa;
using DeviceFramework;

namespace RalteRen
{
    public partial class RalteRenApi : DeviceBase, IDisposable
    {
        private TransactionContext _transactionContext;

        /// <summary>
        /// First half of a cancel, paired with CancelEnd, which receives the ResultType returned
        /// here.
        /// </summary>
        public override ResultType CancelBegin(Locale locale)
        {
            try
            {
                Log.WriteTrace("RalteRenApi.CancelBegin: Starting.");
                Log.WriteTrace("RalteRenApi.CancelBegin: CmdQueue.CancelBegin.");
                var result = CmdQueue.CancelBegin();
                Log.WriteTrace("RalteRenApi.CancelBegin: CmdQueue.CancelBegin Result: " + result);
                // A result that is not completed goes back to the caller unchanged, so the
                // awaitable events are set only after the queue reports completion.
                if (result.IsNotCompleted)
                    return result;

                Log.WriteTrace("RalteRenApi.SetAllAwaitableEvents: CmdQueue.IsCommandInProcess is false. SetAllAwaitableEvents.");
                // Setting the events lets threads blocked in transaction steps wake, see
                // IsCancellationRequested and return, instead of waiting on a step that will never
                // finish.
                SetAllAwaitableEvents();

                Log.WriteTrace("RalteRenApi.CancelBegin: Return: ResultType.Completed.");
                return ResultType.Completed;
            }
            finally
            {
                // Runs on both return paths, so every call logs its end even when the queue
                // refuses the cancel.
                Log.WriteTrace("RalteRenApi.CancelBegin: Finished.");
            }
        }

        /// <summary>
        /// Cleanup after CancelBegin: soft reset, wait for a contactless card to leave, show the
        /// cancelled message and return to the welcome form. Every step after the first is skipped
        /// once the connection is gone or a step fails.
        /// </summary>
        public override void CancelEnd(ResultType cancelBeginResult, Locale locale)
        {
            Log.WriteTrace("RalteRenApi.CancelEnd: CmdQueue.CancelEnd.");
            // Called before any early return, so the queue always gets its CancelEnd whatever
            // state the device is in.
            CmdQueue.CancelEnd(locale);

            // if cancel command was done right or if an error occurs while canceling, need to reset the state to prevent freezing
            if (cancelBeginResult.Code == CommandStatusType.ConnectionLost
                || cancelBeginResult.Code == CommandStatusType.ConnectionLost
                || !Comm.IsConnected
                || IsConnectionError)
                return;

            // A soft reset that does not complete ends the cleanup here, so no cancelled message
            // or welcome form is sent to a device that did not reset.
            if (SoftReset(SoftResetType.StopActionDoNotDisplayOffline).IsNotCompleted)
                return;

            // if there was a contactless transaction, we must wait for card to be removed before resetting device
            // reason is because VT6000 device won't accept SoftReset command until the card is removed
            CardEntryMode mode;
            // The entry mode is copied to a local under the lock, so the lock is released before
            // the possibly endless wait below; holding it there would block SetAllAwaitableEvents,
            // which takes the same lock.
            lock (TransactionContextLock)
            {
                mode = TransactionContext.CardEntryMode;
            }

            if (mode == CardEntryMode.ContactlessEmv && Comm.IsConnected && !IsConnectionError)
            {
                // Blocks with no timeout until the card-removed event is set, so the cleanup
                // cannot go on while a contactless card is still presented.
                WaitForEvent(TransactionContext.CardRemovedEvent, "TransactionContext.CardRemovedEvent", -1/*infinite*/);
                // The connection is checked again because it may have dropped during the unbounded
                // wait above.
                if (Comm.IsConnected && !IsConnectionError)
                    WaitForCardRemovedStatus(
                        true, Config.TransConfig.CardRemovalStatusCheckInterval);
            }

            // Shows the cancelled-by-attendant text; if that display fails, the welcome form is
            // not shown.
            var result = ShowStatusAndDelay(locale.FormSeveralLines, locale.TransactionCancelledByAttendant, locale);
            if (result.IsNotCompleted)
                return;

            // Newlines in the prompt are written as "\n" so each log record stays on one line.
            Log.Write($"DisplayForm: {locale.FormWelcome}; {locale.Welcome.Replace("\n", "\\n")}", Logger.RecordType.Hal);
            // Leaves the terminal on the welcome form with the welcome text on PROMPTLINE1.
            DisplayForm(
                locale.FormWelcome, false, true, locale,
                new FormElement(FormElementType.Text, "PROMPTLINE1", locale.Welcome));
        }

        /// <summary>
        /// Wakes everything a transaction may be waiting on. The cancel flag is set before the
        /// events, all under TransactionContextLock, so any thread woken by an event already sees
        /// IsCancellationRequested as true.
        /// </summary>
        private void SetAllAwaitableEvents()
        {
            Log.WriteTrace("RalteRenApi.SetAllAwaitableEvents: TransactionContextLock Lock.");

            lock (TransactionContextLock)
            {
                Log.WriteTrace("RalteRenApi.SetAllAwaitableEvents: TransactionContextLock Locked.");

                Log.WriteTrace("RalteRenApi.SetAllAwaitableEvents: TransactionContext.IsCancellationRequested = true.");

                TransactionContext.IsCancellationRequested = true;

                Log.WriteTrace("RalteRenApi.SetAllAwaitableEvents: TransactionContext.AuthRequestOrError.Set.");

                TransactionContext.AuthRequestOrError.Set();

                Log.WriteTrace("RalteRenApi.SetAllAwaitableEvents: TransactionContext.TxnInitFinished.Set.");

                TransactionContext.TxnInitFinished.Set();

                Log.WriteTrace("RalteRenApi.SetAllAwaitableEvents: TransactionContext.AuthConfirmEvent.Set.");

                TransactionContext.AuthConfirmEvent.Set();
            }

            // The pending form-entry wait is cancelled, disposed and cleared under its own lock.
            // Clearing it makes a second call skip this block instead of touching a disposed
            // source.
            lock (FormEntryResponseWaitCancelLock)
            {
                if (FormEntryResponseWaitCancel != null)
                {
                    FormEntryResponseWaitCancel.Cancel();
                    FormEntryResponseWaitCancel.Dispose();
                    FormEntryResponseWaitCancel = null;
                }
            }

            // Both locks have already been released by this point.
            Log.WriteTrace("RalteRenApi.SetAllAwaitableEvents: TransactionContextLock Unlocked.");
        }

        /// <summary>
        /// Asks the customer which card type to use. In button mode each enabled type is one
        /// button; in list mode the enabled types are sent as one comma-separated list. The key
        /// pressed is then mapped back to a CardType.
        /// </summary>
        public override CardTypeResponse GetCardType(TransactionData txnData, CardData cardData)
        {
            Locale locale = txnData.SelectedLocale;

            lock (TransactionContextLock)
            {
                // The flag is set under the lock because TransactionContext is shared with the
                // cancel path.
                TransactionContext.ProcessingMessageOverriden = true;
            }

            // only build button list here
            var promptItems = new List<FormElement>
            {
                new FormElement(FormElementType.Text, "PROMPT6", locale.CardTypeSelectPrompt)
            };

            // The cancel key is hidden for every entry mode except contactless EMV.
            var hideCancel = cardData.PosEntryMode != CardEntryMode.ContactlessEmv;
            List<CardType> orderedCardTypes = null;
            var selectCardTypeFormUseList = RalteRenConfig.SelectCardTypeFormUseList;

            // RalteRenConfig.SelectCardTypeFormUseList picks the mode: false builds fixed buttons
            // here, true builds the LIST1 text in the else branch.
            if (!selectCardTypeFormUseList)
            {
                if (txnData.IsCreditEnabled)
                    promptItems.Add(new FormElement(FormElementType.Button, "btnb", "S"));
                if (txnData.IsDebitEnabled)
                    promptItems.Add(new FormElement(FormElementType.Button, "btna", "S"));
                // Loyalty and gift share the single btne slot; loyalty wins when both are enabled,
                // which matches the giftCardEnabled argument that GetCardTypeById receives below.
                if (txnData.IsLoyaltyCardEnabled)
                {
                    promptItems.Add(new FormElement(FormElementType.Button, "btne", "S"));
                    promptItems.Add(new FormElement(FormElementType.Text, "btne", locale.ButtonLoyalty));
                }
                else if (txnData.IsGiftCardEnabled)
                {
                    promptItems.Add(new FormElement(FormElementType.Button, "btne", "S"));
                    promptItems.Add(new FormElement(FormElementType.Text, "btne", locale.ButtonGift));
                }
                if (txnData.IsEbtFoodStampsEnabled)
                    promptItems.Add(new FormElement(FormElementType.Button, "btnd", "S"));
                // One EBT cash button stands for either the disbursement flag or the benefits
                // flag, as IsCardTypeEnabled does for CardType.EbtCash.
                if (txnData.IsEbtCashDisbursementEnabled || txnData.IsEbtCashBenefitsEnabled)
                    promptItems.Add(new FormElement(FormElementType.Button, "btnc", "S"));
            }
            else
            {
                // The list kept here is also what the default case indexes into when the customer
                // picks an item.
                orderedCardTypes = GetOrderedCardTypesList(txnData);
                var orderedCardTypesString = string.Join(",",
                    orderedCardTypes.Select(cardType => GetCardTypeItemName(cardType, locale)));
                // Item names come from GetCardTypeItemName, so each list position lines up with
                // orderedCardTypes.
                promptItems.Add(new FormElement(FormElementType.Text, "LIST1", orderedCardTypesString));

                // create delay after entering card data before prompting to select card type if needed
                var delayBeforeCardTypePrompt = RalteRenConfig.DelayBeforeCardTypePrompt;
                // Waits out what is left of the configured delay, counted from the card read. With
                // a 1500 ms delay and a card read 400 ms ago, delay is 1100; read 2000 ms ago, it
                // is -500 and is clamped to 0.
                var delay = (int)(delayBeforeCardTypePrompt - (DateTime.UtcNow - cardData.CardEntryData.CardReadTime).TotalMilliseconds);
                if (delay < 0)
                    delay = 0;
                Delay(delay, "RalteRenApi.GetCardType: After card reading, before prompting to select card type");
            }

            Log.Write($"DisplayForm: {locale.FormCardType}; {locale.CardTypeSelectPrompt.Replace("\n", "\\n")}", Logger.RecordType.Hal);
            DisplayFormResponse response = DisplayForm(locale.FormCardType, true, hideCancel, locale,
                promptItems.ToArray());

            // The connection is checked before the form result, so a lost connection is reported
            // as ConnectionLost whatever DisplayForm returned.
            if (!Comm.IsConnected
                || IsConnectionError)
            {
                return new CardTypeResponse
                {
                    Result = new ResultType
                    {
                        Code = CommandStatusType.ConnectionLost,
                        Message = locale.PosDeviceConnectionLost
                    },
                    CardType = CardType.Undefined
                };
            }

            ResultType result = response.Result;

            // Failed results are reworded by GetCardTypeError into one of three codes.
            if (result.IsNotCompleted)
                return GetCardTypeError(result, locale);

            // With no button states there is no key to map, so the terminal's answer is rejected
            // as invalid.
            if (response.ButtonsStates == null || response.ButtonsStates.Length == 0)
            {
                return new CardTypeResponse
                {
                    Result = new ResultType
                    {
                        Code = CommandStatusType.InvalidResponse,
                        Message = "Terminal returned invalid response"
                    },
                    CardType = CardType.Undefined
                };
            }

            // The first button state holds the key pressed; the switch below compares it as a
            // string.
            var code = (string)response.ButtonsStates[0].Value;

            switch (code)
            {
                // Escape: the cancelled message is shown first. If that display completes, the
                // result is Cancelled with the customer text; if not, the display's own failure is
                // returned.
                case "\u001B":
                    var errorMessage = locale.TransactionCancelled;
                    Log.Write($"DisplayForm: {locale.FormSeveralLines}; {errorMessage.Replace("\n", "\\n")}",
                        Logger.RecordType.Hal);
                    var res = DisplayForm(locale.FormSeveralLines, false, hideCancel, locale,
                        new FormElement(FormElementType.Text, "PROMPTLINE1", errorMessage));
                    result = res.Result;
                    if (result.IsCompleted)
                    {
                        return new CardTypeResponse
                        {
                            Result = new ResultType
                            {
                                Code = CommandStatusType.Cancelled,
                                Message = locale.PosTransactionCancelledByCustomer
                            },
                            CardType = CardType.Undefined
                        };
                    }

                    Log.Write($"GetCardType: Error. DisplayForm: {res.Result}", Logger.RecordType.Error);
                    return new CardTypeResponse
                    {
                        Result = res.Result,
                        CardType = CardType.Undefined
                    };

                // A carriage return selects Credit, but only when the state count is not exactly
                // two; with two states it falls through to the default case.
                case "\r" when response.ButtonsStates.Length != 2:
                    return new CardTypeResponse()
                    {
                        Result = DeviceFramework.CommonTypes.ResultType.Completed,
                        CardType = DeviceFramework.CommonTypes.CardType.Credit
                    };

                // Button mode maps the key letter; list mode reads the second button state as a
                // 1-based item number, so it relies on the terminal returning at least two states.
                default:
                    return new CardTypeResponse
                    {
                        Result = DeviceFramework.CommonTypes.ResultType.Completed,
                        CardType = !selectCardTypeFormUseList
                            ? GetCardTypeById(code, txnData.IsGiftCardEnabled && !txnData.IsLoyaltyCardEnabled)
                            : GetCardTypeByListItemNumber(orderedCardTypes, (string)response.ButtonsStates[1].Value
                        )
                    };
            }
        }

        /// <summary>
        /// Configured order first, limited to enabled types, then any other enabled types in enum
        /// declaration order. With order [Debit, Credit] and Credit, Debit and Gift enabled, the
        /// result is [Debit, Credit, Gift].
        /// </summary>
        private List<CardType> GetOrderedCardTypesList(TransactionData txnData)
        {
            CardType[] cardTypeSelectOrder = Config.TransConfig.CardTypeSelectOrder;

            List<CardType> orderedCardTypes =
                cardTypeSelectOrder.Where(cardType => IsCardTypeEnabled(txnData, cardType)).ToList();

            IEnumerable<CardType> remainingCardTypes = Enum.GetValues(typeof(CardType)).Cast<CardType>()
                .Where(cardType => IsCardTypeEnabled(txnData, cardType) && orderedCardTypes.All(ct => cardType != ct));

            orderedCardTypes.AddRange(remainingCardTypes);

            return orderedCardTypes;
        }

        /// <summary>
        /// Undefined and any value not listed return false, so they never enter the list.
        /// </summary>
        private static bool IsCardTypeEnabled(TransactionData txnData, CardType cardType)
        {
            switch (cardType)
            {
                case CardType.Credit: return txnData.IsCreditEnabled;
                case CardType.Debit: return txnData.IsDebitEnabled;
                case CardType.EbtFood: return txnData.IsEbtFoodStampsEnabled;
                case CardType.EbtCash: return txnData.IsEbtCashDisbursementEnabled || txnData.IsEbtCashBenefitsEnabled;
                case CardType.Gift: return txnData.IsGiftCardEnabled;
                case CardType.Loyalty: return txnData.IsLoyaltyCardEnabled;

                default: return false;
            }
        }

        /// <summary>
        /// Gives the localized label shown in LIST1; types with no label give an empty string.
        /// </summary>
        private static string GetCardTypeItemName(CardType cardType, Locale locale)
        {
            switch (cardType)
            {
                case CardType.Credit: return locale.ButtonCredit;
                case CardType.Debit: return locale.ButtonDebit;
                case CardType.EbtFood: return locale.ButtonEbtFood;
                case CardType.EbtCash: return locale.ButtonEbtCash;
                case CardType.Gift: return locale.ButtonGift;
                case CardType.Loyalty: return locale.ButtonLoyalty;

                default: return "";
            }
        }

        /// <summary>
        /// Cancelled and CancelledByAttendant both become CancelledByAttendant with the attendant
        /// text, connection loss stays ConnectionLost, and every other failure becomes Rejected.
        /// </summary>
        private static CardTypeResponse GetCardTypeError(ResultType result, Locale locale)
        {
            if (result.Code == CommandStatusType.CancelledByAttendant ||
                result.Code == CommandStatusType.Cancelled)
            {
                return new CardTypeResponse
                {
                    Result = new ResultType
                    {
                        Code = CommandStatusType.CancelledByAttendant,
                        Message = locale.PosTransactionCancelledByAttendant
                    },
                    CardType = CardType.Undefined
                };
            }

            if (result.Code == CommandStatusType.ConnectionLost
                || result.Code == CommandStatusType.ConnectionLost)
            {
                return new CardTypeResponse
                {
                    Result = new ResultType
                    {
                        Code = CommandStatusType.ConnectionLost,
                        Message = locale.PosDeviceConnectionLost
                    },
                    CardType = CardType.Undefined
                };
            }

            return new CardTypeResponse
            {
                Result = new ResultType
                {
                    Code = CommandStatusType.Rejected,
                    Message = "Error while waiting for the selection of the card type"
                },
                CardType = CardType.Undefined
            };
        }

        /// <summary>
        /// Turns a 1-based item number back into a type. With [Debit, Credit, Gift], "2" gives
        /// Credit, while "0", "4" or a non-numeric value gives Undefined, as does a null or empty
        /// list.
        /// </summary>
        private static CardType GetCardTypeByListItemNumber(IReadOnlyList<CardType> cardTypes, string cardTypeId)
        {
            if (cardTypes == null || cardTypes.Count == 0)
                return CardType.Undefined;

            return int.TryParse(cardTypeId, out var number) && number <= cardTypes.Count && number > 0
                ? cardTypes[number - 1]
                : CardType.Undefined;
        }

        /// <summary>
        /// The letters A to D line up with the btna to btnd buttons built in GetCardType: debit,
        /// credit, EBT cash and EBT food.
        /// </summary>
        private static CardType GetCardTypeById(string cardTypeId, bool giftCardEnabled)
        {
            switch (cardTypeId)
            {
                case "A": return CardType.Debit;
                case "B": return CardType.Credit;
                case "C": return CardType.EbtCash;
                case "D": return CardType.EbtFood;
                // "E" maps to Gift when giftCardEnabled is set, otherwise to Loyalty. This matches
                // the single btne button, which is labelled Loyalty first and Gift only when
                // loyalty is off.
                case "E": return giftCardEnabled ? CardType.Gift : CardType.Loyalty;
                default: return CardType.Undefined;
            }
        }

        /// <summary>
        /// Without deferred amounts this goes straight to the percentage form. With them, the
        /// customer first answers a yes/no ask and then keys an amount.
        /// </summary>
        public override AmountResponse GetTip(TransactionData txnData, CardData cardData = null)
        {
            try
            {
                if (!txnData.IsDeferredAmounts)
                    return SelectTipPercentage(txnData, cardData);

                var locale = txnData.SelectedLocale;

                // The third argument is true when there is no card data or the card is quick chip.
                var response = ConfirmUsingForms(locale.FormCancelYesNoAsk,
                    locale.TipAskPrompt,
                    cardData == null || cardData.IsQuickChip,
                    locale);

                ResultType result = response.Result;

                if (result.IsNotCompleted)
                    return new AmountResponse
                    {
                        Result = response.Result
                    };

                ConfirmStatus confirmStatus = response.ConfirmStatus;

                switch (confirmStatus)
                {
                    // Declining the tip completes with no amount set.
                    case ConfirmStatus.Declined:
                        return new AmountResponse
                        {
                            Result = ResultType.Completed
                        };

                    case ConfirmStatus.Cancelled:
                        return new AmountResponse
                        {
                            Result = new ResultType
                            {
                                Code = CommandStatusType.Cancelled,
                                Message = locale.PosTransactionCancelledByCustomer,
                            }
                        };

                    case ConfirmStatus.Accepted:
                        break;

                    // Any other confirm status counts as a transaction error with NoResponse.
                    default:
                        return new AmountResponse
                        {
                            Result = new ResultType
                            {
                                Code = CommandStatusType.NoResponse,
                                Message = locale.TransactionError
                            }
                        };
                }

                // Reached only after Accepted; a completed entry is returned with just its amount,
                // and a failure keeps the entry's result.
                AmountResponse tipAmount = EnterTipAmount(txnData);
                result = tipAmount.Result;

                return result.IsCompleted
                    ? new AmountResponse
                    {
                        Result = ResultType.Completed,
                        Amount = tipAmount.Amount
                    }
                    : new AmountResponse
                    {
                        Result = tipAmount.Result
                    };
            }
            catch (Exception exception)
            {
                // Any exception from the steps above is returned as NoResponse carrying the
                // exception message.
                return new AmountResponse
                {
                    Result = new ResultType
                    {
                        Code = CommandStatusType.NoResponse,
                        Message = exception.Message
                    }
                };
            }
        }

        /// <summary>
        /// Shows up to four preset tip percentages, plus "N" for none, "O" for another amount and
        /// Escape to cancel, then turns the key into a tip amount.
        /// </summary>
        public AmountResponse SelectTipPercentage(TransactionData txnData, CardData cardData = null)
        {
            Locale locale = txnData.SelectedLocale;
            // The cancel key is hidden when there is no card data.
            var hideCancel = cardData == null;
            int[] tipPercentages = Config.TransConfig.TipPercentages;
            var purchaseAmount = txnData.SaleAmount;

            // The additional-tip prompt is shown when the transaction already carries a requested
            // tip amount.
            var prompt = !txnData.RequestTipAmount.HasValue
                ? locale.TipAskPrompt
                : locale.AdditionalTipAskPrompt;

            lock (TransactionContextLock)
            {
                TransactionContext.ProcessingMessageOverriden = true;
            }

            var formElements = new List<FormElement>
            {
                new FormElement(FormElementType.Text, "PROMPTTIP1", prompt)
            };

            // Zero entries are dropped and at most four are kept; [0, 15, 18, 20, 25] gives [15,
            // 18, 20, 25].
            int[] nonZeroPercentages = tipPercentages
                .Where(percentage => percentage != 0)
                .Take(4)
                .ToArray();

            formElements.AddRange(nonZeroPercentages.Select(percentage =>
                new FormElement(FormElementType.Button, "btn" + formElements.Count, $"{percentage}%")));

            var numPercentageTip = nonZeroPercentages.Length;

            // Slots btn1 to btn4 get "S" when a percentage fills the slot and "H" otherwise; two
            // percentages give S, S, H, H.
            for (var i = 1; i < 5; i++)
                formElements.Add(
                    new FormElement(FormElementType.Button, "btn" + i, i <= numPercentageTip ? "S" : "H"));

            // btno gets "H" only when no configured percentage is zero and the device system type
            // is Upp; otherwise it gets "S".
            bool hasZeroPercentageTip = tipPercentages.All(percentage => percentage != 0);
            bool existRequestTipAmount = RalteRenConfig.DeviceSystemType == DeviceSystemType.Upp;
            formElements.Add(new FormElement(FormElementType.Button, "btno", hasZeroPercentageTip && existRequestTipAmount ? "H" : "S"));

            Log.Write($"DisplayForm: {locale.FormTipEntry}; {locale.TipSelectPrompt.Replace("\n", "\\n")}", Logger.RecordType.Hal);
            DisplayFormResponse response = DisplayForm(locale.FormTipEntry, true, hideCancel, locale, formElements.ToArray());
            ResultType result = response.Result;

            // A failed form is returned as is, with no amount.
            if (result.IsNotCompleted)
                return new AmountResponse
                {
                    Result = result
                };

            if (response.ButtonsStates == null || response.ButtonsStates.Length == 0)
                return new AmountResponse
                {
                    Result = new ResultType
                    {
                        Code = CommandStatusType.InvalidResponse,
                        Message = "Terminal returned invalid response"
                    }
                };

            // The first button state holds the key pressed, compared below as a string.
            var code = (string)response.ButtonsStates[0].Value;

            switch (code)
            {
                // "N" completes with no amount, meaning no tip.
                case "N":
                    return new AmountResponse
                    {
                        Result = ResultType.Completed
                    };
                case "\u001B":
                    return new AmountResponse
                    {
                        Result = new ResultType
                        {
                            Code = CommandStatusType.Cancelled,
                            Message = locale.PosTransactionCancelledByCustomer,
                        }
                    };
                default:
                    {
                        switch (code)
                        {
                            // "O" switches to keying another amount on the tip entry form.
                            case "O":
                                return EnterTipAmount(txnData);
                        }

                        // Any other non-numeric key is rejected as an invalid selection.
                        if (!int.TryParse(code, out var btnnIndex))
                            return new AmountResponse
                            {
                                Result = new ResultType
                                {
                                    Code = CommandStatusType.InvalidResponse,
                                    Message = $"Tip selection is invalid"
                                }
                            };

                        // The key is a 1-based slot number into the non-zero percentages shown on
                        // btn1 to btn4.
                        var percentage = nonZeroPercentages[btnnIndex - 1];
                        // With SaleAmount 2000 and a 15 percent slot, the tip is 2000 * 15 / 100 =
                        // 300.
                        var tipAmount = purchaseAmount * percentage / 100;

                        return new AmountResponse
                        {
                              Result = ResultType.Completed,
                              Amount = tipAmount
                        };
                    }
            }
        }

        /// <summary>
        /// The cash back form: the first four non-zero preset amounts on btn1 to btn4, the customer's
        /// key the slot number, "O" another amount keyed in cents, "N" none and Escape a cancel.
        /// </summary>
        public override AmountResponse GetCashback(TransactionData txnData)
        {
            // The prompts below rest on TransactionContext, so the override flag is set under the
            // shared lock first.
            Locale locale = txnData.SelectedLocale;

            lock (TransactionContextLock)
            {
                TransactionContext.ProcessingMessageOverriden = true;
            }

            // As with the tip form, zero amounts are dropped and at most four presets are kept.
            int[] amounts = Config.TransConfig.CashbackPresetAmounts.Where(amount => amount != 0).Take(4).ToArray();
            var formElements = new List<FormElement> { new FormElement(FormElementType.Text, "PROMPT15", locale.CashbackSelectPrompt) };
            // A used slot gets two elements named btnN: the "$" label and the "S" state; an unused
            // slot gets only "H".
            for (var i = 1; i < 5; i++)
            {
                if (i <= amounts.Length)
                    formElements.Add(new FormElement(FormElementType.Button, "btn" + i, $"${amounts[i - 1]}"));
                formElements.Add(new FormElement(FormElementType.Button, "btn" + i, i <= amounts.Length ? "S" : "H"));
            }

            // Before the card is read (cash back asked first) the form has no cancel, as the tip's.
            DisplayFormResponse response = DisplayForm(locale.FormCashback, true, Config.ProcessorConfig.CashbackBeforeCardEntry, locale, formElements.ToArray());
            if (response.Result.IsNotCompleted)
                return new AmountResponse { Result = response.Result };

            // Missing button states give a null key, which matches no case and fails the parse
            // below, so it ends as InvalidResponse.
            var key = response.ButtonsStates?.FirstOrDefault()?.Value as string;
            switch (key)
            {
                case "N":
                    return new AmountResponse { Result = ResultType.Completed };
                case "\u001B":
                    return new AmountResponse
                    {
                        Result = new ResultType { Code = CommandStatusType.Cancelled, Message = locale.PosTransactionCancelledByCustomer }
                    };
                case "O":
                    // Reuses the tip entry routine with the cash back form, prompt and format.
                    return EnterTipAmount(txnData, locale.FormCashbackOther, locale.CashbackEntryPrompt, locale.CashbackEntryFormat);
            }

            // With amounts [20, 40], key "2" returns 40, while "3", "0" or text returns
            // InvalidResponse.
            return int.TryParse(key, out var slot) && slot >= 1 && slot <= amounts.Length
                ? new AmountResponse { Result = ResultType.Completed, Amount = amounts[slot - 1] }
                : new AmountResponse { Result = new ResultType { Code = CommandStatusType.InvalidResponse, Message = "Cashback selection is invalid" } };
        }

        /// <summary>An amount keyed in cents on the tip's entry form, or on the form, prompt and format given.</summary>
        private AmountResponse EnterTipAmount(TransactionData txnData, string formName = null, string prompt = null, string format = null)
        {
            // Called by the tip and cash back paths; only the form, prompt and format differ
            // between them.
            Locale locale = txnData.SelectedLocale;

            lock (TransactionContextLock)
            {
                TransactionContext.ProcessingMessageOverriden = true;
            }

            // Each null argument falls back to the tip form, prompt or format; the three middle
            // arguments are always passed as null.
            NumericInputResponse response = GetNumericInput(formName ?? locale.FormTipEntryOther, prompt ?? locale.TipEntryPrompt, null, null, null, format ?? locale.TipEntryFormat);
            ResultType result = response.Result;

            // A failed or cancelled entry is returned with no amount.
            if (result.IsNotCompleted)
                return new AmountResponse
                {
                    Result = result,
                };

            // The keyed number is in cents and is divided by 100 here, so 1500 keyed gives an
            // amount of 15.
            var tipAmount = response.Number / 100;

            return new AmountResponse
            {
                Result = ResultType.Completed,
                Amount = tipAmount
            };
        }
    }
}
