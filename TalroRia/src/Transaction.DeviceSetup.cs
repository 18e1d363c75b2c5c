/*
 * Prepares a payment terminal for one transaction and reports progress to the host.
 * ConfigureDeviceForTransaction reads each device configuration block through _cmdMgr. It builds a
 * list of only the parameters it wants changed, applies that list with Update and writes the block
 * back. Along the way it copies derived settings such as tip keys, cashback keys and allowed
 * payment types into _state. ShowLineItems turns the amounts in _state into fixed-width text rows
 * and queues them as device variables after a soft reset. SendStatus prefixes a message with the
 * card source and payment type and hands it to the host callback on a separate task.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Threading;
using RaldaRio;
using RaldaRio.Commands;
using RaldaRio.Configuration;

namespace TalroRia
{
    public partial class Transaction : IDisposable
    {
        #region Supporting Classes
        /// <summary>
        /// Pairs each name with its own ManualResetEvent, so one event can be signalled by name
        /// while the whole set is waited on through the array. Events holds the same objects as the
        /// dictionary, in the order the names were given.
        /// </summary>
        private class MultipleEventWait
        {
            private Dictionary<string, ManualResetEvent> _manualResetEvents = null;
            private ManualResetEvent[] _events = null;

            /// <summary>
            /// Returns the live array rather than a copy; after Clear it is null.
            /// </summary>
            public ManualResetEvent[] Events
            {
                get
                {
                    return this._events;
                }
            }

            /// <summary>
            /// All events start unsignalled. A duplicate name makes Dictionary.Add throw
            /// ArgumentException partway through, after the earlier events have already been
            /// created.
            /// </summary>
            public MultipleEventWait(string[] eventNames)
            {
                this._manualResetEvents = new Dictionary<string, ManualResetEvent>(eventNames.Length);
                this._events = new ManualResetEvent[eventNames.Length];

                int i = 0;
                foreach (string s in eventNames)
                {
                    ManualResetEvent mre = new ManualResetEvent(false);
                    this._manualResetEvents.Add(s, mre);
                    this._events[i++] = mre;
                }
            }

            /// <summary>
            /// An unknown name throws KeyNotFoundException. Because the event is manual-reset, it
            /// stays signalled for every later wait until something resets it.
            /// </summary>
            public void Set(string eventName)
            {
                this._manualResetEvents[eventName].Set();
            }

            /// <summary>
            /// Disposes every event and drops both collections. After this, Set, Events and a
            /// second Clear all meet null fields.
            /// </summary>
            public void Clear()
            {
                foreach (ManualResetEvent e in this._events)
                {
                    e.Dispose();
                }

                this._events = null;
                this._manualResetEvents = null;
            }
        }
        #endregion

        #region SC Device Control Methods
        /// <summary>
        /// Each block follows the same sequence: read, build a list, Update, Write. Reading first
        /// means parameters not in the list keep their device values, and only listed ones are
        /// overwritten. Block order matters because the cashback, EMV and card sections depend on
        /// _state.DoKeyedEntry, which is forced off for iUP before the main flow block.
        /// </summary>
        private void ConfigureDeviceForTransaction()
        {
            #region Attended Mode
            // The user-variables block is read first because both the attended flag and the tip
            // keys come from it. It is written back later, in the tip section.
            DFS_UserVariables uv = new DFS_UserVariables(_cmdMgr.RBAVersion.Version);
            uv.Read(_cmdMgr);

            // Only an exact match on the third entry's value clears IsAttended; any other value
            // sets it.
            if (uv.Current[2].Value.Equals("25"))
            {
                _cmdMgr.IsAttended = false;
            }
            else
            {
                _cmdMgr.IsAttended = true;
            }
            #endregion

            #region Tip Percentage
            List<DFSParameter> list = new List<DFSParameter>();
            if ((_cmdMgr.IsICM || _cmdMgr.IsIPP) || _cmdMgr.IsISC)
            {
                // The first character selects percent mode, and the first two characters are
                // skipped before splitting on '|'. For example, "% 10|15|20" gives values 10, 15
                // and 20 with labels "10%", "15%" and "20%". When TipIsPercent is false the labels
                // become "$10" and so on. A non-numeric entry makes int.Parse throw.
                string tips = uv.Current[0].Value;
                if (tips[0] == '%')
                {
                    _state.TipIsPercent = true;
                }
                string[] values = tips.Substring(2).Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                _state.TipKeyValues = new int[values.Length];
                _state.TipKeyLabels = new string[values.Length];
                for (int i = 0; i < values.Length; i++)
                {
                    _state.TipKeyValues[i] = int.Parse(values[i]);
                    if (_state.TipIsPercent)
                        _state.TipKeyLabels[i] = values[i] + "%";
                    else
                        _state.TipKeyLabels[i] = "$" + values[i];
                }
            }
            else if (_cmdMgr.IsIUP)
            {
                // On iUP the three parameters are read, forced to "1" and written back. An Offline
                // command and a WWOUI_INIT variable of "1" are then queued after that write.
                DFS_Item iup = new DFS_Item("22.02");
                list = new List<DFSParameter>(new DFSParameter[]
                {
                    new DFSParameter() { Group = "0019", Index = "0014" },
                    new DFSParameter() { Group = "0019", Index = "0015" },
                    new DFSParameter() { Group = "0007", Index = "0051" }
                });
                iup.Read(_cmdMgr, list);

                list = new List<DFSParameter>(new DFSParameter[]
                {
                    new DFSParameter() { Group = "0019", Index = "0014", Value = "1" },
                    new DFSParameter() { Group = "0019", Index = "0015", Value = "1" },
                    new DFSParameter() { Group = "0007", Index = "0051", Value = "1" }
                });
                iup.Update(list);

                //We can go ahead and re-store these settings
                iup.Write(_cmdMgr, false);

                Command c = new Offline(CommandDirection.Unspecified);
                _cmdMgr.EnqueueRequest(c);

                _cmdMgr.EnqueueRequest(new SetVariableRequest(VariableId.WWOUI_INIT, "1", false));
            }
            // The list is rebuilt so the user-variables write carries only parameter 0025, whose
            // text depends on DoQuickChip.
            list = new List<DFSParameter>();
            if (_state.DoQuickChip)
                list.Add(new DFSParameter() { Group = uv.DFSGroup, Index = "0025", Value = "QuickChip" });
            else
                list.Add(new DFSParameter() { Group = uv.DFSGroup, Index = "0025", Value = "Authorizing" });
            //Configure the DFS parameters we need for this transaction.
            uv.Update(list);
            uv.Write(_cmdMgr, false);
            #endregion

            #region Main Flow
            list = new List<DFSParameter>();
            DFS_MainFlow mf = new DFS_MainFlow(_cmdMgr.RBAVersion.Version);
            mf.Read(_cmdMgr);

            if (_cmdMgr.IsIUP) _state.DoKeyedEntry = false;    //... Disable Keyed Entry for iUP
            //Keyed Entry mode
            if (_state.DoKeyedEntry)
            {
                // The CVV2 setting counts as on for "Yes" in any letter case or exactly "1",
                // giving "1"; any other value gives "2". With keyed entry off, "0" is written
                // regardless of the setting.
                if (_ctx.TransactionConfiguration.cfg_cvv2prompt.Equals("Yes", StringComparison.InvariantCultureIgnoreCase) || _ctx.TransactionConfiguration.cfg_cvv2prompt.Equals("1"))
                    list.Add(new DFSParameter() { Group = mf.DFSGroup, Index = "0029", Value = "1" });
                else
                    list.Add(new DFSParameter() { Group = mf.DFSGroup, Index = "0029", Value = "2" });
            }
            else
            {
                list.Add(new DFSParameter() { Group = mf.DFSGroup, Index = "0029", Value = "0" });
            }
            mf.Update(list);
            mf.Write(_cmdMgr, false);
            #endregion

            #region Cashback
            // Cashback and its keypad, like the tip keys above, are handled only on iCM, iPP and
            // iSC devices. On other devices the cashback fields of _state are not touched here.
            if ((_cmdMgr.IsICM || _cmdMgr.IsIPP) || _cmdMgr.IsISC)
            {
                list = new List<DFSParameter>();
                DFS_Cashback cb = new DFS_Cashback(_cmdMgr.RBAVersion.Version);
                cb.Read(_cmdMgr);
                if (_state.DoKeyedEntry)
                {
                    list.Add(new DFSParameter() { Group = cb.DFSGroup, Index = "0001", Value = "0" });
                }
                else
                {
                    // When cfg_cashback is neither a recognised yes nor a recognised no value,
                    // nothing is added. The following Update and Write then leave the device's
                    // limit as it was.
                    if (_ctx.TransactionConfiguration.cfg_cashback.Equals("Yes", StringComparison.InvariantCultureIgnoreCase) || _ctx.TransactionConfiguration.cfg_cashback.Equals("1"))
                    {
                        list.Add(new DFSParameter() { Group = cb.DFSGroup, Index = "0001", Value = "99999" });
                    }
                    else
                    {
                        if (_ctx.TransactionConfiguration.cfg_cashback.Equals("No", StringComparison.InvariantCultureIgnoreCase) || _ctx.TransactionConfiguration.cfg_cashback.Equals("0"))
                        {
                            list.Add(new DFSParameter() { Group = cb.DFSGroup, Index = "0001", Value = "0" });
                        }
                    }
                }
                cb.Update(list);
                cb.Write(_cmdMgr, false);

                //set up keypad
                _state.CashbackKeyValues = new decimal[4];
                // Keypad amounts come from indexes 0004 to 0007 of the block, divided by 100, so a
                // stored 500 becomes 5. First throws InvalidOperationException if an index is
                // missing, and decimal.Parse throws on non-numeric text.
                _state.CashbackKeyValues[0] = decimal.Parse(cb.Current.First(x => x.Index.Equals("0004")).Value) / 100.00m;
                _state.CashbackKeyValues[1] = decimal.Parse(cb.Current.First(x => x.Index.Equals("0005")).Value) / 100.00m;
                _state.CashbackKeyValues[2] = decimal.Parse(cb.Current.First(x => x.Index.Equals("0006")).Value) / 100.00m;
                _state.CashbackKeyValues[3] = decimal.Parse(cb.Current.First(x => x.Index.Equals("0007")).Value) / 100.00m;
                _state.CashbackKeyLabels = new string[4];
                _state.CashbackKeyLabels[0] = "$" + _state.CashbackKeyValues[0].ToString();
                _state.CashbackKeyLabels[1] = "$" + _state.CashbackKeyValues[1].ToString();
                _state.CashbackKeyLabels[2] = "$" + _state.CashbackKeyValues[2].ToString();
                _state.CashbackKeyLabels[3] = "$" + _state.CashbackKeyValues[3].ToString();
            }
            #endregion

            #region EMV ENABLED
            list = new List<DFSParameter>();
            DFS_EMVFlags emvf = new DFS_EMVFlags(_cmdMgr.RBAVersion.Version);
            emvf.Read(_cmdMgr);

            //fallback (EMV Enabled flag)
            if (_state.DoKeyedEntry)
            {
                // Keyed entry always writes 0 to index 0001; otherwise the cfg_emvEnabled yes test
                // chooses between 1 and 0.
                list.Add(new DFSParameter() { Group = emvf.DFSGroup, Index = "0001", Value = "0" });
            }
            else
            {
                if (_ctx.TransactionConfiguration.cfg_emvEnabled.Equals("Yes", StringComparison.InvariantCultureIgnoreCase) || _ctx.TransactionConfiguration.cfg_emvEnabled.Equals("1"))
                {
                    list.Add(new DFSParameter() { Group = emvf.DFSGroup, Index = "0001", Value = "1" });
                }
                else
                {
                    list.Add(new DFSParameter() { Group = emvf.DFSGroup, Index = "0001", Value = "0" });
                }
            }
            emvf.Update(list);
            emvf.Write(_cmdMgr, false);
            #endregion

            #region MSR Cards
            list = new List<DFSParameter>();
            DFS_Cards cards = new DFS_Cards(_cmdMgr.RBAVersion.Version);
            cards.Read(_cmdMgr);

            // Rebuilt from scratch on each call, so the list holds only cards enabled both on the
            // device and by the _state flags.
            _state.PaymentTypesAllowed = new List<PaymentType>();

            //credit
            for (int i = 0; i < cards.Current.Count; i++)
            {
                // Position i in the card block maps to DFS index i+1 written with four digits, so
                // position 2 is written back as 0003. A card disabled on the device is skipped: it
                // is neither allowed nor rewritten.
                CardStructure card = new CardStructure(cards.Current[i].Value);
                //if card is not enabled, skip it entirely
                if (card.Enable.Equals("0"))
                {
                    continue;
                }
                else
                {
                    // Positions 0 to 3 and 7 are also gated by _state flags; any other enabled
                    // position passes. The continue statements skip the rest of the loop body, not
                    // just the switch.
                    switch (i)
                    {
                        case 0:
                            if (!_state.IsMSRDebitAllowed) continue;
                            break;
                        case 1:
                            if (!_state.IsMSRCreditAllowed) continue;
                            break;
                        case 2:
                            if (!_state.IsMSREBTAllowed) continue;
                            break;
                        case 3:
                            if (!_state.IsMSRFoodStampsAllowed) continue;
                            break;
                        case 7:
                            if (!_state.IsMSRGiftAllowed) continue;
                            break;
                    }
                    // Enum.Parse receives a numeric string, so this yields the PaymentType whose
                    // underlying value is i plus 65. For position 0 that is the member with value
                    // 65.
                    _state.PaymentTypesAllowed.Add((PaymentType)Enum.Parse(typeof(PaymentType), (i + 65).ToString()));
                    // Signature capture and the signature threshold are set only for position 1.
                    if (i == 1)
                    {
                        //signature?
                        if (_ctx.TransactionConfiguration.cfg_signature.Equals("Yes", StringComparison.InvariantCultureIgnoreCase) || _ctx.TransactionConfiguration.cfg_signature.Equals("1"))
                        {
                            card.SignatureCapture = "1";
                        }
                        else
                        {
                            card.SignatureCapture = "0";
                        }
                    }
                    //PartialAuth (verify amount)
                    if (_state.DoQuickChip)
                    {
                        card.VerifyAmount = "0";
                    }
                    else
                    {
                        if (_ctx.TransactionConfiguration.cfg_totals.Equals("Yes", StringComparison.InvariantCultureIgnoreCase) || _ctx.TransactionConfiguration.cfg_totals.Equals("1"))
                        {
                            card.VerifyAmount = "1";
                        }
                        else
                        {
                            card.VerifyAmount = "0";
                        }
                    }

                    if (i == 1)
                    {
                        //signature threshold
                        string sig = _state.SignatureThreshold == 0 ? "     0" : string.Format("{0,7:#.00}", _state.SignatureThreshold).Replace(".", "");
                        // The threshold is rendered as six characters without the decimal point.
                        // For example, 25.5 formats as "  25.50" and becomes "  2550", while zero
                        // is written as five spaces followed by 0.
                        card.SignatureThreshold = sig;
                    }

                    list.Add(new DFSParameter() { Group = cards.DFSGroup, Index = (i + 1).ToString("D4"), Value = card.ToString() });
                }
            }

            if (_state.IsMSREBTAllowed)
            {
                // This runs even when the loop skipped position 2. It starts from the entry the
                // loop built for 0003 if one exists, otherwise from the device's current value at
                // position 2. A cfg_EBT of "CB" in any letter case sets 10000; anything else sets
                // 0.
                string ebValue = list.Where(x => x.Index.Equals("0003")).Select(x => x.Value).DefaultIfEmpty(cards.Current[2].Value).First();
                CardStructure eb = new CardStructure(ebValue);
                if (_ctx.TransactionConfiguration.cfg_EBT.Equals("CB", StringComparison.InvariantCultureIgnoreCase))
                {
                    eb.CashbackLimit = "10000";
                }
                else
                {
                    eb.CashbackLimit = "0";
                }
                // The old 0003 entry is removed before the new one is added, so the list never
                // carries two values for the same index.
                list.RemoveAll(x => x.Index.Equals("0003"));
                list.Add(new DFSParameter() { Group = cards.DFSGroup, Index = "0003", Value = eb.ToString() });
            }
            cards.Update(list);
            cards.Write(_cmdMgr, false);
            #endregion
        }

        /// <summary>
        /// Captions go into c and amounts into a at matching positions. Every insert is made on
        /// both lists, because the final loop reads a[i] for each c[i].
        /// </summary>
        private void ShowLineItems()
        {
            //NOTE: LineItems are not supported on the iCM
            if (_cmdMgr.IsICM)
            {
                return;
            }
            List<string> c = new List<string>();
            List<string> a = new List<string>();
            // While a deferred amount is still pending, the transaction-type row is left out, and
            // the Total row below subtracts Amount to match.
            if (!_state.DoDeferredAmount || (_state.DoDeferredAmount && _state.DeferredAmountDone))
            {
                string s = _ctx.TransactionRequest.transtype.ToLower();
                // Capitalises the first letter by subtracting 32 from its lowercase character
                // code, so "sale" becomes "Sale".
                c.Add(((char)(s[0] - 32)).ToString() + s.Substring(1));
                a.Add(_state.Amount.ToString("F2"));
            }
            if (_state.Cashback > 0)
            {
                c.Add("Cashback");
                a.Add(_state.Cashback.ToString("F2"));
            }
            if (_state.Tip > 0)
            {
                if (_state.AdditionalTip > 0)
                {
                    if (_cmdMgr.DeviceCaracteristics["DEVICE"].Equals("iPP320"))
                    {
                        c.Add("Tip + Ad.Tip");
                    }
                    else
                    {
                        c.Add("Tip + Additional Tip");
                    }
                    a.Add((_state.Tip + _state.AdditionalTip).ToString("F2"));
                }
                else
                {
                    c.Add("Tip");
                    a.Add(_state.Tip.ToString("F2"));
                }
            }
            if (_state.Surcharge > 0)
            {
                if (_cmdMgr.IsIUP)
                {
                    //iUP line items is a bit smaller than other devices.  Need to truncate this line item
                    c.Add("Srchrg");
                }
                else
                {
                    c.Add("Surcharge");
                }
                a.Add(_state.Surcharge.ToString("F2"));
            }
            string graphic = null;
            if (c.Count > 0)
            {
                //Always need a Total, line and dollar sign
                c.Add("Total");
                // For example, with a deferred amount not yet done, a TotalAmount of 12.00 and an
                // Amount of 10.00 show a Total of 2.00.
                a.Add(((_state.DoDeferredAmount && !_state.DeferredAmountDone) ? (_state.TotalAmount - _state.Amount) : _state.TotalAmount).ToString("F2"));

                // Each device gets its own caption width and, when the list is short, a separator
                // row before Total. On iUP250 the separator goes after the first row instead.
                // iSC350 and iSC480 always get a separator.
                switch (_cmdMgr.DeviceCaracteristics["DEVICE"])
                {
                    case "iUP250":
                    case "iUP250LE":
                        graphic = "{0,-6}{1}{2,8}";
                        if (c.Count < 3)
                        {
                            c.Insert(1, "line");
                            a.Insert(1, "--------");
                        }
                        break;
                    case "iPP320":
                        graphic = "{0,-12}{1}{2,8}";
                        // For example, Sale and Total make two rows, fewer than four, so the
                        // separator becomes the middle one of three rows.
                        if (c.Count < 4)
                        {
                            c.Insert(c.Count - 1, "line");
                            a.Insert(a.Count - 1, "--------");
                        }
                        break;
                    case "iPP350":
                        graphic = "{0,-22}{1}{2,8}";
                        if (c.Count < 4)
                        {
                            c.Insert(c.Count - 1, "line");
                            a.Insert(a.Count - 1, "--------");
                        }
                        break;
                    case "iSC250":
                        graphic = "{0,-35}{1}{2,8}";
                        if (c.Count < 5)
                        {
                            c.Insert(c.Count - 1, "line");
                            a.Insert(a.Count - 1, "--------");
                        }
                        break;
                    case "iSC350":
                        graphic = "{0,-35}{1}{2,8}";
                        c.Insert(c.Count - 1, "line");
                        a.Insert(a.Count - 1, "--------");
                        break;
                    case "iSC480":
                        graphic = "{0,-49}{1}{2,8}";
                        c.Insert(c.Count - 1, "line");
                        a.Insert(a.Count - 1, "--------");
                        break;
                }
            }
            // The soft reset is queued first, then the rows in display order.
            Command c1 = new SoftReset(ResetType.All);
            _cmdMgr.EnqueueRequest(c1);
            for (int i = 0; i < c.Count; i++)
            {
                // The middle column is "-" for the separator, "$" for Total and a space otherwise.
                // On iPP320 the Total row becomes "Total" padded to 12 characters, then "$", then
                // the amount right-aligned in 8 characters.
                c[i] = string.Format(graphic, c[i].Equals("line") ? " " : c[i], c[i].Equals("line") ? "-" : c[i].Equals("Total") ? "$" : " ", a[i]);

                // Row i goes to the VariableId whose numeric value is 111 plus i, so the rows
                // occupy consecutive variables starting there.
                Command c2 = new SetVariableRequest((VariableId)Enum.ToObject(typeof(VariableId), 111 + i), c[i], false);
                _cmdMgr.EnqueueRequest(c2);
            }
        }

        /// <summary>
        /// Does nothing when no callback is registered. Otherwise the message gets a card source
        /// and payment type prefix: MSR with Credit gives "MSR (Credit):  ", then a newline, then
        /// the message.
        /// </summary>
        private void SendStatus(string message)
        {
            if (_ctx.StatusCallback != null)
            {
                string s = null;
                switch (_state.CardSource)
                {
                    case CardSource.KeyedEntry:
                        s = "Keyed Entry";
                        break;
                    case CardSource.MSR:
                        s = "MSR";
                        break;
                    case CardSource.EMVContact:
                        s = "EMV" + (_state.DoQuickChip ? " QuickChip" : "");
                        break;
                    case CardSource.CTLS_Track:
                        s = "MSD CLESS";
                        break;
                    case CardSource.CTLS_EMV:
                        s = "EMV CLESS";
                        break;
                    default:
                        s = "";
                        break;
                }

                switch (_state.PaymentType)
                {
                    case PaymentType.Credit:
                        s += " (Credit):  ";
                        break;
                    case PaymentType.Debit:
                        s += " (Debit):  ";
                        break;
                    case PaymentType.EBT_Cash:
                        s += " (EBT cash):  ";
                        break;
                    case PaymentType.EBT_Food:
                        s += " (EBT food):  ";
                        break;
                    case PaymentType.Gift:
                        s += " (Gift):  ";
                        break;
                    case PaymentType.Loyalty:
                        s += " (Loyalty):  ";
                        break;
                    case PaymentType.PayPal:
                        s += " (PayPal):  ";
                        break;
                    case PaymentType.StoreCard:
                        s += " (Store card):  ";
                        break;
                    default:
                        // For an unlisted payment type the colon is added only if a source label
                        // exists. With neither label, the message is sent bare, without a leading
                        // newline.
                        if (s.Length > 0) { s += ":  "; }
                        break;
                }
                s += (s.Length > 0 ? Environment.NewLine : "") + message;
                // StartNew returns without waiting, so the callback runs on a pool thread, and the
                // order across several calls is not guaranteed. Exceptions thrown by the callback
                // stay in the discarded task instead of reaching this method.
                Task.Factory.StartNew(StatusCallback, s);
            }
        }

        /// <summary>
        /// Adapter matching StartNew's object-state signature. _ctx.StatusCallback is read when the
        /// task runs, not when SendStatus checked it.
        /// </summary>
        private void StatusCallback(object msg)
        {
            _ctx.StatusCallback((string)msg);
        }
        #endregion
    }
}
