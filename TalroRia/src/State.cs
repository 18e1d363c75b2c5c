/*
 * Carries the per-transaction data that the step methods share: capability flags, card and EMV
 * data, amounts, signature progress and the gateway request objects. The constructor turns the
 * caller's request plus device details into GatewayRequest, copies its credentials and device
 * identity into GatewayReverseRequest, GatewaySurchargeRequest, GatewayHealthCardRequest,
 * GatewayCompletionRequest and UploadSignatureRequest, and derives the Do and Is flags from
 * configuration strings. It owns the StateMachine that runs the transaction, and assigning
 * NextStep queues a step on it. Amount, Tip and Surcharge each have their own SpinLock, and no
 * other member is locked. Dispose shuts the machine down, after which NextStep assignments are
 * dropped.
 */
using RaldaRio;
using RaldaRio.Commands;
using static TaldeTo.Images;
using static TaldeTo.Transact;
using NorlaZa;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace TalroRia
{
    public class State : IDisposable
    {
        internal StateMachine _stateMachine;

        /// <summary>
        /// StateMachine.Go writes the step name here just before invoking it, and returns once this
        /// reads "End" after a step finishes, so a step that sets it to "End" also stops the loop.
        /// </summary>
        internal string CurrentStep { get; set; }

        /// <summary>
        /// Write-only; the field is copied to a local before the null check, so the field being
        /// nulled between check and call does not cause a null dereference, and after Dispose
        /// assignments are silently dropped.
        /// </summary>
        internal StateMachine.Data NextStep { set { StateMachine stateMachine = _stateMachine; if (stateMachine != null) stateMachine.Add(value); } }

        public bool EndProcessed { get; set; }

        public bool UserCancelled { get; set; }

        public bool AttendantCancelled { get; set; }

        public bool EMVBadRead { get; set; }

        public bool CLESSSwitchInterface { get; set; }

        public int EMVBadReadCount { get; set; }

        public int CLESSBadReadCount { get; set; }

        public bool EMVQuickChipCardRemoval { get; set; }

        public bool EMVTermCapsReceived { get; set; }

        public bool EMVResponseSent { get; set; }

        public bool IsPosting { get; set; }

        public bool HasPosted { get; set; }

        public bool IsMSRAllowed { get; set; }

        public bool IsEMVAllowed { get; set; }

        public bool IsCLSAllowed { get; set; }

        public bool IsMSRDebitAllowed { get; set; }

        public bool IsMSRCreditAllowed { get; set; }

        public bool IsMSREBTAllowed { get; set; }

        public bool IsMSRFoodStampsAllowed { get; set; }

        public bool IsMSRGiftAllowed { get; set; }

        /// <summary>
        /// Set from cfg_manualEnabled by the constructor and decides GatewayRequest.cardpresent,
        /// which is "no" when this is true.
        /// </summary>
        public bool DoKeyedEntry { get; set; }

        public bool DoQuickChip { get; set; }

        /// <summary>
        /// The only flag the constructor assigns both ways: it is false whenever cfg_totals is
        /// neither "Yes" in any case nor "1".
        /// </summary>
        public bool DoConfirmAmount { get; set; }

        public bool DoCashback { get; set; }

        /// <summary>
        /// The constructor never sets CashbackDone, TipDone, SurchargeDone, DeferredAmountDone or
        /// IIASDone, so each starts false.
        /// </summary>
        public bool CashbackDone { get; set; }

        public bool DoTip { get; set; }

        public bool TipDone { get; set; }

        public bool DoSurcharge { get; set; }

        public bool SurchargeDone { get; set; }

        public bool DoDeferredAmount { get; set; }

        public bool DeferredAmountDone { get; set; }

        /// <summary>
        /// On when Context has an IIASCallback or an IIASBINLookupCallback, regardless of
        /// configuration.
        /// </summary>
        public bool DoIIAS { get; set; }

        public bool IIASDone { get; set; }

        public bool TipIsAdditional { get; set; }

        public bool TipIsPercent { get; set; }

        public int[] TipKeyValues { get; set; }

        public string[] TipKeyLabels { get; set; }

        public decimal[] CashbackKeyValues { get; set; }

        public string[] CashbackKeyLabels { get; set; }

        public string CardReadRequestDevices { get; set; }

        public List<PaymentType> PaymentTypesAllowed { get; set; }

        public CardSource CardSource { get; set; }

        public PaymentType PaymentType { get; set; }

        public TransactionType TransactionType { get; set; }

        /// <summary>
        /// SpinLock is a mutable struct, so this field has to stay non-readonly and be used in
        /// place; a readonly field or a copy would lock a separate instance.
        /// </summary>
        private SpinLock _amountSLock = new SpinLock();

        /// <summary>
        /// decimal is 128 bits and its reads and writes are not atomic, so Amount, Tip and
        /// Surcharge each guard their backing field to stop another thread from seeing a
        /// half-written value.
        /// </summary>
        private decimal _amount;

        public decimal Amount
        {
            get
            {
                bool lockAcquired = false;
                try
                {
                    // Enter sets lockAcquired to true only once the lock is held, so the finally
                    // block releases it only if this thread actually took it.
                    _amountSLock.Enter(ref lockAcquired);
                    return _amount;
                }
                finally
                {
                    if (lockAcquired)
                        _amountSLock.Exit();
                }
            }
            set
            {
                bool lockAcquired = false;
                try
                {
                    _amountSLock.Enter(ref lockAcquired);
                    _amount = value;
                }
                finally
                {
                    if (lockAcquired)
                        _amountSLock.Exit();
                }
            }
        }

        /// <summary>
        /// A separate lock per amount means setting Tip never waits on Amount or Surcharge.
        /// </summary>
        private SpinLock _tipSLock = new SpinLock();

        private decimal _tip;

        public decimal Tip
        {
            get
            {
                bool lockAcquired = false;
                try
                {
                    _tipSLock.Enter(ref lockAcquired);
                    return _tip;
                }
                finally
                {
                    if (lockAcquired)
                        _tipSLock.Exit();
                }
            }
            set
            {
                bool lockAcquired = false;
                try
                {
                    _tipSLock.Enter(ref lockAcquired);
                    _tip = value;
                }
                finally
                {
                    if (lockAcquired)
                        _tipSLock.Exit();
                }
            }
        }


        private SpinLock _surchargeSLock = new SpinLock();

        private decimal _surcharge;

        /// <summary>
        /// No lock spans Amount, Tip and Surcharge together, so reading all three in a row is not
        /// one consistent snapshot.
        /// </summary>
        public decimal Surcharge
        {
            get
            {
                bool lockAcquired = false;
                try
                {
                    _surchargeSLock.Enter(ref lockAcquired);
                    return _surcharge;
                }
                finally
                {
                    if (lockAcquired)
                        _surchargeSLock.Exit();
                }
            }
            set
            {
                bool lockAcquired = false;
                try
                {
                    _surchargeSLock.Enter(ref lockAcquired);
                    _surcharge = value;
                }
                finally
                {
                    if (lockAcquired)
                        _surchargeSLock.Exit();
                }
            }
        }

        /// <summary>
        /// Computed from CardSource on every read; since the constructor sets CardSource to NONE,
        /// this and IsEMVCless start false.
        /// </summary>
        public bool IsEMV
        {
            get
            {
                return CardSource.Equals(CardSource.EMV);
            }
        }

        public bool IsEMVCless
        {
            get
            {
                return CardSource.Equals(CardSource.EMVContactLess);
            }
        }

        public EMVStatus EMVStatus { get; set; }

        public List<EMVTag> EMVTrack2EquivalentData { get; set; }

        public List<EMVTag> EMVAuthorizationRequest { get; set; }

        public string AuthorizationRequestNonEMVCompliantTags { get; set; }

        public List<EMVTag> EMVAuthorizationConfirmationResponse { get; set; }

        public List<EMVTag> EMVReplyTags { get; set; }

        public EMVTag VendorTag1003 { get; set; }

        public EMVTag VendorTag1010 { get; set; }

        public bool UnableToFallback { get; set; }

        public EMVTag AuthorizationResponseCodeTag { get; set; }

        public AUC AUC { get; set; }

        public CVM CVM { get; set; }

        public TVR TVR { get; set; }

        public string CLESSMagstripeAID { get; set; }

        public string CLESSMagstripeDeviceType { get; set; }

        public int BadPINCount { get; set; }

        public string ServiceCode { get; set; }

        public string Brand { get; set; }

        public string Pan { get; set; }

        public string Track1 { get; set; }

        public string Track2 { get; set; }

        public string Track3 { get; set; }

        public string ExpirationDate { get; set; }

        public string CVV { get; set; }

        public string PINBlock { get; set; }

        public string PINKSN { get; set; }

        public string SurchargeMessage { get; set; }

        public bool PreserveReply { get; set; }

        public bool IsPartialApproval { get; set; }

        public Disposition DispositionHost { get; set; }

        public Disposition DispositionCard { get; set; }

        public int GatewayID { get; set; }

        public bool ForceSignature { get; set; }

        public SignatureStatus SignatureStatus { get; set; }

        public int SignatureNumberBlocks { get; set; }

        public int SignatureBlockCount { get; set; }

        /// <summary>
        /// Not created by the constructor, so it stays null until assigned.
        /// </summary>
        public StringBuilder SignatureData { get; set; }

        public GetSurchargeRequest GatewaySurchargeRequest { get; set; }

        public GetHealthCardRequest GatewayHealthCardRequest { get; set; }

        public ProcessTransactionRequest GatewayRequest { get; set; }

        public ProcessTransactionCompletionRequest GatewayCompletionRequest { get; set; }

        public ProcessTransactionRequest GatewayReverseRequest { get; set; }

        public UploadSignatureRequest UploadSignatureRequest { get; set; }

        public DeviceTransactionReply Reply { get; set; }

        public IsHealthCardSvcResult IsHealthCardSvcResult { get; set; }

        public DeviceDeferredAmountRequest DeferredAmount { get; set; }

        /// <summary>
        /// TotalAmount, Cashback, AdditionalTip and SignatureThreshold are plain properties with no
        /// lock, unlike Amount, Tip and Surcharge.
        /// </summary>
        public decimal TotalAmount { get; set; }

        public decimal Cashback { get; set; }

        public decimal AdditionalTip { get; set; }

        public decimal SignatureThreshold { get; set; }

        /// <summary>
        /// Requires ctx.TransactionRequest, ctx.TransactionConfiguration, every cfg_ string it
        /// reads, cmdMgr.RBAVersion and the converted GatewayRequest.version to be non-null, since
        /// members are called on each.
        /// </summary>
        public State(Transaction trx, Context ctx, CommandManager cmdMgr)
        {
            // The machine reflects over Transaction's methods now but runs no step until its Go is
            // called.
            _stateMachine = new StateMachine(trx);

            Reply = new DeviceTransactionReply();


            // GatewayRequest is built from the caller's DeviceTransactionRequest by way of
            // Converters' object-to-dictionary and dictionary-to-object calls, into a fresh
            // ProcessTransactionRequest.
            GatewayRequest = (ProcessTransactionRequest)Converters.FromDictionaryToObject(Converters.FromObjectToDictionary(ctx.TransactionRequest), new ProcessTransactionRequest());
            // Example: clientid 1234 and username "1234" with a blank clerkname give clerkname
            // "ADMIN"; a typed clerkname or a different username leaves it unchanged.
            if (GatewayRequest.username == GatewayRequest.clientid.ToString() && string.IsNullOrWhiteSpace(GatewayRequest.clerkname))
            {
                GatewayRequest.clerkname = "ADMIN";
            }

            // Device identity is read from cmdMgr.DeviceCaracteristics under these four keys, and
            // these values are later copied into GatewayReverseRequest.
            GatewayRequest.devicemake = cmdMgr.DeviceCaracteristics["MANUFACTURE"];
            GatewayRequest.devicemodel = cmdMgr.DeviceCaracteristics["DEVICE"];
            GatewayRequest.deviceserialno = cmdMgr.DeviceCaracteristics["MANUFACTURING_SERIAL_NUMBER"];
            GatewayRequest.emvkernel = cmdMgr.DeviceCaracteristics["EMV_DC_KERNEL_TYPE"];

            GatewayRequest.readerpresent = "yes";
            GatewayRequest.chipreaderpresent = "yes";
            GatewayRequest.pinpadpresent = "yes";

            GatewayRequest.contactless = "no";
            // contactless starts "no"; contactlessreader is "no" only when cfg_contactlessMode
            // equals "None" ignoring case, and "yes" for any other mode.
            GatewayRequest.contactlessreader = ctx.TransactionConfiguration.cfg_contactlessMode.Equals("None", StringComparison.InvariantCultureIgnoreCase) ? "no" : "yes";

            // Example: version "3.1" becomes "3.1E", while "3.1e" or "E3" is left as is because
            // the test upper-cases first.
            if (!GatewayRequest.version.ToUpper().Contains("E")) // Allow more characters to be added to version in the future...
            {
                GatewayRequest.version += "E";
            }

            // Builds a comma-separated Name=Version list with RBAVersion first: an RBAVersion A at
            // 1.0 and one runtime B at 2.0 give "A=1.0,B=2.0".
            GatewayRequest.dllversion = cmdMgr.RBAVersion.Name + "=" + cmdMgr.RBAVersion.Version;
            foreach (RaldaRio.Ingenico.RuntimeVersion runtime in RaldaRio.Ingenico.RuntimeEnvironment)
                GatewayRequest.dllversion += "," + runtime.Name + "=" + runtime.Version;

            GatewayRequest.emvmode = "";
            GatewayRequest.encryption_type = "";

            // Flags use one rule: "Yes" in any case or exactly "1" turns them on, so "true", "Y"
            // or "01" leaves them at their false default.
            if (ctx.TransactionConfiguration.cfg_manualEnabled.Equals("Yes", StringComparison.InvariantCultureIgnoreCase) || ctx.TransactionConfiguration.cfg_manualEnabled.Equals("1"))
                DoKeyedEntry = true;

            if (DoKeyedEntry)
                GatewayRequest.cardpresent = "no";
            else
                GatewayRequest.cardpresent = "yes";

            // GatewayReverseRequest is filled only after GatewayRequest's device fields,
            // dllversion and clerkname are set; moving it earlier would copy unset values.
            GatewayReverseRequest = new ProcessTransactionRequest();

            GatewayReverseRequest.username = GatewayRequest.username;
            GatewayReverseRequest.password = GatewayRequest.password;
            GatewayReverseRequest.clientid = GatewayRequest.clientid;
            GatewayReverseRequest.siteid = GatewayRequest.siteid;
            GatewayReverseRequest.priceid = GatewayRequest.priceid;
            GatewayReverseRequest.product = GatewayRequest.product;
            GatewayReverseRequest.version = GatewayRequest.version;
            GatewayReverseRequest.key = GatewayRequest.key;
            GatewayReverseRequest.clerkname = GatewayRequest.clerkname;
            GatewayReverseRequest.deviceid = GatewayRequest.deviceid;
            GatewayReverseRequest.dllversion = GatewayRequest.dllversion;
            GatewayReverseRequest.devicemake = GatewayRequest.devicemake;
            GatewayReverseRequest.devicemodel = GatewayRequest.devicemodel;
            GatewayReverseRequest.deviceserialno = GatewayRequest.deviceserialno;
            GatewayReverseRequest.emvkernel = GatewayRequest.emvkernel;
            GatewayReverseRequest.contactlessreader = GatewayRequest.contactlessreader;

            // These requests take only the listed fields, and each copy is a one-time assignment,
            // so changing a GatewayRequest field later does not update them.
            GatewaySurchargeRequest = new GetSurchargeRequest();

            GatewaySurchargeRequest.username = GatewayRequest.username;
            GatewaySurchargeRequest.password = GatewayRequest.password;
            GatewaySurchargeRequest.clientid = GatewayRequest.clientid;
            GatewaySurchargeRequest.siteid = GatewayRequest.siteid;

            GatewayHealthCardRequest = new GetHealthCardRequest();

            GatewayHealthCardRequest.username = GatewayRequest.username;
            GatewayHealthCardRequest.password = GatewayRequest.password;
            GatewayHealthCardRequest.clientid = GatewayRequest.clientid;
            GatewayHealthCardRequest.siteid = GatewayRequest.siteid;

            GatewayCompletionRequest = new ProcessTransactionCompletionRequest();

            GatewayCompletionRequest.username = GatewayRequest.username;
            GatewayCompletionRequest.password = GatewayRequest.password;

            UploadSignatureRequest = new UploadSignatureRequest();

            UploadSignatureRequest.username = GatewayRequest.username;
            UploadSignatureRequest.password = GatewayRequest.password;
            UploadSignatureRequest.siteid = GatewayRequest.siteid;

            // CardSource and both dispositions start at NONE before any step runs.
            CardSource = CardSource.NONE;

            DispositionHost = Disposition.NONE;
            DispositionCard = Disposition.NONE;

            if (ctx.TransactionConfiguration.cfg_PINdebit.Equals("Yes", StringComparison.InvariantCultureIgnoreCase) || ctx.TransactionConfiguration.cfg_PINdebit.Equals("1"))
                IsMSRDebitAllowed = true;

            if (ctx.TransactionConfiguration.cfg_credit.Equals("Yes", StringComparison.InvariantCultureIgnoreCase) || ctx.TransactionConfiguration.cfg_credit.Equals("1"))
                IsMSRCreditAllowed = true;

            // EBT uses the opposite test from its neighbours: any value other than "None" in any
            // case, including "No" or "0", allows it.
            if (!ctx.TransactionConfiguration.cfg_EBT.Equals("None", StringComparison.InvariantCultureIgnoreCase))
                IsMSREBTAllowed = true;

            if (ctx.TransactionConfiguration.cfg_FoodStamps.Equals("Yes", StringComparison.InvariantCultureIgnoreCase) || ctx.TransactionConfiguration.cfg_FoodStamps.Equals("1"))
                IsMSRFoodStampsAllowed = true;

            if (ctx.TransactionConfiguration.cfg_gift.Equals("Yes", StringComparison.InvariantCultureIgnoreCase) || ctx.TransactionConfiguration.cfg_gift.Equals("1"))
                IsMSRGiftAllowed = true;

            if (ctx.TransactionConfiguration.cfg_cashback.Equals("Yes", StringComparison.InvariantCultureIgnoreCase) || ctx.TransactionConfiguration.cfg_cashback.Equals("1"))
                DoCashback = true;

            if (ctx.TransactionConfiguration.cfg_tip.Equals("Yes", StringComparison.InvariantCultureIgnoreCase) || ctx.TransactionConfiguration.cfg_tip.Equals("1"))
                DoTip = true;

            // If cfg_surcharge is not on, a positive surcharge in the request still enables
            // surcharging: "1.50" turns DoSurcharge on, while "0", "-2" or an unparsable value
            // leave it off.
            if (ctx.TransactionConfiguration.cfg_surcharge.Equals("Yes", StringComparison.InvariantCultureIgnoreCase) || ctx.TransactionConfiguration.cfg_surcharge.Equals("1"))
                DoSurcharge = true;
            else if (!String.IsNullOrWhiteSpace(ctx.TransactionRequest.surcharge))
            {
                decimal surchargeMaxAmount;
                // TryParse follows the current culture, and failure is not an error here, just no
                // surcharge.
                if (Decimal.TryParse(ctx.TransactionRequest.surcharge.Trim(), out surchargeMaxAmount))
                {
                    // decimal(0, 0, 0, false, 2) is zero with scale two, 0.00, so any value above
                    // zero passes.
                    if (surchargeMaxAmount > new decimal(0, 0, 0, false, 2))
                    {
                        DoSurcharge = true;
                    }
                }
            }

            if ((ctx.IIASCallback != null) || (ctx.IIASBINLookupCallback != null))
                DoIIAS = true;

            if (ctx.TransactionConfiguration.cfg_swipeEnabled.Equals("Yes", StringComparison.InvariantCultureIgnoreCase) || ctx.TransactionConfiguration.cfg_swipeEnabled.Equals("1"))
                IsMSRAllowed = true;

            if (ctx.TransactionConfiguration.cfg_emvEnabled.Equals("Yes", StringComparison.InvariantCultureIgnoreCase) || ctx.TransactionConfiguration.cfg_emvEnabled.Equals("1"))
                IsEMVAllowed = true;

            // Contactless is allowed for "EMV" in any case or exactly "MSR"; "None" and other
            // modes leave IsCLSAllowed false.
            if (ctx.TransactionConfiguration.cfg_contactlessMode.Equals("EMV", StringComparison.InvariantCultureIgnoreCase) || ctx.TransactionConfiguration.cfg_contactlessMode.Equals("MSR"))
                IsCLSAllowed = true;

            if (ctx.TransactionConfiguration.cfg_totals.Equals("Yes", StringComparison.InvariantCultureIgnoreCase) || ctx.TransactionConfiguration.cfg_totals.Equals("1"))
                DoConfirmAmount = true;
            else
                DoConfirmAmount = false;

            if (ctx.TransactionConfiguration.cfg_deferredAmount.Equals("Yes", StringComparison.InvariantCultureIgnoreCase) || ctx.TransactionConfiguration.cfg_deferredAmount.Equals("1"))
                DoDeferredAmount = true;

            if (ctx.TransactionConfiguration.cfg_quickchip.Equals("Yes", StringComparison.InvariantCultureIgnoreCase) || ctx.TransactionConfiguration.cfg_quickchip.Equals("1"))
                DoQuickChip = true;
        }

        /// <summary>
        /// Exceptions from StateMachine.Dispose are swallowed and the field is nulled anyway, so a
        /// second call returns at the null check and NextStep assignments stop.
        /// </summary>
        public void Dispose()
        {
            StateMachine stateMachine = _stateMachine;
            if (stateMachine == null)
                return;
            try
            {
                stateMachine.Dispose();
            }
            catch { }
            _stateMachine = null;
        }
    }
}
