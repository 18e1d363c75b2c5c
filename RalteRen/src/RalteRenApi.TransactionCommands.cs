using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DeviceFramework;
using DeviceFramework.BinaryParser;
using DeviceFramework.CommandProcessing;
using DeviceFramework.CommonTypes;
using DeviceFramework.Data;

namespace RalteRen
{
	/// <summary>
	/// Provides communication with Ingnico devices using UPP protocol.
	/// </summary>
	public partial class RalteRenApi : DeviceBase
	{
        /// <summary>
        /// Runs the quick-chip flow in order: payment type, amount, auth request, auth response or
        /// offline result, tag merge, then card removal. Each device step returns early on its
        /// first failure.
        /// </summary>
        private ResultType QuickChipSequence(FenviLin.TransactionData txnData, FenviLin.CardData cardData)
        {
            byte[] cid = null;

            var result = SetPaymentType(PaymentType.Credit, ForcePaymentType.Unconditional);
            if (result.IsNotCompleted) return result;

            result = SetAmount(1.00m, txnData.CashbackAmount);
            if (result.IsNotCompleted) return result;

            var posEntryMode = cardData.PosEntryMode;

            // Contact and swipe entries must be told to resume before the terminal continues.
            // Contactless entries skip this step at each of the three points where it appears.
            if (!posEntryMode.IsContactless())
            {
                result = SetTagData(TagDataCommandType.ResumeAndSkipBuiltInScreen, null, TagDataFallbackType.None);
                if (result.IsNotCompleted) return result;
            }

            // Wait for 9F02, 9F03, 9F26
            WaitForEvent(TransactionContext.AuthRequestOrError, "TransactionContext.AuthRequestOrError", -1);

            // A lost connection also sets the wait event, so the link must be checked before the
            // context is trusted.
            if (!Comm.IsConnected || IsConnectionError)
                return new ResultType
                {
                    Code = CommandStatusType.ConnectionLost,
                    Message = txnData.SelectedLocale.PosDeviceConnectionLost
                };

            if (!posEntryMode.IsContactless())
            {
                result = SetTagData(TagDataCommandType.ResumeAndSkipBuiltInScreen, null, TagDataFallbackType.None);
                if (result.IsNotCompleted) return result;
            }

            ReadCardExitType cardReadExitType;
            // The exit type is read under the lock because the context is filled in by response
            // handlers on other threads.
            lock (TransactionContextLock)
                cardReadExitType = TransactionContext.ReadCardExitType;

            Parameter[] emvTags;
            bool is3305;
            // Both the tags and the 3305 flag are taken in one locked read so they belong to the
            // same state.
            lock (TransactionContextLock)
            {
                emvTags = TransactionContext.EmvTags;
                is3305 = TransactionContext.IsReceived3305;
            }

            // Without the 3305 flag, the terminal is sent an authorization response and the flow
            // waits for its confirmation. With the flag, the offline result is read from the tags
            // already held.
            if (!is3305)
            {
                if (emvTags != null)
                    emvTags = emvTags.Select(tag => new Parameter(tag.Id, tag.Value)).ToArray();

                result = SendAuthResponseToTerminal(new[] { new Parameter("1004", "0") });
                if (result.IsNotCompleted) return result;

                WaitForEvent(TransactionContext.AuthConfirmEvent, "TransactionContext.AuthConfirmEvent", -1);

                if (!Comm.IsConnected || IsConnectionError)
                    return new ResultType
                    {
                        Code = CommandStatusType.ConnectionLost,
                        Message = txnData.SelectedLocale.PosDeviceConnectionLost
                    };

                // Determine if the trans was common debit and pin was collected and complete trans as GenericDebit
                if (Config.TransConfig.IsCommonDebitAID(cardData.SelectedAid) &&
                    GetPinStatus(emvTags) == PinResultType.PinSuccess)
                    cardData.CardEntryData.SelectedCvm = CvmMethodType.PinOnlineEnciphered;

                if (!posEntryMode.IsContactless())
                {
                    result = SetTagData(TagDataCommandType.ResumeAndSkipBuiltInScreen, null, TagDataFallbackType.None);
                    if (result.IsNotCompleted) return result;
                }
            }
            else
            {
                var cid9f27 = emvTags.GetParameter("9F27");
                // Tag 9F27 (EMV cryptogram information data) is used only when it holds exactly
                // one byte. Any other length falls through to tag 1003.
                if ((cid9f27 != null) && cid9f27.Value != null && ((cid = (byte[])cid9f27.Value).Length == 1))
                {
                    var cidValue = new CID(cid[0]);
                    // An AAC cryptogram marks an offline decline and a TC marks an offline
                    // approval. Any other cryptogram type leaves both flags false.
                    cardData.IsOfflineChipDecline = cidValue.IsAAC;
                    cardData.IsOfflineChipApproval = cidValue.IsTC;
                }
                else
                {
                    var tag1003 = emvTags.GetParameter("1003");
                    // This is the fallback when 9F27 is absent or malformed. If 1003 is also
                    // absent or not one byte long, both offline flags keep their earlier values.
                    if ((tag1003 != null) && tag1003.Value != null && ((cid = (byte[])tag1003.Value).Length == 1))
                    {
                        var tag1003Value = cid[0];
                        cardData.IsOfflineChipDecline = (tag1003Value == 68); // 'D'
                        cardData.IsOfflineChipApproval = (tag1003Value == 65); // 'A'
                    }
                }
            }

            lock (TransactionContextLock)
            {
                // Assemble EMV Tags by combining the 3-tag authorization request and the result
                var extraEmvTags = TransactionContext.EmvTags;
                TransactionContext.EmvTags = (emvTags != null && extraEmvTags != null) ?
                    emvTags.Concat(extraEmvTags.Where(tag => tag.Id == "8A")).ToArray() :
          (emvTags ?? extraEmvTags);

                // The response list is built from the merged tags while still holding the lock, so
                // it matches what was just stored.
                cardData.CardEntryData.ResponseList = GetPreparedTags(TransactionContext.EmvTags);
            }

            var transactionResult = GetCardReadResult(cardReadExitType);

            var readCardExitResult = ReadCardExitTypeToResultType(transactionResult, posEntryMode, txnData.SelectedLocale);

            // If badcard is returned, the terminal will transition to the remove card prompt.
            if (cardReadExitType == ReadCardExitType.CardDataInvalid || cardReadExitType == ReadCardExitType.Track2ConsistencyFailed)
            {
                var badCardLocale = txnData.SelectedLocale;
                result = ProcessBadCard(posEntryMode, badCardLocale.BadCard, txnData.StatusUpdate, badCardLocale);
                if (result.IsNotCompleted) return result;
            }

            // Only an inserted chip card needs a removal wait. Contactless and swipe entries
            // return at once.
            if (posEntryMode == CardEntryMode.ContactEmv)
            {
                result = WaitForCardRemoval(false, Config.TransConfig.CardRemovalStatusCheckInterval);
                if (result.IsNotCompleted) return result;
            }

            // The card-read result is computed before the bad-card and removal steps, and it is
            // returned unless one of those steps fails.
            return readCardExitResult;
        }

