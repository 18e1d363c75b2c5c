/*
 * Runs one card payment transaction. The constructor builds a State that holds the state machine,
 * and Go starts that machine at "Start". Private step methods fill gateway request objects from
 * card data (swiped, keyed, contact chip or contactless EMV tags) and put them on the shared
 * CommandManager queue as ServiceRequests or device commands. A step chooses what comes next by
 * assigning _state.NextStep, most often "End". DeferredAmountWait blocks until SetDeferredAmount
 * or Cancel signals _synchDeferredAmount from another thread, and the offline-decline and reversal
 * steps block for up to 90 seconds on a MultipleEventWait. Dispose releases the wait handles and
 * the State, and Initialize sets static AID and brand tables that every instance shares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RaldaRio;
using RaldaRio.Commands;
using TalroRia.Posting;

namespace TalroRia
{
    public partial class Transaction : IDisposable
    {
        /// <summary>
        /// Exposes the State built in the constructor. It becomes null after Dispose, so callers
        /// must not read it once the transaction has been disposed.
        /// </summary>
        public State State
        {
            get
            {
                return _state;
            }
        }

        public Action<string> WriteLog { get; private set; }

        public Transaction(Context ctx, CommandManager cmdMgr)
        {
            // A CommandManager without a logger gets a do-nothing delegate, so WriteLog can always
            // be invoked without a null check.
            WriteLog = cmdMgr.WriteLog ?? (s => { });
            // Registers this instance as the receiver of command results before any request is
            // enqueued, so replies to later requests are routed here.
            cmdMgr.SetCallback(new Action<Command>(CallBack));
            _ctx = ctx;
            _cmdMgr = cmdMgr;

            // The State takes this instance, the context and the command manager. Its flags
            // (DoQuickChip, DoDeferredAmount, DoIIAS) decide below which wait handles exist.
            _state = new State(this, _ctx, _cmdMgr);
            // _synchDeferredAmount exists only in quick-chip or deferred-amount mode.
            // SetDeferredAmount and DeferredAmountWait depend on it being non-null, and Cancel
            // checks it before signalling.
            if (_state.DoQuickChip || _state.DoDeferredAmount)
            {
                _synchDeferredAmount = new AutoResetEvent(false);
            }
            // The IIAS BIN lookup handle is created only when IIAS is enabled and the context
            // supplies a lookup callback.
            if (_state.DoIIAS && _ctx.IIASBINLookupCallback != null)
            {
                _synchIIASBINLookup = new AutoResetEvent(false);
            }
        }

        /// <summary>
        /// These tables are static and set by Initialize. Every Transaction shares the same list
        /// and dictionary references, and no copies are made.
        /// </summary>
        private static List<string> _debitAID;
        private static List<string> _dualAID;
        private static Dictionary<string, string> _ridBrand;

        private object _synchCallBack = new object();
        /// <summary>
        /// Rebuilt by each blocking service step with the names of the results it waits for, and
        /// cleared in a finally block after the wait.
        /// </summary>
        private MultipleEventWait _multipleEventWait;
        /// <summary>
        /// Auto-reset: one Set releases a single WaitOne and then returns to unsignalled. A Set
        /// issued before the wait starts is kept until the next wait.
        /// </summary>
        private AutoResetEvent _synchDeferredAmount;
        private AutoResetEvent _synchIIASBINLookup;
        /// <summary>
        /// Supplied by the caller through Cancel, but disposed by this instance's Dispose.
        /// </summary>
        private AutoResetEvent _synchAttendantCancelled;
        private Context _ctx;
        private CommandManager _cmdMgr;
        private State _state;

        /// <summary>
        /// Each handle is disposed with exceptions swallowed and its field set to null, so a second
        /// Dispose finds nothing left to release. The handle given to Cancel is disposed here as
        /// well.
        /// </summary>
        public void Dispose()
        {
            if (_synchDeferredAmount != null)
            {
                try { _synchDeferredAmount.Dispose(); }
                catch { }
                _synchDeferredAmount = null;
            }
            if (_synchIIASBINLookup != null)
            {
                try { _synchIIASBINLookup.Dispose(); }
                catch { }
                _synchIIASBINLookup = null;
            }
            if (_synchAttendantCancelled != null)
            {
                try { _synchAttendantCancelled.Dispose(); }
                catch { }
                _synchAttendantCancelled = null;
            }
            if (_state != null)
            {
                try { _state.Dispose(); }
                catch { }
                _state = null;
            }
        }

        /// <summary>
        /// Replaces the static debit AID, dual AID and RID-to-brand tables for all instances,
        /// including ones already created, because only references are stored.
        /// </summary>
        public static void Initialize(List<string> debitAID, List<string> dualAID, Dictionary<string, string> ridBrand)
        {
            _debitAID = debitAID;
            _dualAID = dualAID;
            _ridBrand = ridBrand;
        }

        public void Go()
        {
            // Reaches into State for its state machine and starts it at the step named "Start".
            // From there the machine follows the NextStep values the steps assign.
            _state._stateMachine.Go("Start");
        }

        /// <summary>
        /// Can run on a thread other than the one running the steps. It writes a failed,
        /// attendant-cancelled reply first, then unblocks or redirects the flow according to the
        /// card mode.
        /// </summary>
        public void Cancel(AutoResetEvent synchAttendantCancelled)
        {
            // The event is kept only so Dispose can release it later. This method never signals
            // it.
            _synchAttendantCancelled = synchAttendantCancelled;
            _state.Reply.response = "Fail";
            _state.Reply.responsecode = "1";
            _state.Reply.description = "Cancelled by attendant";
            _state.AttendantCancelled = true;
            if (_state.IsEMV)
            {
                // Marks the cancel reply as one to keep for EMV cards.
                _state.PreserveReply = true;
                if (_state.DoQuickChip)
                {
                    // In quick-chip mode with no deferred-amount handle (it was never created, or
                    // DeferredAmountWait has already disposed it), nothing is blocked, so the flow
                    // is sent straight to "End". Otherwise Set wakes DeferredAmountWait, which
                    // sees AttendantCancelled and leaves NextStep alone.
                    if (_synchDeferredAmount == null)
                    {
                        _state.NextStep = new StateMachine.Data()
                        {
                            NextStep = "End",
                            NextStepData = null
                        };
                    }
                    else
                    {
                        _synchDeferredAmount.Set();
                    }
                }
                else
                {
                    // In full EMV, a current EMV step of "H" gets a display-state command and an
                    // EMV tag reset. Any other step gets a soft reset back to application
                    // selection.
                    if (_state.EMVStatus.CurrentStep.Equals("H"))
                    {
                        _cmdMgr.EnqueueRequest(new DeviceState(StateManagement.Display));
                        _cmdMgr.EnqueueRequest(new EMVSetTagData(EMVCommandType.Reset, null));
                    }
                    else
                    {
                        _cmdMgr.EnqueueRequest(new SoftReset(ResetType.BackToAppSelection));
                    }
                }
            }
            // For everything except EMV contactless, any pending deferred-amount wait is released
            // and NextStep is forced to "End". In quick-chip mode with a handle present, Set is
            // called twice, but an auto-reset event keeps only one signal.
            if (!_state.IsEMVCless)
            {
                if (_synchDeferredAmount != null)
                {
                    _synchDeferredAmount.Set();
                }
                _state.NextStep = new StateMachine.Data()
                {
                    NextStep = "End",
                    NextStepData = null
                };
            }
        }

        /// <summary>
        /// Stores the amounts from the cashier and wakes DeferredAmountWait. Precondition:
        /// _synchDeferredAmount must still exist, that is, it was created by the constructor and
        /// DeferredAmountWait has not yet disposed it.
        /// </summary>
        public void SetDeferredAmount(NorlaZa.DeviceDeferredAmountRequest deferredAmountRequest)
        {
            _state.DeferredAmount = deferredAmountRequest;
            _synchDeferredAmount.Set();
        }

        private void IsHealthCardRequest()
        {
            string trackData = null;
            // For swiped or keyed cards the first non-empty track is used, in the order Track3,
            // Track2, Track1. Track1 is taken even when empty.
            if (_state.CardSource == CardSource.MSR_Swipe || _state.CardSource == CardSource.MSR_Key)
            {
                if (!string.IsNullOrEmpty(_state.Track3))
                {
                    trackData = _state.Track3;
                }
                else if (!string.IsNullOrEmpty(_state.Track2))
                {
                    trackData = _state.Track2;
                }
                else
                {
                    trackData = _state.Track1;
                }
            }
            else
            {
                // For chip cards the lookup tries tag FF21 in the track-2-equivalent data, then
                // tag 57, then tag 56 in the authorization request tags. The code expects one of
                // them to be present, because .Value is read without a null check.
                var tagTrack2Equivalent = _state.EMVTrack2EquivalentData.FirstOrDefault(x => x.TagId.Equals("FF21"));
                if (tagTrack2Equivalent == null)
                {
                    tagTrack2Equivalent = _state.EMVAuthorizationRequest.FirstOrDefault(x => x.TagId.Equals("57"));
                    if (tagTrack2Equivalent == null)
                    {
                        tagTrack2Equivalent = _state.EMVAuthorizationRequest.FirstOrDefault(x => x.TagId.Equals("56"));
                    }
                }
                trackData = tagTrack2Equivalent.Value;
            }

            _state.GatewayHealthCardRequest.trackdata = trackData;
            // The request is only enqueued, and the result arrives through the command manager
            // callback registered in the constructor.
            _cmdMgr.EnqueueRequest(new ServiceRequest(Post.IsHealthCardRequest,
                _ctx.IsDebug,
                _ctx.TransURL,
                _ctx.StatsURL,
                _ctx.UsePreconfiguredProxy,
                _ctx.WebProxy,
                _cmdMgr,
                _state.GatewayHealthCardRequest
            ));
        }

        private void SignatureUploadRequest()
        {
            SendStatus("Processing ... Signature Upload Service");
            // Stamps the upload with the gateway ID from the authorization so the signature is
            // attached to that transaction.
            _state.UploadSignatureRequest.gateid = _state.GatewayID;
            _state.UploadSignatureRequest.filetype = "2";
            _state.UploadSignatureRequest.imagedata = _state.SignatureData.ToString();
            _cmdMgr.EnqueueRequest(new ServiceRequest(Post.SignatureUploadRequest,
                _ctx.IsDebug,
                _ctx.TransURL,
                _ctx.StatsURL,
                _ctx.UsePreconfiguredProxy,
                _ctx.WebProxy,
                _cmdMgr,
                _state.UploadSignatureRequest
            ));
        }

        private void SignatureCapture()
        {
            // Signature capture is enabled when cfg_signature is "Yes" in any letter case or
            // exactly "1". Any other value skips the device prompt.
            if (_ctx.TransactionConfiguration.cfg_signature.Equals("Yes", StringComparison.InvariantCultureIgnoreCase) ||
                _ctx.TransactionConfiguration.cfg_signature.Equals("1"))
            {
                SendStatus("Signature");
                _cmdMgr.EnqueueRequest(new SignatureRequest("165", "sign.K3Z"));
            }
            else
            {
                // With capture disabled, the reply still reports the status as Captured, and the
                // flow goes directly to "End".
                _state.SignatureStatus = NorlaZa.SignatureStatus.Captured;
                _state.Reply.signaturestatus = NorlaZa.Converters.FromEnumToString(_state.SignatureStatus);
                _state.NextStep = new StateMachine.Data()
                {
                    NextStep = "End",
                    NextStepData = null
                };
            }
        }

        private void EMVCompletionTagsRequest()
        {
            EMVTag t;
            string tags;
            
            // First throws InvalidOperationException if 9F26, 9F27 or 95 is missing, so the
            // confirmation response must hold all three. They are concatenated in that order using
            // the default ToString format, not RBASend.
            t = _state.EMVAuthorizationConfirmationResponse.First(x => x.TagId.Equals("9F26"));
            tags = t.ToString();
            t = _state.EMVAuthorizationConfirmationResponse.First(x => x.TagId.Equals("9F27"));
            tags += t.ToString();
            t = _state.EMVAuthorizationConfirmationResponse.First(x => x.TagId.Equals("95"));
            tags += t.ToString();

            _state.GatewayCompletionRequest.gateid = _state.GatewayID;
            _state.GatewayCompletionRequest.emvtags = tags;

            _cmdMgr.EnqueueRequest(new ServiceRequest(Post.EMVCompletionTagsRequest,
                _ctx.IsDebug,
                _ctx.TransURL,
                _ctx.StatsURL,
                _ctx.UsePreconfiguredProxy,
                _ctx.WebProxy,
                _cmdMgr,
                _state.GatewayCompletionRequest
            ));
        }

        private void EMVOfflineChipDeclinedRequest()
        {
            SendStatus("Processing ... Offline Chip Declined Service");

            // Contact chip waits for both the service result and a card status. Contactless
            // (CL_EMV) waits only for the service result and marks the request contactless.
            if (_state.CardSource != CardSource.CL_EMV)
            {
                _multipleEventWait = new MultipleEventWait(
                    new string[] {
                    "EMVOfflineChipDeclinedSvcResult",
                    "CardStatus"
                });
            }
            else
            {
                _state.GatewayRequest.contactless = "yes";
                _multipleEventWait = new MultipleEventWait(
                    new string[] {
                    "EMVOfflineChipDeclinedSvcResult"
                });
            }
            _state.IsPosting = true;
            _state.GatewayRequest.emvmode = "OfflineChip";
            // Amounts are formatted with two decimals. For example, Tip 1.5 plus AdditionalTip
            // 0.25 gives a gratuity of "1.75".
            _state.GatewayRequest.amount = _state.TotalAmount.ToString("F2");
            _state.GatewayRequest.cashback = _state.Cashback.ToString("F2");
            _state.GatewayRequest.surcharge = _state.Surcharge.ToString("F2");
            _state.GatewayRequest.gratuity = (_state.Tip + _state.AdditionalTip).ToString("F2");

            bool has5F20 = false;
            bool has5F24 = false;
            // Appends every EMV tag from the confirmation response and records whether 5F20 and
            // 5F24 were among them, so the track-2-equivalent copies below are added only when
            // missing and are never sent twice.
            foreach (EMVTag t in _state.EMVAuthorizationConfirmationResponse)
            {
                if (t.IsEmv)
                {
                    if (t.TagId.Equals("5F20"))
                    {
                        has5F20 = true;
                    }
                    else if (t.TagId.Equals("5F24"))
                    {
                        has5F24 = true;
                    }
                    _state.GatewayRequest.emvtags += t.ToString(EMVTag.Format.RBASend);
                }
            }
            if (_state.EMVTrack2EquivalentData != null)
            {
                EMVTag tmp = null;
                if (!has5F20)
                {
                    tmp = _state.EMVTrack2EquivalentData.FirstOrDefault(x => x.TagId.Equals("5F20"));
                    if (tmp != null)
                    {
                        _state.GatewayRequest.emvtags += tmp.ToString(EMVTag.Format.RBASend);
                    }
                }
                if (!has5F24)
                {
                    tmp = _state.EMVTrack2EquivalentData.FirstOrDefault(x => x.TagId.Equals("5F24"));
                    if (tmp != null)
                    {
                        _state.GatewayRequest.emvtags += tmp.ToString(EMVTag.Format.RBASend);
                    }
                }
            }

            _cmdMgr.EnqueueRequest(new ServiceRequest(Post.EMVOfflineChipDeclinedRequest,
                _ctx.IsDebug,
                _ctx.TransURL,
                _ctx.StatsURL,
                _ctx.UsePreconfiguredProxy,
                _ctx.WebProxy,
                _cmdMgr,
                _state.GatewayRequest
            ));

            try
            {
                // Waits up to 90000 ms for every event in the set. The boolean result is not
                // checked, so the step moves to "End" whether the results arrived or the wait
                // timed out.
                WaitHandle.WaitAll(_multipleEventWait.Events, 90000);
            }
            finally
            {
                // Clear runs in finally, so the wait set is released even if WaitAll throws.
                _multipleEventWait.Clear();
            }

            _state.NextStep = new StateMachine.Data()
            {
                NextStep = "End",
                NextStepData = null
            };
        }

        private void EMVReverseAuthorizationRequest(bool IsTOR)
        {
            // The timeout reversal copies mode data, amount and tags from the original
            // GatewayRequest and enqueues with a null command manager. It neither waits nor
            // changes NextStep.
            if (IsTOR)
            {
                // Synchronous Timeout Reversal

                // emvmode=TimeoutReversal
                _state.GatewayReverseRequest.transtype = "VOID";
                _state.GatewayReverseRequest.emvmode = "TimeoutReversal";
                _state.GatewayReverseRequest.contactless = _state.GatewayRequest.contactless;
                _state.GatewayReverseRequest.amount = _state.GatewayRequest.amount;
                _state.GatewayReverseRequest.emvtags = _state.GatewayRequest.emvtags;

                _cmdMgr.EnqueueRequest(new ServiceRequest(Post.EMVReverseAuthorizationRequest,
                    _ctx.IsDebug,
                    _ctx.TransURL,
                    _ctx.StatsURL,
                    _ctx.UsePreconfiguredProxy,
                    _ctx.WebProxy,
                    null,
                    _state.GatewayReverseRequest));
            }
            else
            {
                // Post-EMV Request Tags, Post-EMV Request Reversal
                SendStatus("Processing ... Reverse Authorization Service");
                // The wait set is built before either request is enqueued, and it covers the
                // completion-tags result, the reversal result and card status.
                _multipleEventWait = new MultipleEventWait(
                    new string[] {
                    "EMVCompletionTagsSvcResult",
                    "EMVReverseAuthorizationSvcResult",
                    "CardStatus"
                });

                // Sends the 9F26/9F27/95 completion tags alongside the reversal, so the same
                // preconditions as EMVCompletionTagsRequest apply here.
                EMVCompletionTagsRequest();

                _state.IsPosting = true;
                _state.GatewayReverseRequest.transtype = "VOID";
                _state.GatewayReverseRequest.emvmode = "OfflineChip";
                // int.Parse throws FormatException unless the authorization reply carries a
                // numeric gateid. The reversal amount is the approved amount, not the requested
                // total.
                _state.GatewayReverseRequest.gateid = int.Parse(_state.Reply.gateid);
                _state.GatewayReverseRequest.amount = _state.Reply.approvedamt;

                foreach (EMVTag t in _state.EMVAuthorizationConfirmationResponse)
                {
                    if (t.IsEmv)
                    {
                        // Tags are appended to whatever emvtags the reverse request already holds.
                        // A null start acts as an empty string under C# concatenation.
                        _state.GatewayReverseRequest.emvtags += t.ToString(EMVTag.Format.RBASend);
                    }
                }

                _cmdMgr.EnqueueRequest(new ServiceRequest(Post.EMVReverseAuthorizationRequest,
                    _ctx.IsDebug,
                    _ctx.TransURL,
                    _ctx.StatsURL,
                    _ctx.UsePreconfiguredProxy,
                    _ctx.WebProxy,
                    _cmdMgr,
                    _state.GatewayReverseRequest));

                try
                {
                    WaitHandle.WaitAll(_multipleEventWait.Events, 90000);
                }
                finally
                {
                    _multipleEventWait.Clear();
                }
                _state.NextStep = new StateMachine.Data()
                {
                    NextStep = "End",
                    NextStepData = null
                };
            }
        }

        private void EMVAuthorizationRequest()
        {
            SendStatus("Processing ... Authorization Service");

            _state.IsPosting = true;
            _state.GatewayRequest.amount = _state.TotalAmount.ToString("F2");
            _state.GatewayRequest.cashback = _state.Cashback.ToString("F2");
            _state.GatewayRequest.surcharge = _state.Surcharge.ToString("F2");
            _state.GatewayRequest.gratuity = (_state.Tip + _state.AdditionalTip).ToString("F2");

            // An offline-failed refund builds its tags from the track-2-equivalent data instead of
            // the authorization request, and then appends the amount as tag 9F02 by hand.
            if (_state.TransactionType == TransactionType.Refund && _state.DispositionCard == Disposition.Failed)
            {
                // All Refunds that go offline should be Forced. 
                _state.GatewayRequest.emvmode = "OfflineChip";
                foreach (EMVTag t in _state.EMVTrack2EquivalentData)
                {
                    if (t.IsEmv)
                    {
                        if (t.TagId.Equals("9F6E"))
                        {
                            // A 9F6E tag is sent only if its third byte declares a device type
                            // (see ThirdPartyDataHasDeviceType). Tags that fail the check are
                            // dropped.
                            if (!ThirdPartyDataHasDeviceType(t))
                            {
                                // Skip 9F6E without Device Type
                                continue;
                            }
                        }
                        _state.GatewayRequest.emvtags += t.ToString(EMVTag.Format.RBASend);
                    }
                }
                // 9F0206
                var tmp = _state.GatewayRequest.amount.Replace(".", "");
                var pad = new string('0', 12 - tmp.Length);
                _state.GatewayRequest.emvtags += $"9F0206{pad}{tmp}";
            }
            else
            {
                // A contactless refund that did not fail also goes out as OfflineChip.
                if (_state.TransactionType == TransactionType.Refund && _state.CardSource == CardSource.CTLS)
                {
                    _state.GatewayRequest.emvmode = "OfflineChip";
                }

                bool has5F20 = false;
                bool has5F24 = false;
                // The authorization request tags may be null here, and then only the 5F20/5F24
                // fill-in below contributes tags. EMVTrack2EquivalentData is read without a null
                // check.
                if (_state.EMVAuthorizationRequest != null)
                {
                    foreach (EMVTag t in _state.EMVAuthorizationRequest)
                    {
                        if (t.IsEmv)
                        {
                            if (t.TagId.Equals("9F6E"))
                            {
                                if (!ThirdPartyDataHasDeviceType(t))
                                {
                                    // Skip 9F6E without Device Type
                                    continue;
                                }
                            }
                            else if (t.TagId.Equals("5F20"))
                            {
                                has5F20 = true;
                            }
                            else if (t.TagId.Equals("5F24"))
                            {
                                has5F24 = true;
                            }
                            _state.GatewayRequest.emvtags += t.ToString(EMVTag.Format.RBASend);
                        }
                    }
                }

                EMVTag tmp = null;
                if (!has5F20)
                {
                    tmp = _state.EMVTrack2EquivalentData.FirstOrDefault(x => x.TagId.Equals("5F20"));
                    if (tmp != null)
                    {
                        _state.GatewayRequest.emvtags += tmp.ToString(EMVTag.Format.RBASend);
                    }
                }
                if (!has5F24)
                {
                    tmp = _state.EMVTrack2EquivalentData.FirstOrDefault(x => x.TagId.Equals("5F24"));
                    if (tmp != null)
                    {
                        _state.GatewayRequest.emvtags += tmp.ToString(EMVTag.Format.RBASend);
                    }
                }
            }

            // Non-compliant tags are appended raw, after all formatted tags, in every branch.
            if (!string.IsNullOrWhiteSpace(_state.AuthorizationRequestNonEMVCompliantTags))
            {
                _state.GatewayRequest.emvtags += _state.AuthorizationRequestNonEMVCompliantTags;
            }

            // Contactless wins over quick chip. Otherwise quick chip overwrites emvmode, replacing
            // an OfflineChip set above for a failed refund, and adds tag 8A from the confirmation
            // response when present.
            if (_state.CardSource == CardSource.CTLS)
            {
                _state.GatewayRequest.contactless = "yes";
            }
            else if (_state.DoQuickChip)
            {
                _state.GatewayRequest.emvmode = "QuickChip";
                EMVTag tmp = null;
                if ((tmp = _state.EMVAuthorizationConfirmationResponse.FirstOrDefault(x => x.TagId.Equals("8A"))) != null)
                {
                    _state.GatewayRequest.emvtags += tmp.ToString(EMVTag.Format.RBASend);
                }
            }

            _cmdMgr.EnqueueRequest(new ServiceRequest(Post.EMVAuthorizationRequest,
                _ctx.IsDebug,
                _ctx.TransURL,
                _ctx.StatsURL,
                _ctx.UsePreconfiguredProxy,
                _ctx.WebProxy,
                _cmdMgr,
                _state.GatewayRequest
            ));
        }

        private void MSRAuthorizationRequest()
        {
            SendStatus("Processing ... Authorization Service");

            // Puts a prompt on the device display while the authorization is being processed.
            _cmdMgr.EnqueueRequest(new FormEntryRequest("MSG.K3Z", "PROMPTLINE1", "309"));

            _state.IsPosting = true;
            _state.GatewayRequest.amount = _state.TotalAmount.ToString("F2");
            _state.GatewayRequest.cashback = _state.Cashback.ToString("F2");
            _state.GatewayRequest.surcharge = _state.Surcharge.ToString("F2");
            _state.GatewayRequest.gratuity = (_state.Tip + _state.AdditionalTip).ToString("F2");

            // Adjust emvmode & set EMV tags if needed
            if (_state.CardSource == CardSource.CL_MSR)
            {
                // Contactless MSR, might need EMV Tags
                _state.GatewayRequest.emvmode = "ContactlessMSD";
                if (!string.IsNullOrWhiteSpace(_state.CLESSMagstripeAID))
                {
                    // Builds the TLV text by hand: tag ID, then length as two hex digits, then
                    // value. For example, a 7-byte AID gives the tag ID followed by "07" and the
                    // value.
                    var tag9F06 = new EMVTag(0x9F06, EMVTag.HexStringToByteArray(_state.CLESSMagstripeAID));
                    _state.GatewayRequest.emvtags += tag9F06.TagId + tag9F06.ValueLength.ToString("X2") + tag9F06.Value;
                }
                if (!string.IsNullOrWhiteSpace(_state.CLESSMagstripeDeviceType))
                {
                    var tag9F6E = new EMVTag(0x9F6E, EMVTag.HexStringToByteArray(_state.CLESSMagstripeDeviceType));
                    if (ThirdPartyDataHasDeviceType(tag9F6E))
                    {
                        _state.GatewayRequest.emvtags += tag9F6E.TagId + tag9F6E.ValueLength.ToString("X2") + tag9F6E.Value;
                    }
                }        
            }
            else if (_state.CardSource == CardSource.MSR_Key)
            {
                // Don't do EMVMode magic for manually entered cards.
            }
            else
            {
                // Only MSR Parseable Cards
                if (_state.ServiceCode != null && (_state.ServiceCode[0] == '2' || _state.ServiceCode[0] == '6'))
                {
                    if (_state.EMVBadRead)
                    {
                        // Fallback read, but not from Key Entry
                        if (_state.VendorTag1010 != null && _state.VendorTag1010.Value.Equals("CNSUP"))
                        {
                            // Contact chip, but no application on the card
                            _state.GatewayRequest.emvmode = "FallbackMSR";

                            // Check BIN Ranges
                            var testBin = 0;
                            // Precondition: Pan must have at least 6 characters or Substring
                            // throws. For example, a PAN starting 222400 falls in the second range
                            // and clears emvmode to "". One starting 3528 matches prefix 35 and
                            // becomes FallbackDiscover.
                            if (int.TryParse(_state.Pan.Substring(0, 6), out testBin))
                            {
                                if ((testBin >= 510000 && testBin <= 559999) || (testBin >= 222100 && testBin <= 272099))
                                {
                                    _state.GatewayRequest.emvmode = "";
                                }
                                else 
                                {
                                    if (int.TryParse(_state.Pan.Substring(0, 2), out testBin))
                                    {
                                        // Discover
                                        if ((testBin == 62) || (testBin == 63) || (testBin == 64) || (testBin == 65) ||
                                            (testBin == 30) || (testBin == 36) || (testBin == 38) || (testBin == 39) ||
                                            (testBin == 31) || (testBin == 33) || (testBin == 35))
                                        {
                                            _state.GatewayRequest.emvmode = "FallbackDiscover";
                                        }
                                        else
                                        {
                                            // A PAN starting 601100 fails the two-digit list
                                            // because 60 is not in it, then matches 6011 here. A
                                            // PAN starting 401234 matches nothing and stays
                                            // FallbackMSR.
                                            if (int.TryParse(_state.Pan.Substring(0, 4), out testBin))
                                            {
                                                // Discover
                                                if (testBin == 6011)
                                                {
                                                    _state.GatewayRequest.emvmode = "FallbackDiscover";
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            _state.GatewayRequest.emvmode = "FallbackTech";
                        }
                    }
                }
            }

            // Payment Type specific flags
            switch (_state.PaymentType)
            {
                case PaymentType.EBT_Cash:
                    _state.GatewayRequest.industry_specifics.Add("ebt", _ctx.TransactionConfiguration.cfg_EBT);
                    break;
                case PaymentType.EBT_Food:
                    _state.GatewayRequest.industry_specifics.Add("ebt", "FS");
                    break;
                case PaymentType.Gift:
                    _state.GatewayRequest.cardtype = "GC";
                    break; 
            }

            // Adding Track Data
            if (_cmdMgr.IsEncryptionOn && !string.IsNullOrEmpty(_state.Track3))
            {
                // Encrypted (only if encryption is on & Track3 has data)
                _state.GatewayRequest.encryption_type = "TDES";
                _state.GatewayRequest.trackdata = _state.Track3;
            }
            else
            {
                // Unencrypted Key Entered Card
                if (_state.CardSource == CardSource.MSR_Key)
                {
                    _state.GatewayRequest.cardnumber = _state.Pan;
                    // ExpirationDate is read as YYMM. For example, "3011" gives expyear "30" and
                    // expmonth "11", and the value must have at least 2 characters.
                    _state.GatewayRequest.expyear = _state.ExpirationDate.Substring(0, 2);
                    _state.GatewayRequest.expmonth = _state.ExpirationDate.Substring(2);
                    _state.GatewayRequest.cvv2 = _state.CVV;
                }
                else
                {
                    // Unencrypted Swiped or Contactless
                    if (_state.CardSource == CardSource.CL_MSR)
                    {
                        _state.GatewayRequest.contactless = "yes";
                    }
                    // Tracks are wrapped in sentinels and concatenated. For example, Track1 "T1"
                    // and Track2 "T2" give "%T1?;T2?", and Track2 alone gives ";T2?".
                    if (!string.IsNullOrEmpty(_state.Track1))
                    {
                        _state.GatewayRequest.trackdata = "%" + _state.Track1 + "?";
                    }
                    if (!string.IsNullOrEmpty(_state.Track2))
                    {
                        _state.GatewayRequest.trackdata += ";" + _state.Track2 + "?";
                    }
                }
            }

            // The PIN block and KSN are copied on every path, even when they are null because no
            // PIN was entered.
            _state.GatewayRequest.pinblock = _state.PINBlock;
            _state.GatewayRequest.ksn = _state.PINKSN;

            _cmdMgr.EnqueueRequest(new ServiceRequest(Post.MSRAuthorizationRequest,
                _ctx.IsDebug,
                _ctx.TransURL,
                _ctx.StatsURL,
                _ctx.UsePreconfiguredProxy,
                _ctx.WebProxy,
                _cmdMgr,
                _state.GatewayRequest
            ));
        }

        private bool ThirdPartyDataHasDeviceType(EMVTag tag9F6E)
        {
            // Check Byte 3 to see if the Device Type nibble indicates contact or contactless
            if (tag9F6E.ValueAsByteArray.Length >= 3)
            {
                if ((tag9F6E.ValueAsByteArray[2] >> 4) < 8)
                {
                    return true;
                }
            }
            return false;
        }

        private void DeferredAmountWait()
        {
            SendStatus("Waiting for Cashier");

            // Blocks only when deferred-amount mode is on and no amount has arrived yet. If
            // SetDeferredAmount has already run, the wait is skipped. The WaitOne has no timeout
            // and returns only on Set, from SetDeferredAmount or Cancel.
            if (_state.DoDeferredAmount && _state.DeferredAmount == null)
            {
                _cmdMgr.EnqueueRequest(new FormEntryRequest("MSG.K3Z", "PROMPTLINE1", "Waiting for cashier"));
                _synchDeferredAmount.WaitOne();
            }
            // The handle is disposed and nulled after one use. A later Cancel then takes its null
            // branch, and a later SetDeferredAmount would find no handle.
            _synchDeferredAmount.Dispose();
            _synchDeferredAmount = null;

            _state.DeferredAmountDone = true;
            if (_state.AttendantCancelled)
            {
                // Cancel has set NextStep through _synchDeferredAmount.Set();
            }
            else
            {
                // A supplied amount is treated as excluding cashback, so cashback is added back
                // in. Blank fields keep their previous values, and non-numeric text makes
                // decimal.Parse throw.
                if (!string.IsNullOrWhiteSpace(_state.DeferredAmount.amount))
                {
                    _state.TotalAmount = decimal.Parse(_state.DeferredAmount.amount.Trim()) + _state.Cashback;
                }
                if (!string.IsNullOrWhiteSpace(_state.DeferredAmount.gratuity))
                {
                    _state.Tip = decimal.Parse(_state.DeferredAmount.gratuity.Trim());
                }
                if (!string.IsNullOrWhiteSpace(_state.DeferredAmount.surcharge))
                {
                    _state.Surcharge = decimal.Parse(_state.DeferredAmount.surcharge.Trim());
                }

                // The base amount is what remains after cashback, tip and surcharge are removed.
                // For example, amount "10.00" with Cashback 5 gives a TotalAmount of 15. With a
                // tip of 2 and a surcharge of 0.50, Amount becomes 7.50.
                _state.Amount = _state.TotalAmount - _state.Cashback - _state.Tip - _state.Surcharge;
                if (_state.Tip > .0M)
                {
                    _state.TipIsAdditional = true;
                }

                #region Update Options

                _state.DoTip = _state.DeferredAmount.doTip;
                // A non-zero surcharge forces DoSurcharge on. Otherwise the cashier's doSurcharge
                // flag decides.
                if (_state.Surcharge > .0M)
                {
                    _state.DoSurcharge = true;
                }
                else
                {
                    _state.DoSurcharge = _state.DeferredAmount.doSurcharge;
                }

                #endregion

                ShowLineItems();
                _state.NextStep = new StateMachine.Data()
                {
                    NextStep = "OptionsProcess",
                    NextStepData = null
                };
            }
        }

        private void EMVKernelSwitch()
        {
            // Puts the device in display state before the terminal capabilities (tag 9F33, 3
            // bytes) are written.
            _cmdMgr.EnqueueRequest(new DeviceState(StateManagement.Display));

            if (_cmdMgr.IsAttended)
            {
                // An attended sale with no cashback and a total below the signature threshold uses
                // the no-CVM capability set. For example, with a threshold of 25.00, a total of
                // 20.00 picks NOCVM and 30.00 picks the standard set. Unattended devices always
                // get the unattended set.
                if (_state.Cashback == .0M && _state.TotalAmount < _state.SignatureThreshold)
                {
                    _cmdMgr.EnqueueRequest(new EMVTerminalCapabilities("T9F33:03:h" + RaldaRio.Constants.TerminalCapabilitiesNOCVM));
                }
                else
                {
                    _cmdMgr.EnqueueRequest(new EMVTerminalCapabilities("T9F33:03:h" + RaldaRio.Constants.TerminalCapabilities));
                }
            }
            else
            {
                _cmdMgr.EnqueueRequest(new EMVTerminalCapabilities("T9F33:03:h" + RaldaRio.Constants.TerminalCapabilitiesUnattended));
            }
        }
    }
}
