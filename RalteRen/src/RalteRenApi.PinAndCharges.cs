/*
 * Runs the stages a card terminal goes through after a card read: finishing an EMV transaction,
 * printing a receipt, waiting for card removal, reading EMV tags, capturing a PIN, and drawing the
 * list of charges. FinishSequence chooses among quick-chip partial-approval handling, a status
 * message, or sending completion data to the terminal, then soft-resets the screen. For contact
 * EMV, PIN capture sends host tags to the terminal and waits on
 * TransactionContext.AuthRequestOrError, then reads the PIN status and the PIN block/KSN from
 * TransactionContext.EmvTags; swiped, keyed and MSD cards use on-screen forms instead.
 * TransactionContext is shared state, and several reads of it take TransactionContextLock.
 * OnUpdatedTotal redraws the charge breakdown, sized to the screen height, after clearing the line
 * items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Threading;
using System.Diagnostics;
using NorlaZa;
using FenviLin;
using DeviceFramework;
using DeviceFramework.CommonTypes;
using DeviceFramework.Data;

namespace RalteRen
{
	public partial class RalteRenApi : DeviceBase, IDisposable
	{
		public ResultType FinishSequence(
			TransactionData txnData, CardData cardData, TransactionResult txnResult, DeviceTransactionReply serverResponse, string deviceMessage,
			bool emvFlowBypassedToCapturePin, List<Parameter> hostTags)
		{
			// A contact chip card that declined offline needs no completion, status message or
			// screen reset, so it ends here as completed.
			if(cardData.PosEntryMode == CardEntryMode.ContactEmv && cardData.IsOfflineChipDecline)
				return ResultType.Completed;

			var paymentType = CardTypeToPaymentType(cardData.DetectedCardType);
			// refundFlow is true only for the "credit" transaction type when the full-EMV refund
			// flag for the card's payment type is off. For example, a debit card with
			// IsFullEmvRefundFlowOnDebit false gives true, and the flag for credit cards is then
			// ignored.
			var refundFlow = txnData.TransactionType == "credit" && (paymentType == PaymentType.Debit
				? !txnData.IsFullEmvRefundFlowOnDebit
				: !txnData.IsFullEmvRefundFlowOnCredit);

			// Non-contactless, non-refund transactions return here without any soft reset; only a
			// quick-chip card with a partial approval goes on to the partial-approval step.
			if(cardData.PosEntryMode != CardEntryMode.ContactlessEmv && !refundFlow)
			{
				if(!cardData.IsQuickChip || txnResult != TransactionResult.ApprovedPartially)
					return ResultType.Completed;

				decimal approvedAmount;
				// An approved amount that does not parse is treated as 0.00 rather than failing
				// the sequence.
				if(!Decimal.TryParse(serverResponse.approvedamt, out approvedAmount))
					approvedAmount = 0.00M;

				ResultType onlineResult = ProcessPartialApproval(approvedAmount, txnData.SelectedLocale);

				if(onlineResult.IsNotCompleted)
					return onlineResult;

				return ResultType.Completed;
			}

			// The terminal gets a plain status message when PIN capture bypassed the EMV flow, or
			// in a refund on a non-contactless card. Every other case sends completion data built
			// from the approved amount and the host tags.
			if(emvFlowBypassedToCapturePin || (refundFlow && cardData.PosEntryMode != CardEntryMode.ContactlessEmv))
			{
				var locale = txnData.SelectedLocale;

				var showStatusResult = ShowStatus(locale.FormSeveralLines, deviceMessage, locale);

				if(showStatusResult.IsNotCompleted)
					return showStatusResult;
			}
			else
			{
				decimal approvedAmount;
				if(!Decimal.TryParse(serverResponse.approvedamt, out approvedAmount))
					approvedAmount = 0.00M;

				var response = TransactionCompletion(txnData, cardData, txnResult, approvedAmount, hostTags);

				if(response.Result.IsNotCompleted)
				{
					Log.Write("FinishSequence: Error. Failed to finish the transaction. " + response.Result, Logger.RecordType.Error);
					return response.Result;
				}
				else
					Log.Write(
						string.Format("FinishSequence: Transaction finished. CID: '{0}', TSI: '{1}', TVR: '{2}', ARC: '{3}', Scripts: {4}.",
						response.CID.ToHex(), response.TSI.ToHex() ?? "[null]", response.TVR.ToHex(), response.ARC.ToAsciiString(),
						response.ScriptResults != null), Logger.RecordType.Information);
			}

			// The two resets run in order. If the first fails, the second is skipped. If the
			// second fails, it is logged and its result is still returned.
			var resetResult = SoftReset(SoftResetType.ClearLineItem);

			if(resetResult.IsNotCompleted)
			{
				Log.Write("Error. Failed to clear the screen after the transaction cancellation.", Logger.RecordType.Error);
				return resetResult;
			}

			resetResult = SoftReset(SoftResetType.StopActionDoNotDisplayOffline);

			if(resetResult.IsNotCompleted)
				Log.Write("Error. Failed to reset after the transaction cancellation.", Logger.RecordType.Error);

			return resetResult;
		}

		public override ResultType PrintReceipt(string receiptXml, bool printDouble, Locale locale)
		{
			try
			{
				XElement receipt;
				try
				{
					// Input that is not valid XML is wrapped as the text of a receipt element, so
					// plain text still prints. Any other exception becomes InternalFailure.
					receipt = XElement.Parse(receiptXml);
				}
				catch
				{
					receipt = new XElement("receipt", new XElement("text", receiptXml));
				}

				return Receipt.Print(this, receipt, printDouble, Log, locale);
			}
			catch(Exception ex)
			{
				return new ResultType(CommandStatusType.InternalFailure, ex.Message);
			}
		}

		public override ResultType RemoveCard(TransactionData txnData, CardData cardData)
		{
			try
			{
				Log.WriteTrace("RalteRenApi.RemoveCard: Starting.", Logger.RecordType.Trace);
				// The wait polls at the configured removal-check interval, and the finally block
				// logs completion whether the wait returns or throws.
				var result = WaitForCardRemoval(false, Config.TransConfig.CardRemovalStatusCheckInterval);
				return result;
			}
			finally
			{
				Log.WriteTrace("RalteRenApi.RemoveCard: Finished.", Logger.RecordType.Trace);
			}
		}

		public override TagsResponse GetTags(IEnumerable<int> tagsToGet, Locale locale)
		{
			// Tag numbers become uppercase hex of at least two digits, e.g. 149 becomes "95" and
			// 40742 becomes "9F26".
			var tags = tagsToGet.Select(tag => tag.ToString("X2")).ToArray();

			var result = GetTagsAttempt(tags, locale);

			// Exactly one retry is made, and only when the first attempt ended with NoResponse.
			return result.Result.Code != CommandStatusType.NoResponse
				? result
				: GetTagsAttempt(tags, locale);
		}

		private TagsResponse GetTagsAttempt(string[] tags, Locale locale)
		{
			var tagsResponse = new TagDataResponse();
			// Once the card has been removed, the terminal is not queried, and the method returns
			// Cancelled further down.
			if(TransactionContext.ReadCardExitType != ReadCardExitType.CardRemoved)
				tagsResponse = GetTagData(TagDataCommandType.TagDataOnly, tags, CancellationToken.None, TagDataFallbackType.None);

			var result = tagsResponse.Result;

			// After a failure other than cancellation, it waits up to 1000 ms for a removal event,
			// so an error caused by pulling the card is reported as Cancelled with PosCardRemoved
			// instead of the raw error.
			if(result.IsNotCompleted && !result.IsCancelled)
			{
				Log.Write($"RalteRenApi.GetTags: Wait possible card removal event after error: {1000:N0} ms.", Logger.RecordType.Warning);
				TransactionContext.CardRemovedEvent.WaitOne(1000);
			}

			return TransactionContext.ReadCardExitType != ReadCardExitType.CardRemoved
				? new TagsResponse
				  {
					  Result = tagsResponse.Result,
					  Tags = tagsResponse.Tags?.ToList()
				  }
				: new TagsResponse { Result = new ResultType { Code = CommandStatusType.Cancelled, Message = locale.PosCardRemoved } };
		}

		public override EncryptedPinData EnterPin(TransactionData txnData, CardData cardData, int attemptNumber, bool pinBypassAllowed, string pinPrompt,
			string processingMessage, List<Parameter> hostTags = null)
		{
			try
			{
				var locale = txnData.SelectedLocale;

				// Entry modes not listed here return null instead of a result.
				switch(cardData.PosEntryMode)
				{
				case CardEntryMode.ContactEmv:
					return GetContactEmvPinData(locale, hostTags);

				case CardEntryMode.ContactlessEmv:
					return GetContactlessPin(cardData, pinPrompt, locale);

				case CardEntryMode.Msr:
				case CardEntryMode.Keyed:
				case CardEntryMode.ContactlessMsd:
					return GetPinDataUsingForms(cardData, pinPrompt, locale);

				default:
					return null;
				}
			}
			catch(Exception ex)
			{
				return new EncryptedPinData { Result = new ResultType { Code = CommandStatusType.InternalFailure, Message = "Failed to obtain PIN. " + ex.Message } };
			}
		}

		private EncryptedPinData GetContactlessPin(CardData cardData, string pinPrompt, Locale locale)
		{
			Parameter[] emvTags = null;
			// The tags are read under the lock to decide the PIN status. The build step below
			// reads TransactionContext.EmvTags again.
			lock(TransactionContextLock)
				emvTags = TransactionContext.EmvTags;

			var pinStatus = GetPinStatus(emvTags);
			// If the terminal reports no PIN entered for a contactless read, the PIN is collected
			// through forms instead.
			return pinStatus == PinResultType.PinNotEntered ? GetPinDataUsingForms(cardData, pinPrompt, locale) :
				GetOnlinePinDataFromTags(GetPinStatus(TransactionContext.EmvTags), TransactionContext.EmvTags);
		}

		private EncryptedPinData GetContactEmvPinData(Locale locale, List<Parameter> hostTags)
		{
			Log.WriteTrace("RalteRenApi.AcceptAndEncryptPin: TransactionContext.AuthRequestOrError.Reset.", Logger.RecordType.Trace);
			// The event is reset before the send, so a signal left over from an earlier step
			// cannot satisfy the wait below.
			TransactionContext.AuthRequestOrError.Reset();

			if(hostTags == null)
				hostTags = new List<Parameter>();

			// Tag "1011" is set to the bytes 0x35 0x35, replacing an existing entry through
			// MergeParameters or else appended. A non-null list passed by the caller is modified
			// in place in the append case.
			if((hostTags.GetParameter("1011") != null))
				hostTags = hostTags.MergeParameters(new[] { new Parameter("1011", new byte[] { 0x35, 0x35 }) });
			else
				hostTags.Add(new Parameter("1011", new byte[] { 0x35, 0x35 }));

			var respStatus = SendAuthResponseToTerminal(hostTags);

			ReadCardExitType exitType;
			lock(TransactionContextLock)
				exitType = TransactionContext.ReadCardExitType;

			// Card removal is checked before the send status, so a removed card reports Cancelled
			// even if the send also failed.
			if(exitType == ReadCardExitType.CardRemoved)
				return new EncryptedPinData { Result = new ResultType { Code = CommandStatusType.Cancelled, Message = locale.PosCardRemoved } };

			if(respStatus.IsNotCompleted)
				return new EncryptedPinData { Result = respStatus };

			// After the wait, the checks run in a fixed order: connection loss, card removal,
			// attendant cancellation, then the exit type the terminal reported.
			WaitForEvent(TransactionContext.AuthRequestOrError, "TransactionContext.AuthRequestOrError");

			if(!Comm.IsConnected || IsConnectionError)
				return new EncryptedPinData { Result = new ResultType { Code = CommandStatusType.ConnectionLost, Message = locale.PosDeviceConnectionLost } };

			lock(TransactionContextLock)
				exitType = TransactionContext.ReadCardExitType;

			if(exitType == ReadCardExitType.CardRemoved)
				return new EncryptedPinData { Result = new ResultType { Code = CommandStatusType.Cancelled, Message = locale.PosCardRemoved } };

			if(TransactionContext.IsCancellationRequested)
				return new EncryptedPinData { Result = new ResultType { Code = CommandStatusType.Cancelled, Message = locale.PosTransactionCancelledByAttendant } };

			exitType = GetExitType();

			if(exitType != ReadCardExitType.GoodRead)
			{
				// A timeout is shown as PinEntryTimeout, and other bad exits use the device error
				// message for that exit type.
				return new EncryptedPinData
				       {
					       Result = ReadCardExitTypeToResultType(exitType, locale),
					       DeviceMessage = exitType == ReadCardExitType.Timeout ? locale.PinEntryTimeout : GetDeviceErrorMessage(exitType, locale)
				       };
			}

			return GetOnlinePinDataFromTags(GetPinStatus(TransactionContext.EmvTags), TransactionContext.EmvTags);
		}

		private ReadCardExitType GetExitType()
		{
			Parameter[] emvTags = null;
			lock(TransactionContextLock)
				emvTags = TransactionContext.EmvTags;

			// Missing tags, or a missing "1010" tag, count as a good read.
			if(emvTags == null)
				return ReadCardExitType.GoodRead;

			var exitTypeTag = emvTags.GetParameter("1010");
			return (exitTypeTag != null) ? GetReadCardExitType(System.Text.Encoding.ASCII.GetString((byte[])exitTypeTag.Value)) : ReadCardExitType.GoodRead;
		}

		private static EncryptedPinData GetOnlinePinDataFromTags(PinResultType pinResult, Parameter[] tags)
		{
			// Bypass succeeds with an empty KSN and PIN block. PIN not entered, null tags or a
			// missing "99" tag return null, which callers must handle.
			if(pinResult == PinResultType.PinBypassed)
				return new EncryptedPinData { Result = ResultType.Completed, PinKsn = String.Empty, PinBlock = String.Empty };

			if(pinResult == PinResultType.PinFailed)
				return new EncryptedPinData { Result = new ResultType { Code = CommandStatusType.NoResponse, Message = "PIN entry failed" } };

			if(pinResult == PinResultType.PinNotEntered || tags == null)
				return null;

			var ksnPinBlockTag = tags.GetParameter("99");

			if(!(ksnPinBlockTag != null))
				return null;

			var data = ksnPinBlockTag.Value as byte[];

			// The value must hold at least 16 bytes. Its first 16 ASCII characters are the PIN
			// block and the rest is the KSN; a 36-byte value gives a 16-character block and a
			// 20-character KSN.
			if(data == null || data.Length < 16)
			{
				return new EncryptedPinData
				       {
					       Result = new ResultType
					                {
						                Code = CommandStatusType.InvalidResponse,
						                Message = "The terminal has returned the PIN data in an invalid format, the value is too small, parsing failed"
					                }
				       }
				;
			}

			string value;
			try
			{
				value = System.Text.Encoding.ASCII.GetString((byte[])ksnPinBlockTag.Value);
			}
			catch(Exception ex)
			{
				return new EncryptedPinData
				       {
					       Result = new ResultType
					                {
						                Code = CommandStatusType.InvalidResponse,
						                Message = "The terminal has returned the PIN data in an invalid format, parsing failed. " + ex.Message
					                }
				       };
			}

			return new EncryptedPinData
			       {
				       Result = ResultType.Completed,
				       PinKsn = value.Substring(16),
				       PinBlock = value.Substring(0, 16),
				       UpdatedTags = GetPreparedTags(tags)
			       };
		}

		private static PinResultType GetPinStatus(Parameter[] tags)
		{
			Boolean pinPresent = false;

			// The PIN-entered flag comes from tag "1001", or from "101B" when "1001" is absent. A
			// missing or empty value means no PIN was entered.
			var pinEnteredStatus = tags.GetParameter("1001") ?? tags.GetParameter("101B");
			if((pinEnteredStatus != null) && pinEnteredStatus.Value != null && ((byte[])pinEnteredStatus.Value).Length > 0)
			{
				// '1' if PIN entered
				pinPresent = ((byte[])pinEnteredStatus.Value)[0] == 0x31;
			}

			if(!pinPresent)
				return PinResultType.PinNotEntered;

			// A present, non-empty bypass tag whose first byte is '1' means the PIN was bypassed;
			// a missing or empty tag, or any other first byte, counts as success.
			var pinBypassStatus = tags.GetParameter("100F");

			return (pinBypassStatus != null) && pinBypassStatus.Value != null &&
					((byte[])pinBypassStatus.Value).Length > 0 && ((byte[])pinBypassStatus.Value)[0] == 0x31
				? PinResultType.PinBypassed
				: PinResultType.PinSuccess;
		}

		private EncryptedPinData GetPinDataUsingForms(CardData cardData, string pinPrompt, Locale locale)
		{
			// On a last-attempt prompt, the warning is shown first and held for
			// DelayAfterInvalidPinEntry. A display failure is only logged, and PIN entry still
			// goes ahead.
			if(pinPrompt == locale.EnterPinLast || pinPrompt == locale.EnterPinLastCanBypass)
			{
				Log.Write($@"DisplayForm: {locale.FormSeveralLines}; {pinPrompt.Replace("\n", "\\n")}", Logger.RecordType.Information);

				var displayFormResponse =
					DisplayForm(locale.FormSeveralLines, false, false, locale, new FormElement(FormElementType.Text, "PROMPTLINE1", pinPrompt));

				if(displayFormResponse.Result.IsCompleted)
				{
					Delay(Config.TransConfig.DelayAfterInvalidPinEntry, "RalteRenApi.GetMsrOrKeyedPinData");
				}
				else
				{
					Log.Write($"Error. Failed to display the authorization wait form {locale.FormSeveralLines}.", Logger.RecordType.Error);
				}
			}

			var pinStatusResult = GetPin(cardData.Pan, "14");

			if(pinStatusResult.Result.IsNotCompleted)
				return pinStatusResult;

			Log.Write($@"DisplayForm: {locale.FormSeveralLines}; 309", Logger.RecordType.Information);
			// If this form cannot be shown after a successful entry, the captured PIN data is
			// dropped and the display error is returned instead.
			var displayResponse = DisplayForm(locale.FormSeveralLines, false, false, locale, new FormElement(FormElementType.Text, "PROMPTLINE1", "309"));

			if(displayResponse.Result.IsCompleted)
				return pinStatusResult;

			Log.Write($"Error. Failed to display the authorization wait form {locale.FormSeveralLines}.", Logger.RecordType.Error);
			return new EncryptedPinData { Result = displayResponse.Result };
		}

		public override ResultType OnUpdatedTotal(TransactionStep step, TransactionData txnData, CardData cardData = null)
		{
			Log.Write(string.Format("OnUpdatedTotal: Step: {0}", step), Logger.RecordType.Information);
			// No redraw happens when there is no card data and either the amounts are deferred or
			// neither tip nor cashback is collected before card entry. For example, null cardData
			// with TipBeforeCardEntry true and IsDeferredAmounts false does redraw.
			return cardData == null && (txnData.IsDeferredAmounts ||
					!Config.ProcessorConfig.TipBeforeCardEntry && !Config.ProcessorConfig.CashbackBeforeCardEntry)
				? ResultType.Completed
				: UpdateListOfCharges(txnData);
		}

		private ResultType UpdateListOfCharges(TransactionData txnData)
		{
			Log.Write($"UpdateListOfCharges: Starting.", Logger.RecordType.Information);

			Log.WriteTrace("RalteRenApi.UpdateListOfCharges: SoftReset. ClearLineItem.", Logger.RecordType.Trace);
			// The old line items are cleared first; if clearing fails, nothing is drawn.
			var result = SoftReset(SoftResetType.ClearLineItem);

			if(result.IsNotCompleted)
				return result;

			Log.WriteTrace("RalteRenApi.UpdateListOfCharges: SetListOrChargesOnCardReadScreen.", Logger.RecordType.Trace);
			return SetListOrChargesOnCardReadScreen(txnData);
		}

		private ResultType SetListOrChargesOnCardReadScreen(TransactionData txnData)
		{
			// Load transactions show no charge list and report success.
			if(txnData.TransactionType == "load")
				return ResultType.Completed;

			var locale = RalteRenConfig.Locale;
			var lineItems = new List<LineItem>();
			int screenLinesCount = RalteRenConfig.DeviceScreen.Height;
			// charges counts categories, not amounts: cashback, tips taken together, and surcharge
			// or convenience fee taken together, so it ranges from 0 to 3.
			int charges = 0;

			if(txnData.CashbackAmount != null && txnData.CashbackAmount.Value != decimal.Zero)
				charges++;

			var isCustomerTipAvailable = txnData.CustomerTipAmount != null && txnData.CustomerTipAmount.Value != decimal.Zero;

			var isRequestTipAvailable = txnData.RequestTipAmount != null && txnData.RequestTipAmount.Value != decimal.Zero;

			var isAdditionalTipAvailable = isCustomerTipAvailable && isRequestTipAvailable;

			var isAnyTipAvailable = isCustomerTipAvailable || isRequestTipAvailable;

			if(isAnyTipAvailable)
				charges++;

			var hasSurcharge = txnData.HasSurcharge;
			var hasConvFee = txnData.HasConvFee;

			if(hasSurcharge || hasConvFee)
				charges++;

			Debug.Assert(screenLinesCount > 0, "The device screen lines setting is invalid, must be greater than 0.");

			// A one-line screen shows only the total, and a two-line screen shows the amount and
			// the total. With three or more lines, the charges are itemised only if they fit with
			// the amount and total; otherwise they are folded into one Other line.
			if(screenLinesCount >= 2)
			{
				lineItems.Add(
					new LineItem
					{
						Left = txnData.GetAmountName(locale) ?? String.Empty,
						Right = string.Format("${0:F2}", txnData.SaleAmount)
					});

				if(screenLinesCount >= 3)
				{
					// Add other name
					if(charges + 2 > screenLinesCount)
					{
						lineItems.Add(
							new LineItem
							{
								Left = locale.OtherName,
								Right = string.Format("${0:F2}", GetTotalOtherAmount(txnData))
							});
					}
					else
					{
						if(txnData.CashbackAmount != null && txnData.CashbackAmount.Value != decimal.Zero)
						{
							lineItems.Add(
								new LineItem
								{
									Left = locale.CashbackName,
									Right = string.Format("${0:F2}", txnData.CashbackAmount.Value)
								});
						}

						if(isAnyTipAvailable)
						{
							lineItems.Add(
								new LineItem
								{
									Left = isAdditionalTipAvailable ? locale.AdditionalTipName : locale.TipName,
									Right = string.Format("${0:F2}", (txnData.CustomerTipAmount ?? 0) + (txnData.RequestTipAmount ?? 0))
								});
						}

						if(hasSurcharge)
						{
							lineItems.Add(
								new LineItem
								{
									Left = !String.IsNullOrEmpty(txnData.ChargeName) ? txnData.ChargeName : locale.SurchargeName,
									Right = string.Format("${0:F2}", (txnData.ServerSurchargeAmount ?? 0) + (txnData.RequestSurchargeAmount ?? 0))
								});
						}

						if(hasConvFee)
						{
							var chargeName = !String.IsNullOrEmpty(txnData.ChargeName) ? txnData.ChargeName : locale.ConvFeeName;

							// Trailing colons are trimmed only from the convenience-fee label, not
							// from the surcharge label.
							if(chargeName.EndsWith(":"))
								chargeName = chargeName.TrimEnd(':');

							lineItems.Add(
								new LineItem
								{
									Left = chargeName,
									Right = string.Format("${0:F2}", (txnData.ServerConvFeeAmount ?? 0) + (txnData.RequestConvFeeAmount ?? 0))
								});
						}
					}

					// The separator is added only if it still leaves a line free for the total.
					if(lineItems.Count + 1 < screenLinesCount)
						lineItems.Add(new LineItem { Right = "---------" });
				}
			}

			// The total line is always appended, whatever the screen height.
			lineItems.Add(new LineItem { Left = "Total:", Right = string.Format("${0:F2}", txnData.TotalAmount) });
			return DisplayLines(lineItems.ToArray());
		}

		/// <summary>
		/// Sums cashback, both tips, both surcharges and both convenience fees, with null parts
		/// counting as zero.
		/// </summary>
		private static decimal GetTotalOtherAmount(TransactionData txnData)
		{
			// Unlike the itemised lines, this sum does not check HasSurcharge or HasConvFee. Any
			// non-null surcharge or fee part is included in the Other amount.
			var result = new decimal();
			if(txnData.CashbackAmount != null)
				result += txnData.CashbackAmount.Value;

			if(txnData.CustomerTipAmount != null)
				result += txnData.CustomerTipAmount.Value;

			if(txnData.RequestTipAmount != null)
				result += txnData.RequestTipAmount.Value;

			if(txnData.ServerSurchargeAmount != null)
				result += txnData.ServerSurchargeAmount.Value;

			if(txnData.RequestSurchargeAmount != null)
				result += txnData.RequestSurchargeAmount.Value;

			if(txnData.ServerConvFeeAmount != null)
				result += txnData.ServerConvFeeAmount.Value;

			if(txnData.RequestConvFeeAmount != null)
				result += txnData.RequestConvFeeAmount.Value;

			return result;
		}
	}
}