        /// <summary>
        /// Disconnects from the device.
        /// Sends offline command to the device.
        /// </summary>
        private void OnDisconnect()
		{
			// Force the device offline, otherwise it will be left in a state where it is in a transaction and won't let us do anything else

			try
			{
				var result = GoOffline();
				if (result.Result.IsNotCompleted)
					Log.Write("RalteRenApi.OnDisconnect: Offline command error: " + result.Result.Message, Logger.RecordType.Error);
				// The reason code is checked on its own, because a command can complete and still
				// report an offline error.
				if (result.ReasonCode != OfflineReasonCode.NoErrorsPresent)
					Log.Write("RalteRenApi.OnDisconnect: Offline command returned an error code: " + result.ReasonCode, Logger.RecordType.Error);
			}
			catch (Exception ex)
			{
				Log.Write("RalteRenApi.OnDisconnect: Offline command exception: " + ex.Message, Logger.RecordType.Error);
			}
		}


		/// <summary>
		/// Initiates a transaction on a device.
		/// </summary>
		/// <param name="updateStepList">Update step list. The ReadCardSensors steps suppress the built-in screen card entry (but also disable key presses and key codes).</param>
		/// <param name="suspendStepList">Suspend step list. The ReadCardSensors steps suppress the built-in screen card entry (but also disable key presses and key codes).</param>
		/// <param name="resentTimer">If this value is not provided then retransmission is not performed.</param>
		/// <param name="tags">List of tags to be returned.</param>
		/// <returns>Result of the operation.</returns>
		public ResultType InitiateTransaction(string updateStepList, string suspendStepList, int? resentTimer = null, params string[] tags)
		{
			try
			{
				// The async call runs on a pool thread and the caller blocks on Result, which
				// avoids deadlocks on a captured synchronization context.
				using (var task = Task.Run(async () => await InitiateTransactionAsync(updateStepList, suspendStepList, resentTimer, tags)))
					return task.Result;
			}
			catch (AggregateException ex)
			{
				// The first inner exception is rethrown so callers see the real error rather than
				// the AggregateException wrapper. The original stack trace is lost.
				throw ex.InnerExceptions[0];
			}
		}

