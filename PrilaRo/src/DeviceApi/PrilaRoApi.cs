/*
 * Drives customer prompts on the terminal during a transaction: choosing a card type, confirming
 * an amount, entering cashback and entering a tip. Each blocking public method runs its async
 * counterpart on the thread pool, waits for it, and rethrows the first inner exception so callers
 * see the original error type instead of an AggregateException. The async methods choose between a
 * form-based flow and an XPI menu flow using Config.PreferForms. Device replies become either a
 * ResultType/CardType tuple or an ErrorException carrying a CommandStatusType and a locale
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using System.Security;
using DeviceFramework.CommonTypes;
using DeviceFramework.Data;

namespace PrilaRo.DeviceApi
{
    /// <summary>
    /// Provides the framework for an API bridge to communicate with PrilaRo devices.
    /// </summary>
    public partial class PrilaRoApi : IDisposable
    {
        #region Work-Flow Helpers

        /// <summary>
        /// Get the type of a card that was swipped to the terminal.
        /// </summary>
        /// <param name="creditEnabled"></param>
        /// <param name="debitEnabled"></param>
        /// <param name="giftCardEnabled"></param>
        /// <param name="loyaltyCardEnabled"></param>
        /// <param name="order"></param>
        /// <param name="locale"></param>
        public Tuple<ResultType, CardType> GetMsrCardType(bool creditEnabled, bool debitEnabled, bool giftCardEnabled, bool loyaltyCardEnabled, CardType[] order, Locale locale)
        {
            // Task.Run moves the awaited chain onto a pool thread, and task.Result blocks until it
            // finishes. The catch rethrows only the first inner exception of the
            // AggregateException.
            try { using ( Task< Tuple<ResultType, CardType> > task = Task.Run( async () => { // <-- all code below this line is now scoped.
                return await GetMsrCardTypeAsync(creditEnabled, debitEnabled, giftCardEnabled, loyaltyCardEnabled, order, locale);
            })) { return task.Result; } }
            catch ( AggregateException ex ) { throw ex.InnerExceptions[0]; }
        }
        /// <summary>
        /// Counts the enabled flags and asks the device only when two or more card types are
        /// enabled. With none enabled it returns InvalidRequest with CardType.Undefined. With
        /// exactly one enabled it returns that type as Completed without showing anything.
        /// </summary>
        public async Task<Tuple<ResultType, CardType>> GetMsrCardTypeAsync(bool creditEnabled, bool debitEnabled, bool giftCardEnabled, bool loyaltyCardEnabled, CardType[] order, Locale locale)
        {
            // First make sure at least one option is enabled.
            int enabledCount = new bool[] { debitEnabled, creditEnabled, giftCardEnabled, loyaltyCardEnabled }.Count(flag => flag);
            // Example: all four flags false gives enabledCount 0, so this returns at once and no
            // device command is sent.
            if ( enabledCount == 0 ) return new Tuple<ResultType, CardType>(new ResultType() { Code = CommandStatusType.InvalidRequest, Message = "All supported card types is disabled in the transaction configuration." }, CardType.Undefined);
            // If only one card type enabled, we do it silently.
            if ( enabledCount == 1 ) {
                CardType cardType;
                // Exactly one flag is true here, so the order of these checks cannot change the
                // result.
                if (creditEnabled) cardType = CardType.Credit;
                else if (debitEnabled) cardType = CardType.Debit;
                else if (giftCardEnabled) cardType = CardType.Gift;
                else cardType = CardType.Loyalty;
                return new Tuple<ResultType, CardType>(ResultType.Completed, cardType);
            }
            // Display card type selection menu.
            Tuple<ResultType, CardType> selectedCardType;
            // Only the forms flow receives the caller's order and locale. The XPI flow uses its
            // own fixed order and Locale.Default().
            if ( Config.PreferForms ) selectedCardType = await GetCardTypeFormsAsync(creditEnabled, debitEnabled, giftCardEnabled, loyaltyCardEnabled, order, locale);
            else selectedCardType = await GetCardTypeXpiAsync(creditEnabled, debitEnabled, giftCardEnabled, loyaltyCardEnabled);
            return selectedCardType;
        }
        /// <summary>
        /// Builds a fixed-order list of Loyalty, Credit, Debit and Gift, skipping disabled types,
        /// and shows up to four labels in an XPI menu. Example: with credit and gift enabled the
        /// list is [Credit, Gift], so option1 is "CREDIT" and option2 is "Gift Card". A reply of
        /// "11" maps to index 1, which is Gift.
        /// </summary>
        private async Task<Tuple<ResultType, CardType>> GetCardTypeXpiAsync(bool creditEnabled, bool debitEnabled, bool giftCardEnabled, bool loyaltyCardEnabled)
        {
            // Error messages in this path come from the default locale, not from a caller-supplied
            // one.
            var locale = Locale.Default();
            var enabledCardTypes = new List<Tuple<CardType, string>>();
            
            // We have to try to keep the options in the preferred order.
            if (loyaltyCardEnabled) { enabledCardTypes.Add(new Tuple<CardType, string>(CardType.Loyalty, "Rewards Card")); }
            if (creditEnabled) { enabledCardTypes.Add(new Tuple<CardType, string>(CardType.Credit, "CREDIT")); }
            if (debitEnabled) { enabledCardTypes.Add(new Tuple<CardType, string>(CardType.Debit, "DEBIT")); }
            if (giftCardEnabled) { enabledCardTypes.Add(new Tuple<CardType, string>(CardType.Gift, "Gift Card")); }
            // Unused menu slots are passed as empty strings, so a three-type menu still sends four
            // options.
            var option1 = enabledCardTypes.Count > 0 ? enabledCardTypes[0].Item2 : "";
            var option2 = enabledCardTypes.Count > 1 ? enabledCardTypes[1].Item2 : "";
            var option3 = enabledCardTypes.Count > 2 ? enabledCardTypes[2].Item2 : "";
            var option4 = enabledCardTypes.Count > 3 ? enabledCardTypes[3].Item2 : "";
            
            // Keep asking them what card they want to use until they choose an enabled one.
            StandardResponse response;
            // The menu is shown again whenever the reply is "00" or "04". Any other code ends the
            // loop.
            do {
                response = await DisplayMenuXpiAsync("Please\nSelect", option1, option2, option3, option4);
                // A failed command result throws before ResponseCode is read, so the codes below
                // are only seen for completed commands.
                response.Result.ThrowIfResultNotCompleted(locale);
                // Timeout ("02") and customer cancel ("03") return a Cancelled tuple, and abort
                // ("01") returns Rejected. None of these throws. Any other code falls through to
                // the loop condition.
                switch (response.ResponseCode) {
                    case "02": // Timeout
                        return new Tuple<ResultType, CardType>(new ResultType() { Code = CommandStatusType.Cancelled, Message = "Cancelled due to a timeout during the card type selection." }, CardType.Undefined);
                    case "03": // Customer pressed cancel.
                        return new Tuple<ResultType, CardType>(new ResultType() { Code = CommandStatusType.Cancelled, Message = "Cancelled by the customer." }, CardType.Undefined);
                    case "01": // Abort
                        return new Tuple<ResultType, CardType>(new ResultType() { Code = CommandStatusType.Rejected, Message = "Error while waiting for the selection of the card type." }, CardType.Undefined);
                };
            } while (response.ResponseCode == "00" || response.ResponseCode == "04");
            // Codes "10" to "13" map to menu slots 0 to 3. Any other code that left the loop is
            // raised as a Rejected error that includes the code.
            CardType cardTypeSelected;
            int selectedIndex;
            if (response.ResponseCode == "10") {     // Option 1 selected.
                selectedIndex = 0;
            } else if (response.ResponseCode == "11") { // Option 2 selected.
                selectedIndex = 1;
            } else if (response.ResponseCode == "12") { // Option 3 selected.
                selectedIndex = 2;
            } else if (response.ResponseCode == "13") { // Option 4 selected.
                selectedIndex = 3;
            } else {
                throw new ErrorException("2", "Error", String.Format("Error '{0}' occured while waiting for the card type selection.", response.ResponseCode), CommandStatusType.Rejected, locale.TransactionError, "E");
            }
            // A reply for an empty slot throws InvalidResponse. Example: with two types enabled,
            // "12" gives index 2, and Count 2 is not greater than 2.
            if (enabledCardTypes.Count <= selectedIndex) throw new ErrorException("2", "Error", "Card type selection is invalid, it is out of range.", CommandStatusType.InvalidResponse, locale.TransactionError, "E");
            cardTypeSelected = enabledCardTypes[selectedIndex].Item1;
            return new Tuple<ResultType, CardType>(ResultType.Completed, cardTypeSelected); // Card type selected.
        }
        /// <summary>
        /// Captions 1 and 2 take the first two lines of CardTypeSelectPrompt, and each enabled type
        /// gets a button caption numbered from 3 in the given order. The form name is
        /// FormSelectButtons followed by the button count. Example: with the default order and only
        /// debit and gift enabled, Debit is "3" and Gift is "4", and the form is FormSelectButtons
        /// + "2". A ControlId of "4" then returns cardTypes[1], which is Gift.
        /// </summary>
        private async Task<Tuple<ResultType, CardType>> GetCardTypeFormsAsync(bool creditEnabled, bool debitEnabled, bool giftCardEnabled, bool loyaltyCardEnabled, CardType[] order, Locale locale)
        {   
            // We have to try to keep the options in the preferred order.
            var properties = new List<FormProperty>() {
                new FormProperty("1", locale.CardTypeSelectPrompt.Split('\n')[0], FormControlAction.SetPropValue, FormPropertyName.CAPTION),
                new FormProperty("2", locale.CardTypeSelectPrompt.Split('\n').Length > 1 ? locale.CardTypeSelectPrompt.Split('\n')[1] : "", FormControlAction.SetPropValue, FormPropertyName.CAPTION)
            };
            
            // An order that is null or does not have exactly four entries is replaced by Debit,
            // Credit, Loyalty, Gift. A four-entry order is used as given, including repeated
            // entries.
            if ( order == null || order.Length != 4 ) order = new CardType[] { CardType.Debit, CardType.Credit, CardType.Loyalty, CardType.Gift };
            
            // index counts the buttons added, and cardTypes keeps the same order, so a button
            // number minus 3 is an index into cardTypes.
            int index = 0;
            List<CardType> cardTypes = new List<CardType>();
            // Each case ends in continue, which moves on to the next foreach item. Values not
            // listed, such as Undefined, match no case and add no button.
            foreach ( CardType cardType in order ) switch ( cardType ) {
                case CardType.Debit: if ( !debitEnabled ) continue;
                    cardTypes.Add(CardType.Debit);
                    // The post-increment gives the first button id "3", the second "4", and so on.
                    // index ends equal to the number of buttons.
                    properties.Add(new FormProperty((index++ + 3).ToString(CultureInfo.InvariantCulture), locale.ButtonDebit, FormControlAction.SetPropValue, FormPropertyName.CAPTION)); continue;
                case CardType.Credit: if ( !creditEnabled ) continue;
                    cardTypes.Add(CardType.Credit);
                    properties.Add(new FormProperty((index++ + 3).ToString(CultureInfo.InvariantCulture), locale.ButtonCredit, FormControlAction.SetPropValue, FormPropertyName.CAPTION)); continue;
                case CardType.Loyalty: if ( !loyaltyCardEnabled ) continue;
                    cardTypes.Add(CardType.Loyalty);
                    properties.Add(new FormProperty((index++ + 3).ToString(CultureInfo.InvariantCulture), locale.ButtonLoyalty, FormControlAction.SetPropValue, FormPropertyName.CAPTION)); continue;
                case CardType.Gift: if ( !giftCardEnabled ) continue;
                    cardTypes.Add(CardType.Gift);
                    properties.Add(new FormProperty((index++ + 3).ToString(CultureInfo.InvariantCulture), locale.ButtonGift, FormControlAction.SetPropValue, FormPropertyName.CAPTION)); continue;
            }
            
            // Ask them what card they want to use.
            var eventData = await DisplayFormAsync(locale.FormSelectButtons + index.ToString(), true, FormResponseType.FirstResponse, properties.ToArray());
            // A failed form result throws before ControlId is examined.
            eventData.Result.ThrowIfResultNotCompleted(locale);
            // Parse the selected button index.
            int index2;
            // A ControlId that is not an integer is reported as InvalidResponse.
            if (!int.TryParse(eventData.ControlId, out index2)) throw new ErrorException("2", "Error", "The device returned an invalid response.", CommandStatusType.InvalidResponse, locale.TransactionError, "E");
            // Control "7" is the cancel control and throws Cancelled, whereas the XPI flow returns
            // a Cancelled tuple instead of throwing.
            if (eventData.ControlId == "7") throw new ErrorException("2", "Error", "Customer pressed Cancel.", CommandStatusType.Cancelled, locale.TransactionCancelled, "E");
            // Subtracting 3 turns the button id back into the position in cardTypes.
            return new Tuple<ResultType, CardType>(ResultType.Completed, cardTypes[index2 - 3]); // Card type selected.
        }
        
        /// <summary>
        /// Confirm an amount.
        /// </summary>
        /// <param name="amount"></param>
        /// <param name="hint"></param>
        /// <param name="amountName"></param>
        /// <param name="promptText"></param>
        /// <param name="locale"></param>
        /// <param name="itemizedTotalList"></param>
        public void ConfirmAmount(decimal amount, string hint, string amountName, string promptText, Locale locale, params KeyValuePair<string, decimal>[] itemizedTotalList)
        {
            // Same blocking pattern as the other wrappers, but it uses task.Wait because no value
            // is returned.
            try { using ( Task task = Task.Run( async () => { // <-- all code below this line is now scoped.
                await ConfirmAmountAsync(amount, hint, amountName, promptText, locale, itemizedTotalList);
            })) { task.Wait(); } }
            catch ( AggregateException ex ) { throw ex.InnerExceptions[0]; }
        }
        /// <summary>
        /// Only the forms flow uses itemizedTotalList; the XPI flow confirms the total alone.
        /// </summary>
        private async Task ConfirmAmountAsync(decimal amount, string hint, string amountName, string promptText, Locale locale, params KeyValuePair<string, decimal>[] itemizedTotalList)
        {
            if ( Config.PreferForms ) await ConfirmAmountFormsAsync(amount, hint, amountName, promptText, locale, itemizedTotalList);
            else await ConfirmAmountXpiAsync(amount, hint, amountName, promptText, locale);
        }
        /// <summary>
        /// Caption 1 is always promptText. The method returns normally when the customer accepts
        /// and throws Cancelled when they decline.
        /// </summary>
        private async Task ConfirmAmountFormsAsync(decimal amount, string hint, string amountName, string promptText, Locale locale, params KeyValuePair<string, decimal>[] itemizedTotalList)
        {
            var properties = new List<FormProperty>() { new FormProperty("1", promptText, FormControlAction.SetPropValue, FormPropertyName.CAPTION) };
            string formName;
            FormEventData eventData;
            
            // If no itemized list, just use a msg box with the total amount.
            if ( itemizedTotalList.Length == 0 || itemizedTotalList.Length > 4 ) {
                // With no items or more than four, a simple confirm form is used. Caption 2 is the
                // uppercased hint, or absent if the hint is blank, and caption 3 is the amount.
                formName = locale.FormConfirmAmount;
                if (!string.IsNullOrWhiteSpace(hint)) properties.Add(new FormProperty("2", hint.ToUpper(), FormControlAction.SetPropValue, FormPropertyName.CAPTION));
                // The N2 format uses the current culture. Example: 1234.5 shows as "$1,234.50"
                // under en-US.
                properties.Add(new FormProperty("3", String.Format("${0:N2}", amount), FormControlAction.SetPropValue, FormPropertyName.CAPTION));
            }
            // Otherwise, use a form which provides an itemized display.
            else {
                // Each item row pairs its key sized to 14 characters with its invariant N2 value
                // sized to 12. The separator row and the "Total" row keep the same 14-then-12
                // column split.
                formName = locale.FormConfirmTotalAmount;
                List<string> totals = itemizedTotalList.Select(item => item.Key.ToFixedSize(14, Align.Left, ".", ' ') + item.Value.ToString("N2", CultureInfo.InvariantCulture).ToFixedSize(12, Align.Right, ".", ' ')).ToList();
                totals.Add("              ------------");
                totals.Add(String.Format("Total         {0}", ("$ " + amount.ToString("N2", CultureInfo.InvariantCulture)).ToFixedSize(12, Align.Right, ".", ' ')));
                // Row captions start at id 3 when there are fewer than five rows, and at 2
                // otherwise. Example: two items make four rows with ids 3 to 6, and four items
                // make six rows with ids 2 to 7.
                int index = totals.Count < 5 ? 3 : 2;
                foreach (var total in totals) properties.Add(new FormProperty((index++).ToString(CultureInfo.InvariantCulture), total, FormControlAction.SetPropValue, FormPropertyName.CAPTION));
            }
            
            // Display the form and parse the response.
            eventData = await DisplayFormAsync(formName, true, FormResponseType.FirstResponse, properties.ToArray());
            // After the result check, control "4" or "8" means the customer declined, and any
            // other control counts as acceptance.
            eventData.Result.ThrowIfResultNotCompleted(locale);
            // Parse the selected button index.
            if ( eventData.ControlId == "4" || eventData.ControlId == "8" ) throw new ErrorException("2", "Error", String.Format("Customer declined {0} amount.", (amountName ?? "").ToLower()), CommandStatusType.Cancelled, locale.TransactionCancelled, "E");
        }
        /// <summary>
        /// TrimEnd removes every trailing '?', not only the last one. A leading newline is added
        /// when the prompt has no line break. Example: "Total OK?" with 5 becomes "\nTotal
        /// OK\n$5.00 - OK?".
        /// </summary>
        private async Task ConfirmAmountXpiAsync(decimal amount, string hint, string amountName, string promptText, Locale locale)
        {
            // Remove the last character if it is a question mark.
            if ( promptText.EndsWith("?") ) promptText = promptText.TrimEnd(new char[] { '?' });
            var prompt = (promptText.Count(ch => ch == '\n') == 0 ? "\n" : "") + promptText + "\n" + String.Format("${0:F2} - OK?", amount);
            // Keep prompting until an OK or cancel response is received.
            Tuple<ResultType, string> responseButton;
            // Replies "1" and "4" show the prompt again. Once the loop ends, "0" is acceptance and
            // any other reply throws Cancelled.
            do {
                responseButton = await PromptConfirmXpiAsync(prompt);
                // A failed command result throws inside the loop, so the reply code is only
                // checked for completed commands.
                responseButton.Item1.ThrowIfResultNotCompleted(locale);
            } while (responseButton.Item2 == "1" || responseButton.Item2 == "4");
            // Check for a cancel response.
            if ( responseButton.Item2 != "0" ) throw new ErrorException("2", "Error", String.Format("Customer declined {0} amount.", (amountName ?? "").ToLower()), CommandStatusType.Cancelled, locale.TransactionCancelled, "E");
        }

        #region Cashback

        /// <summary>
        /// Prompts the user for a cashback amount.
        /// </summary>
        public decimal GetCashback(int[] presetAmounts, Locale locale)
        {
            // Blocks on GetCashbackAsync and unwraps the AggregateException, like the other
            // synchronous wrappers.
            try { using ( Task<decimal> task = Task.Run( async () => { // <-- all code below this line is now scoped.
                return await GetCashbackAsync(presetAmounts, locale);
            })) { return task.Result; } }
            catch ( AggregateException ex ) { throw ex.InnerExceptions[0]; }
        }
        
        /// <summary>
        /// Prompts the user for a cashback amount.
        /// </summary>
        public async Task<decimal> GetCashbackAsync(int[] presetAmounts, Locale locale)
        {
            decimal cashback;
            // The XPI flow does not use presetAmounts; it only asks for an amount.
            if ( Config.PreferForms ) cashback = await GetCashbackFormsAsync(presetAmounts, locale);
            else cashback = await GetCashbackXpiAsync(presetAmounts, locale);
            return cashback;
        }

        /// <summary>
        /// Prompts the user for a cashback amount.
        /// </summary>
        public async Task<decimal> GetCashbackFormsAsync(int[] presetAmounts, Locale locale)
        {
            // The form flow has up to three steps. It first asks yes/no, then offers preset
            // buttons, then falls back to free amount entry. Declining at the first question
            // returns 0 instead of throwing.
            FormEventData eventData;
            
            // Ask if they want cashback.
            eventData = await DisplayFormAsync(locale.FormCancelYesNoAsk, true, FormResponseType.FirstResponse, new FormProperty[] { 
                new FormProperty("1", locale.CashbackAskPrompt.Split('\n')[0], FormControlAction.SetPropValue, FormPropertyName.CAPTION),
                new FormProperty("2", locale.CashbackAskPrompt.Split('\n').Length > 1 ? locale.CashbackAskPrompt.Split('\n')[1] : "", FormControlAction.SetPropValue, FormPropertyName.CAPTION),
            });
            // Control "3" is cancel and throws. Control "4" is Yes. Any other control returns zero
            // cashback.
            eventData.Result.ThrowIfResultNotCompleted(locale);
            if ( eventData.ControlId == "3" ) throw new ErrorException("2", "Error", "Customer pressed Cancel.", CommandStatusType.Cancelled, locale.TransactionCancelled, "E");
            if ( eventData.ControlId != "4" ) return 0.00M; // Didn't press Yes button.
            
            // If preset amounts were provided, let them choose one.
            if ( presetAmounts != null && presetAmounts.Length > 0 ) {
                // Only the first four preset amounts become buttons, with ids from 3. A preset of
                // 0 becomes the "other amount" button.
                var properties = new List<FormProperty>() {
                    new FormProperty("1", locale.CashbackSelectPrompt.Split('\n')[0], FormControlAction.SetPropValue, FormPropertyName.CAPTION),
                    new FormProperty("2", locale.CashbackSelectPrompt.Split('\n').Length > 1 ? locale.CashbackSelectPrompt.Split('\n')[1] : "", FormControlAction.SetPropValue, FormPropertyName.CAPTION)
                };
                int optionCount = 0;
                // Example: presets {10, 20, 0} give buttons "$10", "$20" and ButtonOtherAmount
                // with ids 3, 4 and 5, shown on FormSelectButtons + "3".
                for ( ; (optionCount < presetAmounts.Length) && optionCount < 4; optionCount++ ) properties.Add(new FormProperty((optionCount + 3).ToString(CultureInfo.InvariantCulture), presetAmounts[optionCount] == 0 ? locale.ButtonOtherAmount : String.Format("${0}", presetAmounts[optionCount]), FormControlAction.SetPropValue, FormPropertyName.CAPTION));
                // The selection form is shown only with two or more buttons. A single preset goes
                // straight to amount entry.
                if (optionCount > 1) {
                    eventData = await DisplayFormAsync(locale.FormSelectButtons + optionCount.ToString(), true, FormResponseType.FirstResponse, properties.ToArray());
                    // Control "7" is the cancel control on this form and throws Cancelled; other
                    // ids are parsed below.
                    eventData.Result.ThrowIfResultNotCompleted(locale);
                    if (eventData.ControlId == "7") throw new ErrorException("2", "Error", "Customer pressed Cancel.", CommandStatusType.Cancelled, locale.TransactionCancelled, "E");
                    // Parse the selected button index.
                    int controlIndex;
                    if (!int.TryParse(eventData.ControlId, out controlIndex)) throw new ErrorException("2", "Error", "The device returned an invalid response.", CommandStatusType.InvalidResponse, locale.TransactionError, "E");
                    // Did they select a preset amount or other amount.
                    int tempAmount = presetAmounts[controlIndex - 3];
                    // The int preset is returned as a decimal, so a $20 button yields 20.
                    if (tempAmount != 0) return tempAmount; // Preset amount selected.
                }
            }
            
            // Prompt for a cashback amount.
            eventData = await DisplayFormAsync(locale.FormAmountEntry, true, FormResponseType.FirstResponse, new FormProperty[] {
                new FormProperty("1", locale.CashbackEntryPrompt, FormControlAction.SetPropValue, FormPropertyName.CAPTION)
            });
            // A ControlData of exactly "1" is treated as cancel on the entry form.
            eventData.Result.ThrowIfResultNotCompleted(locale);
            if (eventData.ControlData == "1") throw new ErrorException("2", "Error", "Customer pressed Cancel.", CommandStatusType.Cancelled, locale.TransactionCancelled, "E");
            // Convert response string to a number.
            decimal cashBackAmount;
            // The first character of ControlData is dropped, the rest is trimmed of leading spaces
            // and parsed with the invariant culture. A non-numeric remainder is reported as an
            // invalid response.
            if (!decimal.TryParse(eventData.ControlData.Substring(1).TrimStart(), NumberStyles.Number, CultureInfo.InvariantCulture, out cashBackAmount)) throw new ErrorException("2", "Error", "The device returned cashback amount that cannot be parsed to a number.", CommandStatusType.InvalidResponse, locale.TransactionError, "E");
            return cashBackAmount;
        }
        
        /// <summary>
        /// Prompts the user for a cashback amount.
        /// </summary>
        public async Task<decimal> GetCashbackXpiAsync(int[] presetAmounts, Locale locale)
        {
            // Get the cashback amount.
            var values = await PromptAmountEntryXpiAsync(locale.CashbackEntryPrompt, "010");
            // The XPI flow returns the entered amount directly and throws if the entry command did
            // not complete.
            values.Item1.ThrowIfResultNotCompleted(locale);
            return values.Item2;
        }

        #endregion Cashback

        #region Tip Entry

        /// <summary>
        /// Gets a tip from the customer.
        /// </summary>
        /// <param name="promptText"></param>
        /// <param name="amount"></param>
        /// <param name="percentages"></param>
        /// <param name="locale"></param>
        public decimal GetTip(string promptText, decimal amount, int[] percentages, Locale locale)
        {
            // Blocks on GetTipAsync and rethrows the first inner exception, like the other
            // synchronous wrappers.
            try { using ( Task<decimal> task = Task.Run( async () => { // <-- all code below this line is now scoped.
                return await GetTipAsync(promptText, amount, percentages, locale);
            })) { return task.Result; } }
            catch ( AggregateException ex ) { throw ex.InnerExceptions[0]; }
        }
        
        /// <summary>
        /// Gets a tip from the customer.
        /// </summary>
        /// <param name="promptText"></param>
        /// <param name="amount"></param>
        /// <param name="percentages"></param>
        /// <param name="locale"></param>
        public async Task<decimal> GetTipAsync(string promptText, decimal amount, int[] percentages, Locale locale)
        {
            decimal tipAmount;
            // The transaction amount is passed only to the forms flow; the XPI flow receives only
            // the prompt, the percentages and the locale.
            if ( Config.PreferForms ) tipAmount = await GetTipFormsAsync(promptText, amount, percentages, locale);
            else tipAmount = await GetTipXpiAsync(promptText, percentages, locale);
            return tipAmount;
        }
        #endregion Tip Entry
        #endregion Work-Flow Helpers
    }
}
