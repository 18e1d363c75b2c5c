/*
 * Builds payment requests from device configuration, card-read results and transaction amounts,
 * sends them to the processing server, and turns the replies into device-level results.
 * SubmitTransaction handles card transactions. It fills the request, attaches EMV tags, PIN and
 * track data, and sends it. It then works out cashback, entry mode and the approval result, first
 * from the host's ARC tag and then from the response text. SubmitVoid reuses it for voids, and
 * SubmitWithoutCardEntry sends token- or data-based requests without a card read. Smaller helpers
 * fetch health-card flags and transaction details, build kernel-version strings and mask secrets
 * before anything is logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TaldeTo;
using NorlaZa;
using DeviceFramework;
using DeviceFramework.CommonTypes;
using DeviceFramework.Data;
using Logger = DeviceFramework.CommonTypes.Logger;

namespace FenviLin
{
    public abstract partial class HalBase
    {
        /// <summary>
        /// Returns the converted reply and, through out parameters, the parsed host EMV tags and
        /// the final TransactionResult. Throws ErrorException when the server gives no reply or an
        /// approved amount that cannot be parsed. When deviceTags is non-null, it may gain DF6F and
        /// 9F03 entries.
        /// </summary>
        private DeviceTransactionReply SubmitTransaction(HalTransactionData txnData,
                                                         DeviceTransactionRequest request,
                                                         List<Parameter> deviceTags,
                                                         EncryptedPinData acceptPinResponse,
                                                         CardData cardData,
                                                         out List<Parameter> hostTags,
                                                         out TransactionResult txnResult)
        {
            var commConfig = Config.CommConfig;
            var deviceConfig = Config.DeviceConfig;
            var processorConfig = Config.ProcessorConfig;
            // Fallback decides both the emvmode sent and the entrymode reported back.
            var fallback = cardData.Fallback;
            var locale = cardData.SelectedLocale;

            // Building transaction request string
            var txnRequest = (Transact.ProcessTransactionRequest)Converters.FromDictionaryToObject(Converters.FromObjectToDictionary(request), new Transact.ProcessTransactionRequest());
            txnRequest.devicemake = deviceConfig.DeviceMake;
            txnRequest.devicemodel = deviceConfig.DeviceModel;
            txnRequest.deviceserialno = deviceConfig.DeviceSerialNumber;
            txnRequest.readerpresent = deviceConfig.IsMsrReaderPresent ? "yes" : "no";
            // A chip reader is reported only when the hardware exists and EMV is enabled for this
            // transaction. The contactless reader flag follows the same rule.
            txnRequest.chipreaderpresent = deviceConfig.IsIccReaderPresent && txnData.IsEmvEnabled ? "yes" : "no";
            txnRequest.pinpadpresent = deviceConfig.IsPinPadPresent ? "yes" : "no";
            txnRequest.contactlessreader = txnData.ContactlessMode != ContactlessType.None && txnData.IsEmvEnabled ? "yes" : "no";
            txnRequest.allow_partial = request.allow_partial;

            txnRequest.industry_specifics["DeviceFirmware"] = deviceConfig.DeviceFirmwareVersion;
            // Builds a combined version string, for example "DLL=...,FW=...,OS=...,KS=C7M3" using
            // the format of GetKernelVersions.
            txnRequest.dllversion = string.Format("DLL={0},FW={1},OS={2},KS={3}",
                                                  GetAssembly().GetName().Version,
                                                  deviceConfig.DeviceFirmwareFullVersion,
                                                  deviceConfig.DeviceOsVersion,
                                                  GetKernelVersions(deviceConfig));

            txnRequest.emvkernel = GetKernelVersion(cardData, deviceConfig);

            // Each amount is sent with two decimals. Cashback 12.5 becomes "12.50", and a missing
            // cashback becomes "0.00".
            txnRequest.cashback = txnData.CashbackAmount.HasValue ? txnData.CashbackAmount.Value.ToString("F2") : "0.00";
            // The total surcharge is used only when a request or server surcharge exists;
            // otherwise zero is sent. The same value is reported back on approval near the end.
            var surcharge = txnData.RequestSurchargeAmount.HasValue || txnData.ServerSurchargeAmount.HasValue ? txnData.TotalSurcharge : 0m;
            txnRequest.surcharge = surcharge.ToString("F2");
            var convenienceFee = txnData.RequestConvFeeAmount.HasValue || txnData.ServerConvFeeAmount.HasValue ? txnData.TotalConvFee : 0m;
            txnRequest.conveniencefee = convenienceFee.ToString("F2");
            txnRequest.gratuity = txnData.RequestTipAmount.HasValue || txnData.CustomerTipAmount.HasValue ? txnData.TotalTip.ToString("F2") : "0.00";
            txnRequest.amount = txnData.TotalAmount.ToString("F2");

            var entryMode = cardData.PosEntryMode;
            var isContactless = entryMode.IsContactless();
            if (entryMode.IsContactless()) txnRequest.contactless = "yes";
            // Appends "E" to the version unless it already holds an "E" in any case. "3.1" becomes
            // "3.1E", while "3.1e" is left unchanged.
            if (!txnRequest.version.ToUpper().Contains("E")) txnRequest.version += "E";

            // Only keyed entry on a device without encryption puts the PAN, CVV and expiry into
            // the request fields. The expiry is sent as a two-digit month and a two-digit year.
            if (entryMode == CardEntryMode.Keyed && !deviceConfig.IsDeviceEncrypted)
            {
                txnRequest.cardnumber = cardData.Pan;
                txnRequest.cvv2 = cardData.KeyedEntryResponse.CVV;
                var expDate = cardData.KeyedEntryResponse.ExpirationDate;
                if (expDate != null)
                {
                    txnRequest.expmonth = expDate.Value.ToString("MM");
                    txnRequest.expyear = expDate.Value.ToString("yy");
                }
            }

            if (!string.IsNullOrWhiteSpace(txnData.Zip)) txnRequest.zip = txnData.Zip;
            if (!string.IsNullOrWhiteSpace(txnData.Address)) txnRequest.address = txnData.Address;

            // The emvmode checks run in priority order: contactless MSD, then QuickChip unless the
            // chip declined offline, then offline chip results for sale/auth/offline/offlineauth,
            // then fallback. If no branch assigns it, emvmode keeps the value copied from the
            // incoming request.
            if (entryMode == CardEntryMode.ContactlessMsd) txnRequest.emvmode = "ContactlessMSD";
            else if (cardData.IsQuickChip && !cardData.IsOfflineChipDecline) txnRequest.emvmode = "QuickChip";
            else if ((txnData.TransactionType == "sale" || 
                      txnData.TransactionType == "auth" ||
                      txnData.TransactionType == "offline" ||
                      txnData.TransactionType == "offlineauth") &&
                     (cardData.IsOfflineChipDecline || cardData.IsOfflineChipApproval)) txnRequest.emvmode = "OfflineChip";
            else
            {
                switch (fallback)
                {
                    case FallbackType.FallbackTech:
                        txnRequest.emvmode = "FallbackTech";
                        break;

                    case FallbackType.FallbackMSR:
                        // Under MSR fallback, Discover, JCB and UnionPay are reported as
                        // "FallbackDiscover". Mastercard gets an empty mode, and every other brand
                        // gets "FallbackMSR".
                        if (cardData.CardBrand == Brand.Discover || cardData.CardBrand == Brand.JCB ||
                            cardData.CardBrand == Brand.UnionPay) txnRequest.emvmode = "FallbackDiscover";
                        else if (cardData.CardBrand == Brand.Mastercard) txnRequest.emvmode = "";
                        else txnRequest.emvmode = "FallbackMSR";
                        break;
                }
            }

            // "no" is sent only for a keyed entry whose response says the card is absent or does
            // not say at all. Every other case, including swipes and chip reads, reports "yes".
            txnRequest.cardpresent = cardData.KeyedEntryResponse != null && // We know if the CC is present only for keyed transactions
                                     cardData.PosEntryMode == CardEntryMode.Keyed &&
                                     (!cardData.KeyedEntryResponse.IsCardPresent.HasValue ||
                                      !cardData.KeyedEntryResponse.IsCardPresent.Value)
                                         ? "no"
                                         : "yes";

            // This assignment replaces the earlier contactless value, so non-contactless entries
            // end up with "no".
            txnRequest.contactless = isContactless ? "yes" : "no";
            txnRequest.postype = "ECR";

            // When the user name equals the client id and no clerk name was given, the clerk is
            // reported as "ADMIN".
            if (txnRequest.username == txnRequest.clientid.ToString() && string.IsNullOrWhiteSpace(txnRequest.clerkname))
                txnRequest.clerkname = "ADMIN";

            // Gift and loyalty cards set cardtype; EBT food and cash cards are flagged through
            // industry_specifics instead.
            if (cardData.DetectedCardType == CardType.Gift) txnRequest.cardtype = "GC";
            if (cardData.DetectedCardType == CardType.Loyalty) txnRequest.cardtype = "LC";

            if (cardData.DetectedCardType == CardType.EbtFood)
                txnRequest.industry_specifics.Add("ebt", "FS");
            else if (cardData.DetectedCardType == CardType.EbtCash)
                txnRequest.industry_specifics.Add("ebt", "CB");

            // Accept pin
            if (acceptPinResponse != null)
            {
                txnRequest.pinblock = acceptPinResponse.PinBlock;
                txnRequest.ksn = acceptPinResponse.PinKsn;
            }

            if (deviceTags != null)
            {
                // Notify about overridden CVM
                if (deviceTags.All(tag => tag.Id != "DF6F"))
                {
                    CvmMethodType? selectedCvm = null;
                    // The CVM chosen during card entry wins. Otherwise the first byte of a 3-byte
                    // 9F34 (CVM Results) is used, and any other length leaves the CVM unknown and
                    // adds no DF6F.
                    if (cardData.CardEntryData.SelectedCvm.HasValue)
                        selectedCvm = cardData.CardEntryData.SelectedCvm.Value;
                    else
                    {
                        // Last option is 9F34. 9F34 value is the one from the card. Try to fetch value from it.
                        var cvmTt = deviceTags.GetParameterValue<byte[]>("9F34");
                        if (cvmTt != null && cvmTt.Length == 3) selectedCvm = Cvm.GetCvmMethod(cvmTt[0]);
                    }

                    if (selectedCvm.HasValue)
                    {
                        // Signature is reported as not performed when signatures are disabled for
                        // this transaction.
                        if (selectedCvm.Value == CvmMethodType.Signature && !txnData.IsSignatureEnabled) selectedCvm = CvmMethodType.NotPerformed;

                        // Plaintext offline PIN on a contactless read is reported as enciphered
                        // PIN. The method byte is written as two hex digits, so 0x1E becomes
                        // "CVMType=1E".
                        var value = string.Format("CVMType={0:X2}", (byte)((selectedCvm.Value == CvmMethodType.PinByIccPlain && cardData.PosEntryMode.IsContactless()) ? CvmMethodType.PinByIccEnciphered : selectedCvm.Value));
                        deviceTags.Add (new Parameter("DF6F", value));
                    }
                }

                //Verify and attach another tags that is required by the processor and thet actual value was not received from the clisp 
                if (cardData.PosEntryMode != CardEntryMode.ContactlessMsd && processorConfig.RequiredEmvTags.Contains(0x9F03) && deviceTags.All(tag => tag.Id != "9F03"))
                    deviceTags.Add(new Parameter ("9F03", ((byte[])DataConverters.StringToPackedBcd(((txnData.CashbackAmount ?? 0m) * 100m).ToString("F0")).Data ?? new byte[0]).PadLeft (0, 6)));

                // The tags are serialized once here. Track-derived tags from GetTrackInfo are
                // appended after this, so any tag added later would not be sent.
                txnRequest.emvtags = Tlv.ToTlvString(deviceTags);
            }

            //Track Information
            var trackInfo = GetTrackInfo(cardData);
            // Non-empty track information overrides earlier values, including a keyed PAN set
            // above.
            if (trackInfo.EmvTags != string.Empty) txnRequest.emvtags += trackInfo.EmvTags;
            if (trackInfo.TrackData != string.Empty) txnRequest.trackdata = trackInfo.TrackData;
            if (trackInfo.Pan != string.Empty) txnRequest.cardnumber = trackInfo.Pan;

            //Iias Amounts
            if (txnData.IiasAmounts != null)
            {
                if (txnData.IiasAmounts.SalesTax.HasValue) txnRequest.salestax = txnData.IiasAmounts.SalesTax.Value.ToString("F2");
                if (txnData.IiasAmounts.IndustrySpecificParams.Count > 0)
                {
                    // IIAS parameters overwrite request entries with the same key, including the
                    // DeviceFirmware entry set earlier.
                    foreach (var tParam in txnData.IiasAmounts.IndustrySpecificParams) txnRequest.industry_specifics[tParam.Key] = tParam.Value;
                }
            }

            // Transport debugging is on when debug mode is configured or communication records are
            // logged. A configured proxy replaces the default connection settings.
            var processing = new Transact {debug = Config.IsDebug || Log.Outputs(Logger.RecordType.Communication), transURL = commConfig.TransUrl, statsURL = commConfig.StatsUrl};
            if (commConfig.Proxy != null)
            {
                processing.UsePreconfigProxy = commConfig.Proxy.UseDefaultProxy;
                processing.Proxy = commConfig.Proxy.Proxy;
            }

            // The password, PAN, CVV2, track data and PIN block are replaced with "****" before
            // the serialized request is logged.
            Log.Write("FenviLin.SubmitTransaction: Raw request to the server: " + MaskSecrets(txnRequest.Serialize(), txnRequest.password, txnRequest.cardnumber, txnRequest.cvv2, txnRequest.trackdata, txnRequest.pinblock), Logger.RecordType.Communication);

            // Connect to the server and read response
            var txnReply = processing.ProcessTransaction(txnRequest, Config.TransConfig.SendTransactionTimeout);
            // A null reply is treated as a timeout and raised with status "U" and the locale's
            // timeout message.
            if (txnReply == null)
                throw new ErrorException("2", "Error", "Payment Timeout.",
                                   CommandStatusType.NoResponse, locale.ConnectionTimeoutError, "U");

            Log.Write("FenviLin.SubmitTransaction: Server response: " + Environment.NewLine + txnReply.recvdata, Logger.RecordType.Communication);
            
            // Strips the "*GetReqStreamWrt_" prefix from the server description so only the text
            // after it is passed on.
            if (txnReply.description != null && txnReply.description.StartsWith("*GetReqStreamWrt_")) txnReply.description = txnReply.description.Substring("*GetReqStreamWrt_".Length);

            // Convert to NorlaZa.DeviceTransactionReply
            var deviceTxnReply = Conversion.ToDeviceTransactionReply(txnReply);
            // first6 is left empty when the PAN is missing or shorter than six characters.
            deviceTxnReply.first6 = cardData.Pan == null || cardData.Pan.Length < 6 ? string.Empty : cardData.Pan.Substring(0, 6);

            // Get cashback
            if (txnData.CashbackAmount != null)
            {
                // If the processor returned no approved amount, the requested cashback is echoed
                // back unchanged.
                if (string.IsNullOrEmpty(deviceTxnReply.approvedamt))
                    deviceTxnReply.cashback = txnRequest.cashback;
                else
                {
                    decimal approvedAmount;
                    if (!decimal.TryParse(deviceTxnReply.approvedamt, out approvedAmount))
                        throw new ErrorException("2", "Error", string.Format("The processor have returned an invalid approved amount of '{0}'.", deviceTxnReply.approvedamt),
                                           CommandStatusType.InvalidResponse, locale.TransactionError, "E");

                    if (approvedAmount == txnData.TotalAmount) // Full approval
                        deviceTxnReply.cashback = txnRequest.cashback;
                    else
                    {
                        // On a partial approval, cashback is whatever the approval covers beyond
                        // the non-cashback part. With a total of 60 and cashback of 20, the
                        // non-cashback part is 40. An approval of 50 gives "10.00", while an
                        // approval of 35 gives "0.00".
                        var gratuitiedAmount = txnData.TotalAmount - (txnData.CashbackAmount ?? 0m);
                        deviceTxnReply.cashback = (gratuitiedAmount >= approvedAmount) ? "0.00" : (approvedAmount - gratuitiedAmount).ToString("F2");
                    }
                }
            }
            else deviceTxnReply.cashback = "0.00";

            // Default for all non-keyed results; only the Keyed case below changes it.
            deviceTxnReply.keyed = "No";
            // Entry mode is mapped only without fallback. Keyed entries are reported with the keyed
            // entry mode and keyed "yes"; unmapped modes report "Unknown" for both fields.
            if (fallback == FallbackType.None)
            {
                switch (cardData.PosEntryMode)
                {
                    case CardEntryMode.Keyed:
                        deviceTxnReply.entrymode = Converters.FromEnumToString(EntryMode.Keyed);
                        deviceTxnReply.keyed = "yes";
                        break;
                    case CardEntryMode.Msr:
                        deviceTxnReply.entrymode = Converters.FromEnumToString(EntryMode.Swiped);
                        break;
                    case CardEntryMode.ContactEmv:
                        deviceTxnReply.entrymode = Converters.FromEnumToString(EntryMode.ChipRead);
                        break;
                    case CardEntryMode.ContactlessEmv:
                        deviceTxnReply.entrymode = Converters.FromEnumToString(EntryMode.ContactlessChip);
                        break;
                    case CardEntryMode.ContactlessMsd:
                        deviceTxnReply.entrymode = Converters.FromEnumToString(EntryMode.ContactlessMSR);
                        break;
                    default:
                        deviceTxnReply.entrymode = "Unknown";
                        deviceTxnReply.keyed = "Unknown";
                        break;
                }
            }
            else deviceTxnReply.entrymode = Converters.FromEnumToString(EntryMode.FallbackSwiped);


            // Get EMV received tags
            hostTags = Tlv.Parse(txnReply.emvreplytags);
            // Process transaction result using ARC
            var transResult = GetTransactionResultFromArc(hostTags);

            // If ARC was not available - try process transaction result using AuthResponse
            if (transResult == TransactionResult.Undefined || transResult == TransactionResult.Declined)
            {
                // Both Undefined and Declined get a second opinion from the response text and
                // approved amount. If that also yields Undefined, Undefined becomes Error while
                // Declined stays Declined.
                var fallbackTransResult = GetTransactionResultFromResponseData(txnReply.response, txnReply.description, txnReply.approvedamt, txnData.TotalAmount);
                if (fallbackTransResult != TransactionResult.Undefined)
                    txnResult = fallbackTransResult;
                else
                    txnResult = transResult == TransactionResult.Undefined ? TransactionResult.Error : transResult;
            }
            else txnResult = transResult;


            // Surcharge and convenience fee are reported only for approved results; every other
            // outcome reports "0.00" for both.
            if (Emv.IsApproved(txnResult))
            {
                deviceTxnReply.surcharge = surcharge.ToString("F2");
                deviceTxnReply.conveniencefee = convenienceFee.ToString("F2");
            }
            else
            {
                deviceTxnReply.surcharge = "0.00";
                deviceTxnReply.conveniencefee = "0.00";
            }

            //if legacy charge indicator process
            if (!string.IsNullOrEmpty(txnData.ChargeName)) deviceTxnReply.conveniencefee_label = txnData.ChargeName;
            return deviceTxnReply;
        }

        /// <summary>
        /// Contactless reads use the brand's contactless kernel version when one is configured,
        /// otherwise the contact kernel version. All other entry modes use the contact kernel with
        /// Brand.Default.
        /// </summary>
        private static string GetKernelVersion (CardData cardData, DeviceConfig deviceConfig)
        {
            if (cardData.PosEntryMode.IsContactless()) return deviceConfig.GetRequestKernelVersion(cardData.CardBrand, deviceConfig.DeviceCtlsVersions.ContainsKey(cardData.CardBrand) ? deviceConfig.DeviceCtlsVersions[cardData.CardBrand] : deviceConfig.DeviceKernelVersion);
            return deviceConfig.GetRequestKernelVersion(Brand.Default, deviceConfig.DeviceKernelVersion);
        }

        /// <summary>
        /// Joins "C" plus the contact kernel version with each contactless entry's brand initial
        /// and version. Kernel "7" with Mastercard "3" and Discover "2" yields "C7M3D2", ordered as
        /// the dictionary enumerates.
        /// </summary>
        private static string GetKernelVersions(DeviceConfig deviceConfig)
        {
            return "C" + deviceConfig.DeviceKernelVersion + string.Join("", deviceConfig.DeviceCtlsVersions.Select(kernelVersion => kernelVersion.Key.ToString().Substring(0, 1) + kernelVersion.Value));
        }

        /// <summary>
        /// Sends a VOID through SubmitTransaction with no PIN data. A missing gate id becomes 0 and
        /// null tags become an empty list. reversalMode reaches the server only when no emvmode
        /// branch in SubmitTransaction assigns a value.
        /// </summary>
        private DeviceTransactionReply SubmitVoid(HalTransactionData txnData, CardData cardData, List<Parameter> tags, string reversalMode, int? gateId, Locale locale)
        {
            try
            {
                Log.WriteTrace("FenviLin.SubmitReversal: Starting.", Logger.RecordType.Trace);

                List<Parameter> hostTags;
                TransactionResult txnResult;
                var deviceTxnReply = SubmitTransaction(txnData, new DeviceTransactionRequest(txnData.Request) { transtype = "VOID", gateid = gateId ?? 0, emvmode = reversalMode }, tags ?? new List<Parameter>(), null, cardData, out hostTags, out txnResult);

                // Any response code other than "0" is raised as a rejected ErrorException carrying
                // the server's description.
                if (deviceTxnReply.responsecode != "0")
                    throw new ErrorException("2", "Error", deviceTxnReply.description, CommandStatusType.Rejected,
                                       locale.TransactionError, "E");
                return deviceTxnReply;
            }
            finally
            {
                // The finished trace is written whether the void succeeds or throws.
                Log.WriteTrace("FenviLin.SubmitReversal: Finished.", Logger.RecordType.Trace);
            }
        }

        /// <summary>
        /// Sends a request built from the caller's data alone, with no card read, EMV tags or PIN.
        /// Card and token details come from industry_specifics. The reply's optional amounts and
        /// flags are forced to fixed defaults.
        /// </summary>
        private DeviceTransactionReply SubmitWithoutCardEntry(HalTransactionData txnData)
        {
            var commConfig = Config.CommConfig;
            var deviceConfig = Config.DeviceConfig;
          
            // Building device transaction
            var txnRequest = (Transact.ProcessTransactionRequest)Converters.FromDictionaryToObject(Converters.FromObjectToDictionary(txnData.Request), new Transact.ProcessTransactionRequest());
            txnRequest.devicemake = deviceConfig.DeviceMake;
            txnRequest.devicemodel = deviceConfig.DeviceModel;
            txnRequest.deviceserialno = deviceConfig.DeviceSerialNumber;
            // Unlike SubmitTransaction, this path always sends the contact kernel version. Chip
            // and contactless reader flags ignore whether EMV is enabled.
            txnRequest.emvkernel = deviceConfig.DeviceKernelVersion;
            txnRequest.readerpresent = deviceConfig.IsMsrReaderPresent ? "yes" : "no";
            txnRequest.chipreaderpresent = deviceConfig.IsIccReaderPresent ? "yes" : "no";
            txnRequest.pinpadpresent = deviceConfig.IsPinPadPresent ? "yes" : "no";
            txnRequest.contactlessreader = txnData.ContactlessMode == ContactlessType.None ? "no" : "yes";
            txnRequest.dllversion = string.Format("DLL={0},XPI={1},OS={2},KS={3}",
                                                  Assembly.GetExecutingAssembly().GetName().Version,
                                                  deviceConfig.DeviceFirmwareFullVersion,
                                                  deviceConfig.DeviceOsVersion,
                                                  GetKernelVersions(deviceConfig));
            txnRequest.industry_specifics["DeviceFirmware"] = deviceConfig.DeviceFirmwareVersion;
            txnRequest.cardpresent = "yes";
            txnRequest.postype = "ECR";

            // Here "E" is appended unless the version already ends with "E", whereas
            // SubmitTransaction checks whether it appears anywhere.
            if (!txnRequest.version.ToUpper().EndsWith("E")) txnRequest.version += "E";

            if (txnRequest.username == txnRequest.clientid.ToString() &&
                string.IsNullOrWhiteSpace(txnRequest.clerkname))
                txnRequest.clerkname = "ADMIN";

            string value;
            var parameters = txnData.Request.industry_specifics;
            // A temporary_token takes precedence. transient_token is read only when
            // temporary_token is absent, because the || short-circuits.
            if (PullDictionaryValue(parameters, "temporary_token", out value) || PullDictionaryValue(parameters, "transient_token", out value)) txnRequest.temporary_token = value;
            if (PullDictionaryValue(parameters, "processor_token", out value)) txnRequest.processor_token = value;
            if (PullDictionaryValue(parameters, "trackdata", out value)) txnRequest.trackdata = value;
            if (PullDictionaryValue(parameters, "cardnumber", out value)) txnRequest.cardnumber = value;
            if (PullDictionaryValue(parameters, "expyear", out value)) txnRequest.expyear = value;
            if (PullDictionaryValue(parameters, "expmonth", out value)) txnRequest.expmonth = value;
            if (PullDictionaryValue(parameters, "send_email", out value)) txnRequest.send_email = value;
            if (PullDictionaryValue(parameters, "send_cc", out value)) txnRequest.send_cc = value;
            if (PullDictionaryValue(parameters, "cc_email", out value)) txnRequest.cc_email = value;
            if (PullDictionaryValue(parameters, "send_sms", out value)) txnRequest.send_sms = value;
            if (PullDictionaryValue(parameters, "clientip", out value)) txnRequest.clientip = value;

            // Only the configured debug flag turns on transport debugging here; communication
            // logging does not.
            var processing = new Transact {debug = Config.IsDebug, transURL = commConfig.TransUrl, statsURL = commConfig.StatsUrl};
            if (commConfig.Proxy != null)
            {
                processing.UsePreconfigProxy = commConfig.Proxy.UseDefaultProxy;
                processing.Proxy = commConfig.Proxy.Proxy;
            }

            // This path masks only the password, PAN and track data, and logs at trace level
            // rather than as communication.
            Log.WriteTrace("FenviLin.SubmitReversal: Raw request to the server: " + MaskSecrets(txnRequest.Serialize(), txnRequest.password, txnRequest.cardnumber, txnRequest.trackdata), Logger.RecordType.Trace);
            var txnReply = processing.ProcessTransaction(txnRequest, Config.TransConfig.SendTransactionTimeout);

            if (txnReply == null)
                throw new ErrorException("2", "Error", "Connection timed out.",
                                   CommandStatusType.NoResponse, txnData.SelectedLocale.ConnectionTimeoutError, "U");

            Log.WriteTrace("FenviLin.SubmitReversal: Server response: " + txnReply.recvdata, Logger.RecordType.Trace);

            var deviceTxnReply = Conversion.ToDeviceTransactionReply(txnReply);
            // Without a card read there is no signature, PIN debit, cashback, surcharge, fee or
            // keyed entry, so fixed values are reported.
            deviceTxnReply.signaturestatus = Converters.FromEnumToString(SignatureStatus.NotSupported);
            deviceTxnReply.pindebit = "No";
            deviceTxnReply.cashback = "0.00";
            deviceTxnReply.surcharge = "0.00";
            deviceTxnReply.conveniencefee = "0.00";
            deviceTxnReply.keyed = "No";

            return deviceTxnReply;
        }

        /// <summary>
        /// Returns false with an empty string when the key is absent, so callers assign a value
        /// only for keys that exist.
        /// </summary>
        private static bool PullDictionaryValue(Dictionary<string, string> dictionary, string key, out string returnValue)
        {
            if (!dictionary.ContainsKey (key))
            {
                returnValue = string.Empty;
                return false;
            }
            returnValue = dictionary [key];
            return true;
        }

        /// <summary>
        /// Asks the server whether the card read is a health card, sending the same PAN, track data
        /// and EMV tags that GetTrackInfo provides for transactions. Returns the server's flag, or
        /// throws ErrorException when the call fails or the response is not "success".
        /// </summary>
        private bool IsHealthCard(HalTransactionData txnData, CardData cardData, Locale locale)
        {
            // Build health card request
            var cardTrack = GetTrackInfo(cardData);

            // Send request
            Log.WriteTrace("FenviLin.IsHealthCard: Requesting health card indicator from the server.", Logger.RecordType.Trace);

            TaldeTo.Transact.GetHealthCardReply reply;
            var request = new TaldeTo.Transact.GetHealthCardRequest
            {
                username = txnData.Request.username,
                password = txnData.Request.password,
                clientid = txnData.Request.clientid,
                siteid = txnData.Request.siteid,
                cardnumber = cardTrack.Pan, 
                trackdata = cardTrack.TrackData,
                emvtags = cardTrack.EmvTags,
                gateid = txnData.Request.gateid,
                encryption_type = string.Empty
            };

            Log.Write("FenviLin.IsHealthCard: Raw request to the server: " + MaskSecrets(request.Serialize(), request.password, request.cardnumber, request.trackdata), Logger.RecordType.Communication);
            try
            {
                // Any exception from the call is logged and rethrown as a rejected ErrorException,
                // with the original message added to the text.
                reply = Processing.GetHealthCard(request, Config.TransConfig.GetHealthCardTimeout);
            }
            catch (Exception ex)
            {
                Log.Write("IsHealthCard: Error. Health card indicator check have failed with an exception. " + ex.Message, Logger.RecordType.Error);
                throw new ErrorException("2", "Error", "Unable to obtain health card indicator from the server. " + ex.Message,
                                   CommandStatusType.Rejected, locale.TransactionError, "E");
            }

            Log.Write("FenviLin.IsHealthCard: Server response: " + Environment.NewLine + reply.recvdata, Logger.RecordType.Communication);

            // The response is compared to "success" without regard to case; any other value causes
            // an error that carries the server's description.
            if (reply.response.ToLower() != "success")
            {
                Log.WriteTrace("FenviLin.IsHealthCard: Error. Health card indicator check have failed on the server. " + reply.description, Logger.RecordType.Trace);
                throw new ErrorException("2", "Error", "Unable to obtain health card indicator from the server. " + reply.description,
                                   CommandStatusType.Rejected, locale.TransactionError, "E");
            }

            Log.WriteTrace("FenviLin.IsHealthCard: Health card indicator check completed. The indicator is: " + reply.HealthCard, Logger.RecordType.Trace);
            return reply.HealthCard;
        }

        /// <summary>
        /// Fetches a transaction's details by gate id using the request's credentials. It uses a
        /// fixed timeout argument of 60 rather than a configured value, and wraps any failure in a
        /// rejected ErrorException.
        /// </summary>
        private TaldeTo.Reports.GetTransactionDetailsReply GetTransactionData(HalTransactionData txnData, int gateId, Locale locale)
        {
            Log.WriteTrace(string.Format("GetTransactionData: Retrieving transaction details from the server, GateId #{0}.", gateId), Logger.RecordType.Trace);

            try
            {
                return Reporting.GetTransactionDetails(new TaldeTo.Reports.GetTransactionDetailsRequest(txnData.Request.username, txnData.Request.password, gateId), 60);
            }
            catch (Exception ex)
            {
                Log.Write("GetTransactionData: Error. The request have failed with an exception. " + ex.Message, Logger.RecordType.Error);
                throw new ErrorException("2", "Error", "Unable to obtain the transaction details from the server. " + ex.Message,
                                   CommandStatusType.Rejected, locale.TransactionError, "E");
            }
        }

        /// <summary>
        /// Maps the ASCII Authorization Response Code in tag 8A to a result. A missing tag list or
        /// a missing 8A gives Undefined; any unlisted code gives Declined. Both outcomes make
        /// SubmitTransaction consult the response text.
        /// </summary>
        private TransactionResult GetTransactionResultFromArc(List<Parameter> hostTags)
        {
            if (hostTags == null || hostTags.Count == 0)
            {
                Log.Write("FenviLin.GetTransactionResultFromArc: No tags received from the host.", Logger.RecordType.Warning);
                return TransactionResult.Undefined;
            }

            byte[] byteArc = hostTags.GetParameterValue<byte[]>("8A");
            if (byteArc == null)
            {
                Log.WriteTrace("FenviLin.GetTransactionResultFromArc: Tag 8A (ARC) not found in the host response.", Logger.RecordType.Trace);
                return TransactionResult.Undefined;
            }

            // The ARC bytes are read as two ASCII characters, so bytes 0x30 0x30 become "00" and
            // map to Approved.
            var arc = System.Text.Encoding.ASCII.GetString(byteArc);
            Log.WriteTrace("FenviLin.GetTransactionResultFromArc: Host returned ARC (8A): " + Emv.ParseARC(byteArc).FirstOrDefault(), Logger.RecordType.Trace);

            switch (arc)
            {
                case "00":
                    return TransactionResult.Approved;

                case "10":
                    return TransactionResult.ApprovedPartially;

                case "01":
                    return TransactionResult.VoiceReferral;

                case "55":
                    return TransactionResult.InvalidPin;

                case "75":
                    return TransactionResult.PinTryExceeded;

                default:
                    return TransactionResult.Declined;
            }
        }

        /// <summary>
        /// Replaces every occurrence of each non-empty secret with "****", in the order given. Null
        /// or empty secrets are skipped, and null or empty text is returned as it is.
        /// </summary>
        private static string MaskSecrets(string text, params string[] secrets)
        {
            if (string.IsNullOrEmpty(text)) return text;
            foreach (var secret in secrets)
            {
                if (!string.IsNullOrEmpty(secret)) text = text.Replace(secret, "****");
            }
            return text;
        }
    }
}