		/// <summary>
		/// An asynchronous version of InitiateTransaction method.
		/// </summary>
		/// <param name="updateStepList">Update step list.</param>
		/// <param name="suspendStepList">Suspend step list.</param>
		/// <param name="resentTimer">If this value is not provided then retransmission is not performed.</param>
		/// <param name="tags">List of tags to be returned.</param>
		/// <returns>Result of the operation.</returns>
		public async Task<ResultType> InitiateTransactionAsync(string updateStepList, string suspendStepList, int? resentTimer = null, params string[] tags)
		{
			var execTime = new ExecutionTime();
			try
			{
				Log.WriteTrace("RalteRenApi.InitiateTransactionAsync: Starting.");

				var command = await ProcessCommand("InitiateTransactionAsync", "M33_00_EMV_TRANSACTION_INITIATION", OnInitiateTransactionResponse, false, 0, new ICommand[0], CancellationToken.None,
								new Parameter("P33_00_REQ_UPDATE_STEP_LIST", updateStepList),
								new Parameter("P33_00_REQ_SUSPEND_STEP_LIST", suspendStepList),
								new Parameter("P33_00_REQ_RESEND_TIMER", resentTimer.HasValue ? resentTimer.Value.ToString() : string.Empty),
								new Parameter("P33_00_REQ_EMV_TAG", string.Join("", tags)));

				return command.Result;
			}
			finally
			{
				Log.WriteTrace("RalteRenApi.InitiateTransactionAsync: " + execTime.Elapsed(), Logger.RecordType.Trace);
				Log.WriteTrace("RalteRenApi.InitiateTransactionAsync: Finished.");
			}
		}

		private void OnInitiateTransactionResponse(object sender, EventArgs ea)
		{
			ICommand command = null;
			try
			{
				Log.WriteTrace("RalteRen.OnInitiateTransactionResponse: Starting.");

				command = CommandUtility.UnboxCommand(sender);
				var response = CommandUtility.GetLastResponseMessageTemplate(command);
				// The handler can receive other messages. Any other id returns without finalizing,
				// so the command keeps waiting.
				if (response.Id != "M33_00_EMV_TRANSACTION_INITIATION")
					return; // this isn't our response message

				var status = GetStatusCode(response, "P33_00_RES_STATUS");
				if (status != StatusCode.Ok)
				{
					Log.WriteTrace("RalteRen.OnInitiateTransactionResponse: Transaction initiation response indicates failure. Code: " + status);
					command.SetFinalized(CommandStatusType.InternalFailure, "Transaction initiation failed");
					return;
				}

				command.SetFinalized(CommandStatusType.Completed, null);
			}
			catch (Exception ex)
			{
				// Non-result exceptions become CommandStatusType.InternalFailure. If the sender could
				// not be unboxed there is no command to finalize, so the error is only logged.
				var resultEx = ex as ResultException ?? new ResultException(CommandStatusType.InternalFailure, ex.Message);
				if (command != null)
					command.SetFinalized(resultEx.Code, resultEx.Message);
				else
					Log.Write("RalteRen.OnInitiateTransactionResponse: Error. " + resultEx, Logger.RecordType.Error);
			}
			finally
			{
				Log.WriteTrace("RalteRen.OnInitiateTransactionResponse: Finished.");
			}
		}

