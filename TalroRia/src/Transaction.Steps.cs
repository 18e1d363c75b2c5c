/*
 * Runs the individual steps of a card payment transaction as a state machine. Start validates the
 * request and either posts it straight to the gateway or prepares the device and moves to
 * CardReadRequest. After a card is read, OptionsProcess sends each card path (quick chip, full
 * EMV, magstripe) through its pending options one at a time: deferred amount, IIAS, tip, cashback,
 * surcharge and amount confirmation. Each handler moves the flow on in one of two ways: it assigns
 * _state.NextStep, or it enqueues device and service commands on _cmdMgr. All handlers read and
 * write the shared _state and _ctx. End finishes by delivering _state.Reply to the reply callback.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

using TaldeTo;

using RaldaRio;
using RaldaRio.Commands;

using TalroRia.Posting;

namespace TalroRia
{
    public partial class Transaction : IDisposable
    {
        /// <summary>
        /// Chooses the next step from the EMV kernel's current step letter. Any letter other than
        /// "G", "H" or "U" leaves both NextStep and the command queue untouched. At "H" the only
        /// option that can be offered is cashback. Every other option waits for "U", where one pass
        /// handles only the first option that is not yet done.
        /// </summary>
        private void QuickChipOptionsProcess()
        {
            if(_state.EMVStatus.CurrentStep.Equals("G")) 
            {   //Find Kernel Application
                _state.NextStep = new StateMachine.Data
                {
                    NextStep = "EMVKernelSwitch",
                    NextStepData = null
                };  //end Find Kernel Application
            }
            else if(_state.EMVStatus.CurrentStep.Equals("H")) 
            {   //Check Kernel Application Supported
                // Cashback is offered only for debit and only until CashbackDone is set. In every
                // other case the device gets a continue command followed by an EMV status request,
                // and NextStep is not assigned.
                if(_state.DoCashback && _state.PaymentType == PaymentType.DEBIT && !_state.CashbackDone)
                {
                    _state.NextStep = new StateMachine.Data
                    {
                        NextStep = "CommonCashback",
                        NextStepData = null
                    };
                }
                else
                {//more efficient
                    _cmdMgr.EnqueueRequest(new DeviceState(StateManagement.CONTINUE_CMD));
                    _cmdMgr.EnqueueRequest(new EMVSetTagData(EMVCommandType.EMV_STATUS, null));
                }
            }   //end Check Kernel Application Supported
            else if(_state.EMVStatus.CurrentStep.Equals("U")) 
            {   //Issuer Authentication Data
                // The options are tested in a fixed priority: deferred amount, then IIAS, then
                // tip, then surcharge. Only the first one whose Done flag is still false is
                // handled, so each option stays selected until its Done flag becomes true.
                if(_state.DoDeferredAmount && !_state.DeferredAmountDone)
                {
                    _state.NextStep = new StateMachine.Data
                    {
                        NextStep = "DeferredAmountWait",
                        NextStepData = null
                    };
                }
                else if(_state.DoIIAS && !_state.IIASDone)
                {
                    // IIASProcess sets IIASDone itself before NextStep returns to OptionsProcess,
                    // so the next pass moves on. When the card matches as IIAS, it also clears
                    // DoTip, DoCashback and DoSurcharge, so those branches are skipped afterwards.
                    IIASProcess();
                    _state.NextStep = new StateMachine.Data
                    {
                        NextStep = "OptionsProcess",
                        NextStepData = null
                    };

                }
                else if(_state.DoTip && !_state.TipDone)
                {
                    // An additional tip goes to CommonTipAdditional, which shows an "Additional
                    // Tip?" yes/no form; otherwise CommonTip runs.
                    if (_state.TipIsAdditional)
                    {
                        _state.NextStep = new StateMachine.Data
                        {
                            NextStep = "CommonTipAdditional",
                            NextStepData = null
                        };
                    }
                    else
                    {
                        _state.NextStep = new StateMachine.Data
                        {
                            NextStep = "CommonTip",
                            NextStepData = null
                        };
                    }
                }
                else if(_state.DoSurcharge && !_state.SurchargeDone)
                {
                    _state.NextStep = new StateMachine.Data
                    {
                        NextStep = "CommonSurcharge",
                        NextStepData = null
                    };
                }
                else
                {
                    // Reached only once every option above is done. DoConfirmAmount decides
                    // whether the cardholder confirms TotalAmount first. Without it, the prompt
                    // form is queued and the flow goes directly to EMVAuthorizationRequest.
                    if(_state.DoConfirmAmount)
                    {
                        _state.NextStep = new StateMachine.Data
                        {
                            NextStep = "QCConfirmAmount",
                            NextStepData = null
                        };
                    }
                    else
                    {
                        _cmdMgr.EnqueueRequest(new FormEntryRequest("MSG.K3Z", "PROMPTLINE1", "309"));
                    
                        _state.NextStep = new StateMachine.Data
                        {
                            NextStep = "EMVAuthorizationRequest",
                            NextStepData = null
                        };
                    }
                }
            }   //end Issuer Authentication Data
        }
        
        /// <summary>
        /// Handles the full (non quick-chip) EMV path. Step "G" always goes to the kernel switch
        /// first. Otherwise the options follow the same one-per-pass priority as quick chip, with
        /// two differences: no other step letter is checked, and cashback sits between tip and
        /// surcharge. When nothing is left, the device is sent continue plus an EMV status request
        /// instead of a NextStep.
        /// </summary>
        private void EMVOptionsProcess() 
        {
            if(_state.EMVStatus.CurrentStep.Equals("G")) 
            {   //Find Kernel Application
                _state.NextStep = new StateMachine.Data
                {
                    NextStep = "EMVKernelSwitch",
                    NextStepData = null
                };
            }   //end Find Kernel Application
            else if(_state.DoDeferredAmount && !_state.DeferredAmountDone)
            {
                _state.NextStep = new StateMachine.Data
                {
                    NextStep = "DeferredAmountWait",
                    NextStepData = null
                };
            }
            else if(_state.DoIIAS && !_state.IIASDone)
            {
                IIASProcess();
                _state.NextStep = new StateMachine.Data
                {
                    NextStep = "OptionsProcess",
                    NextStepData = null
                };

            }
            else if(_state.DoTip && !_state.TipDone)
            {
                if (_state.TipIsAdditional)
                {
                    _state.NextStep = new StateMachine.Data
                    {
                        NextStep = "CommonTipAdditional",
                        NextStepData = null
                    };
                }
                else
                {
                    _state.NextStep = new StateMachine.Data
                    {
                        NextStep = "CommonTip",
                        NextStepData = null
                    };
                }
            }
            else if(_state.DoCashback && _state.PaymentType == PaymentType.DEBIT && !_state.CashbackDone)
            {
                _state.NextStep = new StateMachine.Data
                {
                    NextStep = "CommonCashback",
                    NextStepData = null
                };
            }
            else if(_state.DoSurcharge && !_state.SurchargeDone)
            {
                _state.NextStep = new StateMachine.Data
                {
                    NextStep = "CommonSurcharge",
                    NextStepData = null
                };
            }
            else if(_state.DoDeferredAmount && _state.DoConfirmAmount)
            {
                // Only reached with DeferredAmountDone true, because an unfinished deferred amount
                // is caught by the earlier branch. DoConfirmAmount without a deferred amount never
                // leads to a confirmation on this path. Example: deferred amount done,
                // DoConfirmAmount true, and no tip, cashback or surcharge pending leads to
                // DeferredAmountConfirmAmount.
                _state.NextStep = new StateMachine.Data
                {
                    NextStep = "DeferredAmountConfirmAmount",
                    NextStepData = null
                };
            }
            else
            {   //more efficient
                _cmdMgr.EnqueueRequest(new DeviceState(StateManagement.CONTINUE_CMD));
                _cmdMgr.EnqueueRequest(new EMVSetTagData(EMVCommandType.EMV_STATUS, null));
            }
        }

        private void EMVCLESSOptionsProcess() { }

        /// <summary>
        /// Handles swiped or keyed cards. It uses the same first-unfinished-option priority as the
        /// EMV paths and adds an EBT cashback branch. When nothing is left it ends with either
        /// MSRConfirmAmount or MSRAuthorizationRequest. This method only assigns NextStep and never
        /// enqueues device commands itself.
        /// </summary>
        private void MSROptionsProcess() 
        {
            if(_state.DoDeferredAmount && !_state.DeferredAmountDone)
            {
                _state.NextStep = new StateMachine.Data
                {
                    NextStep = "DeferredAmountWait",
                    NextStepData = null
                };
            }
            else if(_state.DoIIAS && !_state.IIASDone)
            {
                IIASProcess();
                _state.NextStep = new StateMachine.Data
                {
                    NextStep = "OptionsProcess",
                    NextStepData = null
                };

            }
            else if(_state.DoTip && !_state.TipDone)
            {
                if (_state.TipIsAdditional)
                {
                    _state.NextStep = new StateMachine.Data
                    {
                        NextStep = "CommonTipAdditional",
                        NextStepData = null
                    };
                }
                else
                {
                    _state.NextStep = new StateMachine.Data
                    {
                        NextStep = "CommonTip",
                        NextStepData = null
                    };
                }
            }
            else if(_state.DoCashback && _state.PaymentType == PaymentType.DEBIT && !_state.CashbackDone)
            {
                _state.NextStep = new StateMachine.Data
                {
                    NextStep = "CommonCashback",
                    NextStepData = null
                };
            }
            else if(_state.PaymentType == PaymentType.EBT && _ctx.TransactionConfiguration.cfg_EBT.Equals("CB") && !_state.CashbackDone) //EBT Withdrawl/Cashback
            {
                // EBT cashback depends on cfg_EBT equal to "CB", not on DoCashback. It shares
                // CashbackDone with debit cashback, so cashback is offered at most once. This
                // branch is only reached when the debit cashback condition above is false.
                _state.NextStep = new StateMachine.Data
                {
                    NextStep = "CommonCashback",
                    NextStepData = null
                };
            }//end EBT Withdrawl/Cashback

            else if(_state.DoSurcharge && !_state.SurchargeDone)
            {
                _state.NextStep = new StateMachine.Data
                {
                    NextStep = "CommonSurcharge",
                    NextStepData = null
                };
            }
            else if(_state.DoConfirmAmount)
            {
                _state.NextStep = new StateMachine.Data
                {
                    NextStep = "MSRConfirmAmount",
                    NextStepData = null
                };
            }
            else
            {
                _state.NextStep = new StateMachine.Data
                {
                    NextStep = "MSRAuthorizationRequest",
                    NextStepData = null
                };
            }
        }
        
        /// <summary>
        /// IsEMV is tested before IsEMVCless, so a state with both flags takes the contact EMV
        /// path. A state with neither flag is handled as magstripe.
        /// </summary>
        private void OptionsProcess() 
        {
            if(_state.IsEMV)
            {
                if(_state.DoQuickChip) {
                    QuickChipOptionsProcess();
                }
                else {
                    EMVOptionsProcess();
                }
            }
            else if(_state.IsEMVCless) {
                EMVCLESSOptionsProcess();
            }
            else{
                MSROptionsProcess();
            }
        }
        
        /// <summary>
        /// DeferredAmountConfirmAmount, QCConfirmAmount and MSRConfirmAmount send identical status
        /// text and form; they differ only in the step name they run under. Example: TotalAmount
        /// 42.5 is shown as "Is this amount OK? $42.50".
        /// </summary>
        private void DeferredAmountConfirmAmount()
        {
            SendStatus("Amount Confirmation");
            
            _cmdMgr.EnqueueRequest(new FormEntryRequest("amtv.K3Z", "PROMPTLINE1", "Is this amount OK? $" + _state.TotalAmount.ToString("F2")));
        }

        private void QCConfirmAmount()
        {
            SendStatus("Amount Confirmation");
            
            _cmdMgr.EnqueueRequest(new FormEntryRequest("amtv.K3Z", "PROMPTLINE1", "Is this amount OK? $" + _state.TotalAmount.ToString("F2")));
        }
        
        private void MSRConfirmAmount()
        {
            SendStatus("Amount Confirmation");
            
            _cmdMgr.EnqueueRequest(new FormEntryRequest("amtv.K3Z", "PROMPTLINE1", "Is this amount OK? $" + _state.TotalAmount.ToString("F2")));
        }
        
        private void CommonSurchargeConfirm()
        {
            SendStatus("Surcharge Confirmation");
            
            // Example: a Surcharge of 1.2 is shown as "Surcharge amount OK? $1.20".
            _cmdMgr.EnqueueRequest(new FormEntryRequest("amtv.K3Z", "PROMPTLINE1", "Surcharge amount OK? $" + _state.Surcharge.ToString("F2")));
        }
        
        private void CommonSurcharge()
        {
            // A surcharge above zero is already known, so it goes straight to confirmation. Zero
            // or below means none is known yet, so one is requested from the surcharge service.
            // That request uses the total formatted with two decimals (12.5 becomes "12.50") and
            // the card's first six digits.
            if(_state.Surcharge > 0.00M)
            {
                _state.NextStep = new StateMachine.Data
                {
                    NextStep = "CommonSurchargeConfirm",
                    NextStepData = null
                };
            }
            else
            {
                SendStatus("Processing ... Surcharge Service");

                //build the request data -- from Request or calculated information
                _state.GatewaySurchargeRequest.amount = _state.TotalAmount.ToString("F2");
                if (string.IsNullOrWhiteSpace(_state.Pan))
                {
                    //grab the EMV Track 2 Equivalent Data Field, and get the first six digits as the BIN
                    //  EMV Track 2 Equivalent Data  is a TLV string, with the first 2-bytes being the tag, or '57', followed by the Track 2 Equivalent data
                    _state.GatewaySurchargeRequest.cardnumber = _state.EMVTrack2EquivalentData.First(x => x.TagId.Equals("57")).Value.Substring(0,6);
                }
                else
                {
                    _state.GatewaySurchargeRequest.cardnumber = _state.Pan.Substring(0, 6);
                }

                // On this branch NextStep is left unchanged; the queued ServiceRequest carries
                // _cmdMgr, the endpoint URLs, the proxy settings and the filled
                // GatewaySurchargeRequest.
                _cmdMgr.EnqueueRequest(new RaldaRio.Commands.ServiceRequest(Post.GetSurchargeRequest,
                                        _ctx.IsDebug, _ctx.TransURL, _ctx.StatsURL, _ctx.UsePreconfiguredProxy, _ctx.WebProxy, _cmdMgr, _state.GatewaySurchargeRequest));
            }
        }
        
        private void CommonCashbackConfirm()
        {
            SendStatus("Cashback Confirmation");
            
            // Example: Cashback 20 is shown as "Cashback amount OK? $20.00".
            _cmdMgr.EnqueueRequest(new FormEntryRequest("cashbv.K3Z", "PROMPT8", "Cashback amount OK? $" +  _state.Cashback.ToString("F2")));
        }

        private void CommonCashbackOther()
        {
            SendStatus("Cashback Other Entry");
            
            _cmdMgr.EnqueueRequest(new NumericInputRequest("0", 0, 5, "16", "3", "cashbo.K3Z"));
        }
        
        /// <summary>
        /// Same button layout logic as CommonCashback, but always with three preset buttons and
        /// arrays of six, on form cashba.K3Z.
        /// </summary>
        private void CommonCashbackIPP()
        {
            SendStatus("Cashback Entry");
            
            _cmdMgr.EnqueueRequest(new FormEntryRequest("cashba.K3Z", "PROMPT15", "15"));

            //0 to 2 values + 3 other
            var fe = new FormElementType[6];
            string[] f = new string[6];
            string[] s = new string[6];
            // Each pass writes two updates for the same button name. Slot i carries its label, and
            // slot j = i + 3 carries "H" when the preset value is 0.00 and "S" otherwise. Example:
            // values {20, 0, 40} put "S", "H", "S" in slots 3 to 5. Both CashbackKeyLabels and
            // CashbackKeyValues need at least three entries, or the indexing throws.
            for(int i = 0, j = 3; i < 3; i++, j++) 
            {
                fe[i] = FormElementType.TA_BUTTON;
                f[i] = "btn" + (i+1).ToString();
                s[i] = _state.CashbackKeyLabels[i];
                fe[j] = FormElementType.TA_BUTTON;
                f[j] = f[i];
                if(_state.CashbackKeyValues[i] == 0.00M) {
                    s[j] = "H";
                }
                else {
                    s[j] = "S";
                }
            }

            // Blocks the calling thread for 1.5 seconds between queuing the form request and
            // queuing the button updates.
            Thread.Sleep(1500);
            _cmdMgr.EnqueueRequest(new UpdateFormElement(fe, f, s));
        }
        
        /// <summary>
        /// The button count depends on the device. IsISC gives four buttons and arrays of eight;
        /// any other device gives three buttons and arrays of six. Index j starts at the button
        /// count, so labels fill slots 0 to n-1 and the "H"/"S" flags fill slots n to 2n-1. On ISC,
        /// the label and value lists need four entries.
        /// </summary>
        private void CommonCashback() 
        {
            SendStatus("Cashback Entry");
            
            _cmdMgr.EnqueueRequest(new FormEntryRequest("cashb.K3Z", "PROMPT15", "15"));

            //0 to 2 values + 3 other
            var fe = new FormElementType[_cmdMgr.IsISC ? 8 : 6];
            string[] f = new string[_cmdMgr.IsISC ? 8 : 6];
            string[] s = new string[_cmdMgr.IsISC ? 8 : 6];
            for(int i = 0, j = _cmdMgr.IsISC ? 4 : 3; i < (_cmdMgr.IsISC ? 4 : 3); i++, j++) 
            {
                fe[i] = FormElementType.TA_BUTTON;
                f[i] = "btn" + (i+1).ToString();
                s[i] = _state.CashbackKeyLabels[i];
                fe[j] = FormElementType.TA_BUTTON;
                f[j] = f[i];
                if(_state.CashbackKeyValues[i] == 0.00M) {
                    s[j] = "H";
                }
                else {
                    s[j] = "S";
                }
            }

            Thread.Sleep(1500);
            _cmdMgr.EnqueueRequest(new UpdateFormElement(fe, f, s));
        }
        
        private void CommonTipConfirm()
        {
            // TipIsAdditional selects the status text, the prompt wording and whether
            // AdditionalTip or Tip is shown. Example: AdditionalTip 2 gives "Additional Tip amount
            // OK? $2.00". Both btny and btnn are then set to "S".
            SendStatus("Confirm " + (_state.TipIsAdditional ? "Additional Tip" : "Tip"));
            
            _cmdMgr.EnqueueRequest(new FormEntryRequest("tipv.K3Z", "PROMPTTIP1", _state.TipIsAdditional ? "Additional Tip amount OK? $" +  _state.AdditionalTip.ToString("F2") : "Tip Amount OK? $" + _state.Tip.ToString("F2")));
            
            var fe = new FormElementType[]{FormElementType.TA_BUTTON, FormElementType.TA_BUTTON};
            var f = new string[]{"btny", "btnn"};
            var s = new string[]{"S", "S"};
            _cmdMgr.EnqueueRequest(new UpdateFormElement(fe, f, s));
        }
        
        private void CommonTipOther()
        {
            // Only the status text depends on the tip kind; the numeric entry request is the same
            // for both.
            SendStatus(_state.TipIsAdditional ? "Additional Tip Amount" : "Tip Amount");
            
            _cmdMgr.EnqueueRequest(new NumericInputRequest("0", 0, 5, "19", "3", "input.K3Z"));
        }
        
        private void CommonTipAdditional()
        {
            SendStatus("Additional Tip Entry");
            
            _cmdMgr.EnqueueRequest(new FormEntryRequest("tipv.K3Z", "PROMPTTIP1", "Additional Tip?"));
            
            var fe = new FormElementType[]{FormElementType.TA_BUTTON, FormElementType.TA_BUTTON};
            var f = new string[]{"btny", "btnn"};
            var s = new string[]{"S", "S"};
            _cmdMgr.EnqueueRequest(new UpdateFormElement(fe, f, s));
        }
        
        private void MSRPINEntry() 
        {
            SendStatus("PIN Entry");
            
            // The PIN entry command receives _state.Pan, so the PAN must already be set when this
            // step runs.
            _cmdMgr.EnqueueRequest(new PINEntry(_state.Pan));
        }
        
        private void MSRPaymentType() 
        {
            SendStatus("Payment Type Selection");
            
            
            
            // A null or empty allowed list cannot produce any button, so the transaction ends with
            // an ERROR reply, code "2".
            if(_state.PaymentTypesAllowed == null || _state.PaymentTypesAllowed.Count == 0)
            {
                //error condition ... can't continue, no payment types allowed
                _state.Reply.response = "ERROR";
                _state.Reply.responsecode = "2";
                _state.Reply.description = "Every card type is disabled";
            
                _state.NextStep = new StateMachine.Data
                {
                    NextStep = "End",
                    NextStepData = null
                };
            }
            else
            {
                //IUP - Unable/Unwilling to read chip card - only magstripe
                if (_cmdMgr.IsIUP && _state.EMVBadRead)
                {
                    //custom form for reason 
                    _cmdMgr.EnqueueRequest(new FormEntryRequest("Pay1.K3Z", "PROMPT6", "Fallback - Please select payment type"));
                }
                else    //standard form to be updated
                {
                    _cmdMgr.EnqueueRequest(new FormEntryRequest("Pay1.K3Z", "PROMPT6", "6"));
                }

                // The arrays are sized to the allowed list and filled in list order, one button
                // per payment type. Example: an entry with value 67 ('C') plus 32 gives 99 ('c'),
                // so the element name is "btnc".
                var fe = new FormElementType[_state.PaymentTypesAllowed.Count];
                string[] f = new string[_state.PaymentTypesAllowed.Count];
                string[] s = new string[_state.PaymentTypesAllowed.Count];
                for(int i = 0; i < _state.PaymentTypesAllowed.Count; i++) 
                {
                    fe[i] = FormElementType.TA_BUTTON;
                    //since original POS would be hardcoded, we presume all buttons to be in sequential order
                    f[i] = "btn" + ((char)(_state.PaymentTypesAllowed[i]+32)).ToString(); //payment type letter + 32 gives the lower case button suffix
                    s[i] = "S";
                }

                // Blocks the calling thread for 1.6 seconds between queuing the form request and
                // queuing its button updates.
                Thread.Sleep(1600);
                _cmdMgr.EnqueueRequest(new UpdateFormElement(fe, f, s));
            }
        }

        /// <summary>
        /// IIAS Processing Rights
        /// </summary>
        private void IIASProcess()
        {
            //if there is a call back ... then we first need to wait for a response from the BIN lookup service
            if (_ctx.IIASBINLookupCallback != null)
            {
                // WaitOne blocks with no timeout until _synchIIASBINLookup is signalled. The
                // handle is then disposed and set to null, so this branch may run at most once per
                // transaction. The !IIASDone checks in the options processors and the IIASDone
                // assignment below enforce that. Without a PAN, the local branch has the same tag
                // "57" and six-character requirements as CommonSurcharge.
                _synchIIASBINLookup.WaitOne();
                _synchIIASBINLookup.Dispose();
                _synchIIASBINLookup = null;

                //check to be sure they didn't cancel while waiting for Service
                if((!_state.AttendantCancelled) && (!_state.UserCancelled)) {
                    IIASBINLookupProcess();
                }
            }
            //no call back, go directly to IIAS and establish process
            else if (_ctx.IIASCallback != null)
            {
                // Without a PAN the BIN comes from EMV tag 57 (Track 2 Equivalent Data).
                IIASLocalProcess(string.IsNullOrWhiteSpace(_state.Pan)
                    ? _state.EMVTrack2EquivalentData.First(x => x.TagId.Equals("57")).Value.Substring(0, 6)
                    : _state.Pan.Substring(0, 6));
            }

            // IIASDone is set even when no callback exists or the user cancelled, so every options
            // processor moves past IIAS after one call.
            _state.IIASDone = true;
        }

        /// <summary>
        /// Passes the first six card digits to the merchant's IIAS callback. If the returned
        /// dictionary is null or empty, nothing changes.
        /// </summary>
        private void IIASLocalProcess(string panFirst6)
        {
            //if the merchant has supplied a IIAS call back, then invoke it
            //allow the merchant to take control 
            var iiasData = _ctx.IIASCallback.Invoke(panFirst6);

            //check to make sure that something is returned from the merchant
            if (iiasData != null && iiasData.Count > 0)
            {
                string iiasIndicator = null;
                // With a default dictionary comparer, the key must be exactly "IIASindicator".
                // Only "yes" after trimming, in any case, counts as a match: " YES " matches,
                // "true" does not.
                iiasData.TryGetValue("IIASindicator", out iiasIndicator);

                //check if the data is IIAS and process accordingly
                if (!string.IsNullOrWhiteSpace(iiasIndicator) && iiasIndicator.Trim().Equals("yes", StringComparison.InvariantCultureIgnoreCase))
                {
                    //turn off tip, cashback, surcharge
                    _state.DoTip = false;
                    // Clearing the Do flags makes the options processors skip the tip, cashback
                    // and surcharge branches, and zeroing the amounts removes anything already
                    // entered for them.
                    _state.DoCashback = false;
                    _state.DoSurcharge = false;
                    _state.Surcharge = 0.00M;
                    _state.Tip = 0.00M;
                    _state.AdditionalTip = 0.00M;
                    _state.Cashback = 0.00M;

                    //handle giving proper amounts
                    IIASProcessAmounts(iiasData);

                    //reorg the total amount
                    _state.TotalAmount = _state.Amount;

                    // At this point TotalAmount equals Amount. Example: Amount 10.00 plus Tip 2.00
                    // gave a total of 12.00; an IIAS AMOUNT of 8.00 ends with TotalAmount 8.00 and
                    // no tip.
                    ShowLineItems();
                }
            }
        }

        private void IIASBINLookupProcess()
        {
            // The service result stores values as "name|value" strings. Example: "NRecords|1" is
            // parsed to 1. int.Parse throws if the text after the bar is not an integer. Any count
            // above zero proceeds.
            var bin = _state.IsHealthCardSvcResult.ResponseParameterList.Find(x => x.Value.StartsWith("NRecords|"));
            var i = int.Parse(bin.Value.Substring("NRecords|".Length));

            //we should have one record, and only one record ... ignore the situation where we have multiple BIN matches
            if (i > 0)
            {
                //true or false?
                bin = _state.IsHealthCardSvcResult.ResponseParameterList.Find(x => x.Value.StartsWith("HealthCard|"));
                // Only a "HealthCard|true" entry, in any case, invokes the BIN lookup callback;
                // unlike the local callback, it is called with no arguments. The matching logic
                // after that is the same as in IIASLocalProcess.
                if (bin.Value.Substring("HealthCard|".Length).Equals("true", StringComparison.InvariantCultureIgnoreCase))
                {
                    //if the merchant has supplied a IIAS call back, then invoke it.
                    //allow the merchant to take control (or do some value processing)
                    //the processing should be flexible, and able to handle multiple data elements
                    var iiasData = _ctx.IIASBINLookupCallback.Invoke();

                    //check to make sure that something is returned from the merchant
                    if (iiasData != null && iiasData.Count > 0)
                    {
                        string iiasIndicator = null;
                        iiasData.TryGetValue("IIASindicator", out iiasIndicator);

                        //check if the data is IIAS and process accordingly
                        if (!string.IsNullOrWhiteSpace(iiasIndicator) && iiasIndicator.Trim().Equals("yes", StringComparison.InvariantCultureIgnoreCase))
                        {
                            //turn off tip, cashback, surcharge
                            _state.DoTip = false;
                            _state.DoCashback = false;
                            _state.DoSurcharge = false;
                            _state.Surcharge = 0.00M;
                            _state.Tip = 0.00M;
                            _state.AdditionalTip = 0.00M;
                            _state.Cashback = 0.00M;

                            //handle giving proper amounts
                            IIASProcessAmounts(iiasData);

                            //reorg the total amount
                            _state.TotalAmount = _state.Amount;

                            ShowLineItems();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Key names are compared in upper case, so "Amount" and "AMOUNT" match alike. AMTHEALTH4S
        /// and every unrecognised key are added to industry_specifics under their original
        /// spelling. SALESTAX goes only to salestax, and AMOUNT is only remembered. If neither
        /// amount key is present, _state.Amount is left unchanged.
        /// </summary>
        private void IIASProcessAmounts(Dictionary<string, string> iiasData)
        {            
            string amount = "";
            string healthAmount = "";
            foreach (var iiasElement in iiasData)
            {
                //the health amount will always be hard coded to a particular tag
                if (iiasElement.Key.ToUpper() == "AMTHEALTH4S")
                {
                    healthAmount = iiasElement.Value;
                    //the health amount is also passed on as an IIAS field
                    _state.GatewayRequest.industry_specifics.Add(iiasElement.Key, iiasElement.Value);
                }
                //save the amount value
                else if (iiasElement.Key.ToUpper() == "AMOUNT")
                {
                    amount = iiasElement.Value;
                }
                //special sales tax handling
                else if(iiasElement.Key.ToUpper() == "SALESTAX")
                {
                    _state.GatewayRequest.salestax = iiasElement.Value;
                }
                else
                {
                    //pass the remaining IIAS fields on to the gateway
                    _state.GatewayRequest.industry_specifics.Add(iiasElement.Key, iiasElement.Value);
                }
            }

            //AMOUNT TO BE PROCESSED
            //This scenario is the one for IIAS MOTO. 
            //Set the amount
            if (amount != "")
            {
                // AMOUNT takes priority over AMTHEALTH4S. Example: {Amount "12.50", AmtHealth4S
                // "10.00"} sets Amount to 12.50. decimal.Parse throws FormatException on text that
                // is not numeric in the current culture.
                _state.Amount = decimal.Parse(amount.Trim());
            }
            //if (amount == "") use AmtHealth4S value
            //And this is the one for IIAS PPD. 
            //AmtHealth4S will be the AMOUNT. 
            else if (healthAmount != "")
            {
                _state.Amount = decimal.Parse(healthAmount.Trim());
            }
        }

        private void CardReadRequest() 
        {
            //setup whether completed via Model or KeyedEntry
            _state.CardReadRequestDevices = null;

            //setup whether request is for MSR, EMV, EMV CLess; or KeyedEntry if not using Model
            var i = 0;
            var x = new string[3];
            string tmp;
            if(_state.DoKeyedEntry) 
            {   
                // Keyed entry sets "H" and leaves i at 0, so the prompt below becomes "Manual
                // (Keyed) Entry".
                _state.CardReadRequestDevices = "H";
            }
            else 
            {
                // Letters are collected in the fixed order M, C, S into consecutive slots starting
                // at x[0], and i counts them.
                if(_state.IsMSRAllowed) {
                    x[i] = "M";
                    i++;
                }

                if(_state.IsCLSAllowed) {
                    x[i] = "C";
                    i++;
                }

                if(_state.IsEMVAllowed) {
                    // x[i] is null here, and C# string concatenation treats null as empty, so +=
                    // yields "S" exactly as assignment would.
                    x[i] += "S";
                    i++;
                }

                var j = 0;
                // Appends the collected letters until the first null slot or three slots. Example:
                // MSR and EMV allowed give "MS". If no reader is allowed, concatenating two nulls
                // yields an empty string, and the prompt becomes "Manual (Keyed) Entry".
                do
                {
                    _state.CardReadRequestDevices += x[j];
                    j++;
                }
                while(j < 3 && x[j] != null);
            }

            tmp = null;
            // On a combined reader a swipe and an insert share one slot, so M and S both read as
            // "Insert". Example: M with S gives "Insert card", while M with C gives "Insert or Tap
            // card".
            if(_cmdMgr.IsCombinedReader) {
                switch(i)
                {
                    case 0: 
                        tmp = "Manual (Keyed) Entry";
                        break;
                    case 1:
                        tmp = (x[0].Equals("M") ? 
                                "Insert" :
                                    (x[0].Equals("C") ? "Tap" : "Insert")) + " card";
                        break;
                    case 2:
                        if((x[0].Equals("M") || x[0].Equals("S")) &&
                            (x[1].Equals("M") || x[1].Equals("S"))) 
                        {
                            tmp = "Insert card";
                        }
                        else 
                        {
                            tmp = "Insert or Tap card";
                        }
                        break;
                    case 3: 
                        tmp = "Insert or Tap card";
                        break;
                }
            }
            else {
                // Separate readers name each method in slot order. Example: M, C and S give
                // "Swipe, Tap or Insert card", and C alone gives "Tap card".
                switch(i)
                {
                    case 0: 
                        tmp = "Manual (Keyed) Entry";
                        break;
                    case 1:
                        tmp = (x[0].Equals("M") ? 
                                "Swipe" :
                                    (x[0].Equals("C") ? "Tap" : "Insert")) + " card";
                        break;
                    case 2:
                        tmp = x[0].Equals("M") ? "Swipe or " :
                                                x[0].Equals("C") ? "Tap or " : "Insert or ";
                        tmp += x[1].Equals("M") ? "Swipe" :
                                                x[1].Equals("C") ? "Tap" : "Insert";
                        tmp += " card";
                        break;
                    case 3: 
                        tmp = x[0].Equals("M") ? "Swipe, " :
                                                x[0].Equals("C") ? "Tap, " : "Insert, ";
                        tmp += x[1].Equals("M") ? "Swipe or " :
                                                x[1].Equals("C") ? "Tap or " : "Insert or ";
                        tmp += x[2].Equals("M") ? "Swipe" :
                                                x[2].Equals("C") ? "Tap" : "Insert";
                        tmp += " card";
                        break;
                }
            }
            // A second line is appended when the EMV and contactless bad-read counts sum to more
            // than zero. Example: one EMV bad read adds "Bad card read" under the prompt.
            SendStatus(tmp + ((_state.EMVBadReadCount + _state.CLESSBadReadCount > 0) ? "\r\nBad card read" : ""));

            //IPP 3.0 and IMC 3.0 Requirement
            //This resets the #MSG object to the default object path "MSG.K3Z"
            //this avoids any collision between multiple containers running on
            //the device sharing the same message box.
            _cmdMgr.EnqueueRequest(new SoftReset(ResetType.RESET_CENTRAL_APP));

            //Send the msg file or disable any attached #MSG object
            _cmdMgr.EnqueueRequest(new CardReadRequest(tmp, _state.IsCLSAllowed ? "CCOD.K3Z" : "COD.K3Z", "", _state.CardReadRequestDevices));

            // Line items are shown here for every case except an EMV transaction with quick chip
            // enabled.
            if((!_state.IsEMV) || (!_state.DoQuickChip)) 
            {
                ShowLineItems();
            }
        }

        private void End() 
        {
            // EndProcessed makes End run once: a second entry into this step neither re-sends the
            // reset and offline commands nor calls ReplyCallback again.
            if (!_state.EndProcessed)
            {
                _state.EndProcessed = true;

                //reposition object path to default
                _cmdMgr.EnqueueRequest(new SoftReset(ResetType.RESET_CENTRAL_APP));
                _cmdMgr.EnqueueRequest(new Offline());

                _ctx.ReplyCallback(_state.Reply);
            }
        }

        private void Start() 
        {
            // TIPEDIT and UPDATE are posted to the gateway immediately, with no device setup and
            // no validation in this method.
            if(_ctx.TransactionRequest.transtype.Equals("TIPEDIT", StringComparison.InvariantCultureIgnoreCase) ||
                _ctx.TransactionRequest.transtype.Equals("UPDATE", StringComparison.InvariantCultureIgnoreCase))
            {
                _cmdMgr.EnqueueRequest(new RaldaRio.Commands.ServiceRequest(Post.MSRAuthorizationRequest,
                                    _ctx.IsDebug, _ctx.TransURL, _ctx.StatsURL, _ctx.UsePreconfiguredProxy, _ctx.WebProxy, _cmdMgr, _state.GatewayRequest));
            }
            else if(_ctx.TransactionRequest.transtype.Equals("INCREMENTAL", StringComparison.InvariantCultureIgnoreCase) ||
                _ctx.TransactionRequest.transtype.Equals("FORCE", StringComparison.InvariantCultureIgnoreCase))
            {
                // INCREMENTAL and FORCE share ValidIncremental, which also sets TransactionType to
                // CREDIT_INCREMENTAL for both.
                if(!ValidIncremental())
                {
                    _state.NextStep = new StateMachine.Data
                    {
                        NextStep = "End",
                        NextStepData = null
                    };
                }
                else
                {
                    _cmdMgr.EnqueueRequest(new RaldaRio.Commands.ServiceRequest(Post.MSRAuthorizationRequest,
                                        _ctx.IsDebug, _ctx.TransURL, _ctx.StatsURL, _ctx.UsePreconfiguredProxy, _ctx.WebProxy, _cmdMgr, _state.GatewayRequest));
                }
            }
            //EMVCLESS Support
            //this feature allows for a REVERSAL Transaction to be processed on anything (not just a MSR)
            //not interested in hammering the device if nothing was sent during last transaction
            else if((_ctx.TransactionRequest.transtype.Equals("VOID", StringComparison.InvariantCultureIgnoreCase) ||
                _ctx.TransactionRequest.transtype.Equals("REVERSAL", StringComparison.InvariantCultureIgnoreCase)) &&
                 (!_state.DoKeyedEntry && !_state.IsMSRAllowed && !_state.IsEMVAllowed && !_state.IsCLSAllowed || _state.GatewayRequest.gateid > 0))
            {
                // && binds tighter than ||, so VOID or REVERSAL posts directly when either no
                // entry method at all is allowed or gateid is above zero. Example: a VOID with
                // IsMSRAllowed true and gateid 0 falls through to the device path below.
                _cmdMgr.EnqueueRequest(new RaldaRio.Commands.ServiceRequest(Post.MSRAuthorizationRequest,
                                        _ctx.IsDebug, _ctx.TransURL, _ctx.StatsURL, _ctx.UsePreconfiguredProxy, _ctx.WebProxy, _cmdMgr, _state.GatewayRequest));
            }
            else
            {
                // The checks run in this order and stop at the first failure, which sends the flow
                // to End. ValidDevice fills Reply before it returns false.
                if(!ValidDevice())
                {
                    _state.NextStep = new StateMachine.Data
                    {
                        NextStep = "End",
                        NextStepData = null
                    };
                }
                else if(!ValidDeviceEncryptionState())
                {
                    _state.NextStep = new StateMachine.Data
                    {
                        NextStep = "End",
                        NextStepData = null
                    };
                }
                else if(!ValidRequestAmounts())
                {
                    _state.NextStep = new StateMachine.Data
                    {
                        NextStep = "End",
                        NextStepData = null
                    };
                }
                else if(!ValidCardSource())
                {
                    _state.NextStep = new StateMachine.Data
                    {
                        NextStep = "End",
                        NextStepData = null
                    };
                }
                else if(!ValidOptions())
                {
                    _state.NextStep = new StateMachine.Data
                    {
                        NextStep = "End",
                        NextStepData = null
                    };
                }
                else
                {
                    // Any exception from device configuration is caught and turned into an ERROR
                    // reply. The return stops the amount and card read commands from being queued.
                    try 
                    {
                        ConfigureDeviceForTransaction();
                    }
                    catch 
                    {
                        _state.Reply.response = "ERROR";
                        _state.Reply.responsecode = "2";
                        _state.Reply.description = "Device appears to not be configured." + Environment.NewLine;

                        _state.NextStep = new StateMachine.Data
                        {
                            NextStep = "End",
                            NextStepData = null
                        };
                        
                        return;
                    }
                
                    if(!_cmdMgr.IsAttended) {
                        // Only unattended devices mark the gateway request with kiosk "1".
                        _state.GatewayRequest.kiosk = "1";
                    }

                    if(_state.IsCLSAllowed) {
                        RaldaRio.Commands.Command cmd = new SetVariableRequest(VariableId.COMMON_COMMANDSET_2_4, "abcdefgh", false);
                        _cmdMgr.EnqueueRequest(cmd);
                    }

                    // The base amount excludes tip and surcharge. Example: TotalAmount 25.00 with
                    // Tip 3.00 and Surcharge 1.00 gives Amount 21.00. The device still receives
                    // the full TotalAmount.
                    _state.Amount = _state.TotalAmount - _state.Tip - _state.Surcharge;
                    _cmdMgr.EnqueueRequest(new SetTransactionType(_state.TransactionType));
                    _cmdMgr.EnqueueRequest(new RaldaRio.Commands.Amount(_state.TotalAmount, 0.00M));

                    _state.NextStep = new StateMachine.Data
                    {
                        NextStep = "CardReadRequest",
                        NextStepData = null
                    };
                }
            }
        }
        /// <summary>
        /// Parses the request amount after trimming. Example: " 15.00 " is accepted as 15.00. Text
        /// that does not parse is rejected, and so is any value of 0.00 or below. On success,
        /// TotalAmount and SignatureThreshold both become that amount.
        /// </summary>
        private bool ValidIncremental()
        {
            decimal a;
            if(!decimal.TryParse(_ctx.TransactionRequest.amount.Trim(), out a))
            {
                _state.Reply.response = "Error";
                _state.Reply.responsecode = "2";
                _state.Reply.description = "Invalid Amount: '" + _ctx.TransactionRequest.amount + "'";

                return false;
            }
            else if(a <= 0.00M)
            {
                _state.Reply.response = "Error";
                _state.Reply.responsecode = "2";
                _state.Reply.description = "Amount must be non-negative";

                return false;
            }

            _state.TotalAmount = a;
            _state.SignatureThreshold = a;
            _state.TransactionType = TransactionType.CREDIT_INCREMENTAL;

            return true;
        }

        private bool ValidDevice()
        {
            // Only the ISC, IPP, ICM and IUP device flags are accepted. Any other device produces
            // an error reply that names the "DEVICE" characteristic.
            if(_cmdMgr.IsISC || _cmdMgr.IsIPP || _cmdMgr.IsICM || _cmdMgr.IsIUP) {
                return true;
            }
            
            _state.Reply.response = "ERROR";
            _state.Reply.responsecode = "2";
            _state.Reply.description = "Unknown device type: '" + _cmdMgr.DeviceCaracteristics["DEVICE"] + "'";

            return false;
        }
    }
}