		private static StatusCode GetStatusCode(MessageTemplate responseData, string statusCodeParamName)
		{
			var strVal = responseData.RootNode.GetVariableNodeValueRef<string>(statusCodeParamName, true, true);

			int codeVal;
			// A missing or non-numeric status becomes a ResultException, which the calling handler
			// turns into a finalized error.
			if (!int.TryParse(strVal, out codeVal))
				throw new ResultException(CommandStatusType.InternalFailure, string.Format("Invalid status code value received in {0}", statusCodeParamName));

			return (StatusCode)codeVal;
		}

		/// <summary>
		/// Sets the type of payment to be accepted by the device.
		/// </summary>
		/// <param name="paymentType">Type of the payment.</param>
		/// <param name="forcePaymentType">Indicates if specified payment type should be forced.</param>
		/// <param name="amount">Indicates the amount for the payment.</param>
		/// <returns>Result of the operation.</returns>
		public ResultType SetPaymentType(PaymentType paymentType, ForcePaymentType forcePaymentType = ForcePaymentType.Unconditional, decimal? amount = null)
		{
			try
			{
				using (var task = Task.Run(async () => await SetPaymentTypeAsync(paymentType, forcePaymentType, amount)))
					return task.Result;
			}
			catch (AggregateException ex)
			{
				throw ex.InnerExceptions[0];
			}
		}

		/// <summary>
		/// An asynchronous version of SetPaymentType method.
		/// </summary>
		/// <param name="paymentType">Type of the payment.</param>
		/// <param name="forcePaymentType">Indicates if specified payment type should be forced.</param>
		/// <param name="amount">Indicates the amount for the payment.</param>
		/// <returns>Result of the operation.</returns>
		public async Task<ResultType> SetPaymentTypeAsync(PaymentType paymentType, ForcePaymentType forcePaymentType = ForcePaymentType.Unconditional, decimal? amount = null)
		{
			var execTime = new ExecutionTime();
			try
			{
				Log.WriteTrace("RalteRenApi.SetPaymentTypeAsync: Starting.");

				var command = await ProcessCommand("SetPaymentTypeAsync", "M04_SET_PAYMENT_TYPE", OnSetPaymentTypeResponse, false, 0, null, CancellationToken.None,
								new Parameter("P04_REQ_FORCE_PAYMENT_TYPE", new string((char)forcePaymentType, 1)),
								new Parameter("P04_REQ_PAYMENT_TYPE", new string((char)paymentType, 1)));

				var result = command.Result;
				if (result.IsNotCompleted)
					return result;

				var response = command.GetLastResponse<string>();
				return response != "1" ? ResultType.Completed : new ResultType { Code = CommandStatusType.InternalFailure, Message = "Failed to set the payment type" };
			}
			finally
			{
				Log.WriteTrace("RalteRenApi.SetPaymentTypeAsync: " + execTime.Elapsed(), Logger.RecordType.Trace);
				Log.WriteTrace("RalteRenApi.SetPaymentTypeAsync: Finished.");
			}
		}

		private void OnSetPaymentTypeResponse(object sender, EventArgs ea)
		{
			ICommand command = null;
			try
			{
				Log.WriteTrace("RalteRen.OnSetPaymentTypeResponse: Starting.");

				command = CommandUtility.UnboxCommand(sender);
				var response = CommandUtility.GetLastResponseMessageTemplate(command);

				// This handler finalizes only a response whose id matches the command name. Any
				// other id becomes an error.
				if (response.Id != command.Name)
					throw new ResultException(CommandStatusType.InternalFailure, string.Format("The id of the response '{0}' does not match the name of the command '{1}'.", response.Id, command.Name));

				var forcePaymentType = response.RootNode.GetVariableNodeValueRef<string>("P04_RES_FORCE_PAYMENT_TYPE", true, true);
				command.AddResponse(forcePaymentType, true);
				command.SetFinalized(CommandStatusType.Completed, null);
			}
			catch (Exception ex)
			{
				var resultEx = ex as ResultException ?? new ResultException(CommandStatusType.InternalFailure, ex.Message);
				if (command != null)
					command.SetFinalized(resultEx.Code, resultEx.Message);
				else
					Log.Write("RalteRen.OnSetPaymentTypeResponse: Error. " + resultEx, Logger.RecordType.Error);
			}
			finally
			{
				Log.WriteTrace("RalteRen.OnSetPaymentTypeResponse: Finished.");
			}
		}

		/// <summary>
		/// Sets a transaction amount.
		/// </summary>
		/// <param name="amount">Transaction amount.</param>
		/// <param name="cashback">Cashback amount.</param>
		/// <returns>Result of the operation.</returns>
		public ResultType SetAmount(decimal amount, decimal? cashback)
		{
			try
			{
				using (var task = Task.Run(async () => await SetAmountAsync(amount, cashback)))
					return task.Result;
			}
			catch (AggregateException ex)
			{
				throw ex.InnerExceptions[0];
			}
		}

		/// <summary>
		/// Sets a transaction amount.
		/// </summary>
		/// <param name="amount">Transaction amount.</param>
		/// <param name="cashback">Cashback amount.</param>
		/// <returns>Result of the operation.</returns>
		public async Task<ResultType> SetAmountAsync(decimal amount, decimal? cashback)
		{
			var execTime = new ExecutionTime();
			try
			{
				Log.WriteTrace("RalteRenApi.SetAmountAsync: Starting.");

				var parameters = new List<Parameter>
				{
					new Parameter("P13_REQ_AMOUNT", (amount * 100).ToString("F0")),
				};

				// A null or zero cashback is left out of the request entirely.
				if (cashback.HasValue && cashback.Value != 0m)
					parameters.Add(new Parameter("P13_REQ_CASHBACK", (cashback.Value * 100).ToString("F0")));

				var command = await ProcessCommand("SetAmountAsync", "M13_AMOUNT", null, false, 0, null, CancellationToken.None, parameters.ToArray());

				return command.Result;
			}
			finally
			{
				Log.WriteTrace("RalteRenApi.SetAmountAsync: " + execTime.Elapsed(), Logger.RecordType.Trace);
				Log.WriteTrace("RalteRenApi.SetAmountAsync: Finished.");
			}
		}

		/// <summary>
		/// Sets the transaction type.
		/// </summary>
		/// <param name="txnType">Ingenico transaction type.</param>
		/// <returns>Result of the operation.</returns>
		public ResultType SetTransactionType(IngenicoTransactionType txnType)
		{
			try
			{
				using (var task = Task.Run(async () => await SetTransactionTypeAsync(txnType)))
					return task.Result;
			}
			catch (AggregateException ex)
			{
				throw ex.InnerExceptions[0];
			}
		}

		/// <summary>
		/// Sets the transaction type.
		/// </summary>
		/// <param name="txnType">Ingenico transaction type.</param>
		/// <returns>Result of the operation.</returns>
		public async Task<ResultType> SetTransactionTypeAsync(IngenicoTransactionType txnType)
		{
			var execTime = new ExecutionTime();
			try
			{
				Log.WriteTrace("RalteRenApi.SetTransactionTypeAsync: Starting.");

				var command = await ProcessCommand("SetTransactionTypeAsync", "M14_SET_TXN_TYPE", null, false, 0, null, CancellationToken.None,
													new Parameter("P14_REQ_TXN_TYPE", ((int)txnType).ToString("00")));

				return command.Result;
			}
			finally
			{
				Log.WriteTrace("RalteRenApi.SetTransactionTypeAsync: " + execTime.Elapsed(), Logger.RecordType.Trace);
				Log.WriteTrace("RalteRenApi.SetTransactionTypeAsync: Finished.");
			}
		}

		/// <summary>
		/// Reads the card data from the device.
		/// </summary>
		/// <param name="prompt">Index of a prompt.</param>
		/// <param name="formName">Form name.</param>
		/// <param name="entryModes">List of supported entry modes.</param>
		/// <returns>Response to command.</returns>
		public ReadCardResponse ReadCard(string prompt, string formName, params EntryModeType[] entryModes)
		{
			try
			{
				using (var task = Task.Run(async () => await ReadCardAsync(prompt, formName, entryModes)))
					return task.Result;
			}
			catch (AggregateException ex)
			{
				throw ex.InnerExceptions[0];
			}
		}

		/// <summary>
		/// An asynchronous version of ReadCard method.
		/// </summary>
		/// <param name="prompt">Index of a prompt.</param>
		/// <param name="formName">Form name.</param>
		/// <param name="entryModes">List of supported entry modes.</param>
		/// <returns>Response to command.</returns>
		public async Task<ReadCardResponse> ReadCardAsync(string prompt, string formName, params EntryModeType[] entryModes)
		{
			var execTime = new ExecutionTime();
			try
			{
				Log.WriteTrace("RalteRenApi.ReadCardAsync: Starting.");

				var command = await ProcessCommand("ReadCardAsync", "M23_CARD_READ_REQUEST_ON_DEMAND", OnReadCardResponse, false, 0, new ICommand[0], CancellationToken.None,
						new[] {
									new Parameter("P23_REQ_PROMPT_INDEX", prompt),
									new Parameter("P23_REQ_FORM_NAME", formName),
									new Parameter("P23_REQ_ENABLE_DEVICES", new string(entryModes.Select(mode => (char)mode).ToArray())),
								});

				var response = command.GetLastResponse<ReadCardResponse>();
				// A response exists only when the handler parsed one. Otherwise the result is
				// mapped: cancellation and disconnect pass through, and everything else becomes a
				// generic read error.
				if (response != null)
					return response; // Return the response only for passthrough WCF api

				var result = command.Result;
				return (result.IsCancelled || (result.Code == CommandStatusType.ConnectionLost))
						? new ReadCardResponse { Result = command.Result }
						: new ReadCardResponse { Result = new ResultType { Code = CommandStatusType.InternalFailure, Message = "Error while reading the card. " + result.Message } };
			}
			finally
			{
				Log.WriteTrace("RalteRenApi.ReadCardAsync: " + execTime.Elapsed(), Logger.RecordType.Trace);
				Log.WriteTrace("RalteRenApi.ReadCardAsync: Finished.");
			}
		}

		private void OnReadCardResponse(object sender, EventArgs ea)
		{
			ICommand command = null;
			try
			{
				Log.WriteTrace("RalteRen.OnAcceptCardResponse: Starting.");

				command = CommandUtility.UnboxCommand(sender);
				var response = CommandUtility.GetLastResponseMessageTemplate(command);
				if (response.Id != "M23_CARD_READ_REQUEST_ON_DEMAND")
					throw new ResultException(CommandStatusType.InternalFailure, string.Format("The id of the response '{0}' is unexpected.", response.Id));

				command.AddResponse(GetReadCardResponse(response), true);
				command.SetFinalized(CommandStatusType.Completed, null);
			}
			catch (Exception ex)
			{
				var resultEx = ex as ResultException ?? new ResultException(CommandStatusType.InternalFailure, ex.Message);
				if (command != null)
					command.SetFinalized(resultEx.Code, resultEx.Message);
				else
					Log.Write("RalteRen.OnAcceptCardResponse: Error. " + resultEx, Logger.RecordType.Error);
			}
			finally
			{
				Log.WriteTrace("RalteRen.OnAcceptCardResponse: Finished.");
			}
		}

		private static ReadCardResponse GetReadCardResponse(MessageTemplate responseData)
		{
			var cardSourceStrVal = responseData.RootNode.GetVariableNodeValueRef<string>("P23_RES_CARD_SOURCE", true);
			// A missing card source, or one that is not exactly one character long, becomes
			// CardSource.Unknown.
			var cardSource = (cardSourceStrVal == null || cardSourceStrVal.Length != 1)
					? CardSource.Unknown
					: (CardSource)cardSourceStrVal[0];

			// The exit type is required and only its first character is used. An empty value
			// throws here, and the handler finalizes that as an exception.
			var exitType = (ReadCardExitType)responseData.RootNode.GetVariableNodeValueRef<string>("P23_RES_EXIT_TYPE", true, true)[0];

			return new ReadCardResponse
			{
				Result = ResultType.Completed,
				ExitType = exitType,
				CardSource = cardSource,
				Track1 = responseData.RootNode.GetVariableNodeValueRef<string>("P23_RES_TRACK1", true),
				Track2 = responseData.RootNode.GetVariableNodeValueRef<string>("P23_RES_TRACK2", true),
				Track3 = responseData.RootNode.GetVariableNodeValueRef<string>("P23_RES_TRACK3", true)
			};
		}
	}
}
