using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using DeviceFramework.BinaryParser;
using DeviceFramework.CommonTypes;
using DeviceFramework.Data;
using Timer = System.Timers.Timer;

namespace PrilaRo.DeviceApi
{
	/// <summary>
	/// PrilaRo device API implementation.
	/// </summary>
	public partial class PrilaRoApi : IDisposable
	{
		#region Device Commands

		/// <summary>
		/// Allows for performing an EMV transaction on an MX device and using the results to finalize a host authorization.  
		/// EMV Tags will be returned in the transaction result.
		/// </summary>
		/// <param name="amount">The total amount of the transaction in decimal form.</param>
		/// <param name="amountOther">The cash back amount of the transaction in decimal form.</param>
		/// <param name="isEmvEnabled">A flag indicating whether or not EMV functionality is enabled.</param>
		/// <param name="isSwipeEnabled">A flag indicating whether or not mag stripe is enabled.</param>
		/// <param name="isCtlsEnabled">A flag indicating whether or not contactless is enabled.</param>
		/// <param name="isQuickChipEnabled">A flag indicating whether or not Quick Chip is enabled.</param>
		/// <param name="languageCode">1 = English, 2 = French, 3 = Spanish.</param>
		/// <param name="merchantDecision">The merchant decision.</param>
		/// <param name="transType">The transaction type - Sale, Cashback, Pre-Authorization, Merchandise Credit.</param>
		/// <param name="ctlsTransType">The contactless transaction type - Sale or Mag.</param>
		/// <param name="emvTags">A list of emv tags (ie. used to augment defaults for templates 9F38, DFDF and DFEF</param>
		/// <returns>The results of the EMV transaction.</returns>
		public EmvTransactionResponse FirstGenAcRequest(decimal amount, decimal? amountOther, bool isEmvEnabled,
			bool isSwipeEnabled, bool isCtlsEnabled, bool isQuickChipEnabled = false, byte languageCode = 1,
			MerchantDecisionType merchantDecision = MerchantDecisionType.RequestTC, TransType transType = TransType.Sale,
			TransType ctlsTransType = TransType.Disabled, IEnumerable<int> emvTags = null)
		{
			try
			{
				return
				 Task.Run(async () =>
				{
					// Task.Run moves the await onto a pool thread, so blocking on Result here does
					// not deadlock a caller that has a synchronization context, such as a UI
					// thread.
					return await FirstGenAcRequestAsync(amount, amountOther, isEmvEnabled, isSwipeEnabled, isCtlsEnabled,
						 isQuickChipEnabled, languageCode, merchantDecision, transType, ctlsTransType, emvTags);
				}).Result;
			}
			catch (AggregateException ex)
			{
				// Only the first inner exception is rethrown, so the caller sees the real error
				// instead of an AggregateException. Its original stack trace is replaced by this
				// throw.
				throw ex.InnerExceptions[0];
			}
		}

		/// <summary>
		/// Allows for performing an EMV transaction on an MX device and using the results to finalize a host authorization.  
		/// EMV Tags will be returned in the transaction result.
		/// </summary>
		/// <param name="amount">The total amount of the transaction in decimal form.</param>
		/// <param name="amountOther">The cash back amount of the transaction in decimal form.</param>
		/// <param name="isEmvEnabled">A flag indicating whether or not EMV functionality is enabled.</param>
		/// <param name="isSwipeEnabled">A flag indicating whether or not mag stripe is enabled.</param>
		/// <param name="isCtlsEnabled">A flag indicating whether or not contactless is enabled.</param>
		/// <param name="isQuickChipEnabled">A flag indicating whether or not Quick Chip is enabled.</param>
		/// <param name="languageCode">1 = English, 2 = French, 3 = Spanish.</param>
		/// <param name="merchantDecision">The merchant decision.</param>
		/// <param name="transType">The transaction type - Sale, Cashback, Pre-Authorization, Merchandise Credit.</param>
		/// <param name="ctlsTransType">The contactless transaction type - Sale or Mag.</param>
		/// <param name="emvTags">A list of emv tags (ie. used to augment defaults for templates 9F38, DFDF and DFEF</param>
		/// <returns>The results of the EMV transaction.</returns>
		public async Task<EmvTransactionResponse> FirstGenAcRequestAsync(decimal amount, decimal? amountOther, bool isEmvEnabled,
			bool isSwipeEnabled, bool isCtlsEnabled, bool isQuickChipEnabled = false, byte languageCode = 1,
			MerchantDecisionType merchantDecision = MerchantDecisionType.RequestTC, TransType transType = TransType.Sale,
			TransType ctlsTransType = TransType.Disabled, IEnumerable<int> emvTags = null)
		{
			try
			{
				// Validate request parameters.
				if (languageCode > 3)
				{
					return new EmvTransactionResponse
					{
						Result =
							 new ResultType
							 {
								 Code = CommandStatusType.InvalidRequest,
								 Message = "Language code is specified incorrectly acceptable values is 1, 2 or 3",
							 }
					};
				}

				// Set the transaction parameters.
				var tags = new List<Parameter>();
				// Multiplying by 100 and formatting with "0" rounds away any fraction of a cent,
				// so 1.005 formats as "100" or "101" depending on rounding, not a truncated value.
				// The invariant culture keeps the digits free of group separators on any locale.
				var amountBytes = DataConverters.StringToPackedBcd((amount * 100).ToString(@"0", CultureInfo.InvariantCulture));
				if (amountBytes.Code != ParsingResult.Complete)
				{
					return new EmvTransactionResponse
					{
						Result =
							 new ResultType
							 {
								 Code = CommandStatusType.InvalidRequest,
								 Message = @"Transaction amount cannot be converted to packed BCD. " + amountBytes.ErrorMessage
							 }
					};
				}

				// Tag 9F02 carries the amount as packed BCD in minor units, left-padded to 6 bytes
				// (12 digits). Example: 12.34 becomes "1234", which packs to 0x12 0x34 and is
				// padded to 00 00 00 00 12 34. Amounts needing more than 12 digits are not
				// rejected here.
				tags.Add(new Parameter("9F02", ((byte[])amountBytes.Data).PadLeft(0, 6)));

				// Fill transaction amount with zero.
				var amountOtherBytes =
					 DataConverters.StringToPackedBcd(((amountOther ?? 0M) * 100).ToString(@"0", CultureInfo.InvariantCulture));
				// This check mirrors the amount check, so a bad cash back value stops the request
				// before anything is sent to the device.
				if (amountOtherBytes.Code != ParsingResult.Complete)
				{
					return new EmvTransactionResponse
					{
						Result =
							 new ResultType
							 {
								 Code = CommandStatusType.InvalidRequest,
								 Message = @"Transaction other amount cannot be converted to packed BCD. " + amountOtherBytes.ErrorMessage
							 }
					};
				}

				// Tag 9F03 is always sent, as 00 00 00 00 00 00 when there is no other amount.
				// Only the 9C flag below marks the transaction as cash back.
				tags.Add(new Parameter("9F03", ((byte[])amountOtherBytes.Data).PadLeft(0, 6)));

				// Set transaction flag.
				if (amountOther.HasValue && amountOther.Value != 0M &&
					 (transType == TransType.Sale || transType == TransType.Cashback))
				{
					// Cash back transaction type will be updated in the kernel depending on the flag.
					tags.Add(new Parameter("9C", new byte[] { 0x09 }));
				}

				// Set additional tags.
				if (emvTags != null)
				{
					byte[] tagsArray;
					// Each tag int is turned into its big-endian bytes with the leading zero bytes
					// dropped, so 0x9F38 becomes "9F38" and 0x5A becomes "5A". The hex strings are
					// joined with no separator into one byte list, and a tag of 0 adds nothing.
					if (!Extensions.TryParseHex(
						string.Join("", emvTags.Select(
							tag => BitConverter.GetBytes(tag).Reverse().SkipWhile(bt => bt == 0).ToArray().ToHex())
							.ToArray()),
						out tagsArray))
					{
						return new EmvTransactionResponse
						{
							Result =
								 new ResultType
								 {
									 Code = CommandStatusType.InvalidRequest,
									 Message = @"Tags received from POS has an invalid format and cannot be converted from hex to bytes"
								 }
						};
					}

					// Add additional tags.
					tags.Add(new Parameter("9FA032", tagsArray));
				}

				// Set the request configuration options.
				var configOptions = (byte)0;
				// Entry modes are bit flags ORed together: swipe is 0x01, contactless 0x02 and EMV
				// 0x04. For example, swipe plus EMV gives 0x05, and all three give 0x07.
				if (isSwipeEnabled)
				{
					configOptions |= 0x01;
				}

				if (isCtlsEnabled)
				{
					configOptions |= 0x02;
				}

				if (isEmvEnabled)
				{
					configOptions |= 0x04;
				}
				
				// The order of this 11-byte block is positional: language, contactless type,
				// merchant decision, five zero bytes for the transaction number, Quick Chip flag,
				// entry-mode bits, then a trailing zero. Reordering or resizing it changes how the
				// device reads every field after that point.
				tags.Add(new Parameter("9FA031", new[]
				{
					languageCode,
					(byte) ctlsTransType,
					(byte)merchantDecision,
					// Tran numbers should supplied by terminal.
					0x00, 0x00, 0x00, 0x00, 0x00,
					(byte)(isQuickChipEnabled ? 1 : 0),
					configOptions,
					0x00
				}));

				// Process the command.
				var cmd = await ProcessCommand("FirstGenAcRequestAsync", "F32", OnF32Response, false, 0,
					 new ICommand[]
					 {
						 BinaryParser.CreateCommand(
							 "72_WITH_RESPONSE",
							 new CommandParams(),
							 true,
							 Config.AcceptCardCancelResponseTimeout)
					 },
					 new Parameter("Tags", Tlv.ToTlvBytes(tags)));

				// A missing parsed response falls back to the command's own result, so callers
				// always get a non-null response that carries a status.
				return cmd.GetLastResponse<EmvTransactionResponse>() ?? new EmvTransactionResponse {Result = cmd.Result};
			}
			finally
			{
			}
		}

		/// <summary>
		/// Allows for processing the authorization response from the host back to the MX device.
		/// EMV tags may also be included to effect the transaction.
		/// </summary>
		/// <param name="hostDecision">An indication of whether or not the transaction was approved.</param>
		/// <param name="displayResultsStatus">A flag indicating whether or not the results should be display on the device.</param>
		/// <param name="tagsFromHost">The tags received from the authorizing host.</param>
		/// <param name="cardRemovalPrompt">Text to display when requesting that the card be removed.</param>
		/// <returns>The results of the online response.</returns>
		public EmvOnlineTransactionResponse SecondGenAcRequest(HostDecision hostDecision, bool displayResultsStatus,
			string tagsFromHost, string cardRemovalPrompt = null)
		{
			try
			{
				return
				 Task.Run(async () =>
				{
					return await SecondGenAcRequestAsync(hostDecision, displayResultsStatus, tagsFromHost, cardRemovalPrompt);
				}).Result;
			}
			catch (AggregateException ex)
			{
				throw ex.InnerExceptions[0];
			}
		}

		/// <summary>
		/// Allows for processing the authorization response from the host back to the MX device.
		/// EMV tags may also be included to effect the transaction.
		/// </summary>
		/// <param name="hostDecision">An indication of whether or not the transaction was approved.</param>
		/// <param name="displayResultsStatus">A flag indicating whether or not the results should be display on the device.</param>
		/// <param name="tagsFromHost">The tags received from the authorizing host.</param>
		/// <param name="cardRemovalPrompt">Text to display when requesting that the card be removed.</param>
		/// <returns>The results of the online response.</returns>
		public async Task<EmvOnlineTransactionResponse> SecondGenAcRequestAsync(HostDecision hostDecision,
			bool displayResultsStatus, string tagsFromHost, string cardRemovalPrompt)
		{
			try
			{
				byte[] tags;
				// A host tag string that is not valid hex is reported as InvalidResponse, since
				// the fault lies in the host's data, not in the caller's request.
				if (!Extensions.TryParseHex(tagsFromHost, out tags))
				{
					return new EmvOnlineTransactionResponse
					{
						Result =
							 new ResultType
							 {
								 Code = CommandStatusType.InvalidResponse,
								 Message = "The response tags received from the host is invalid."
							 }
					};
				}

				var parameters = new List<Parameter>
				{
					new Parameter("HostDecision", (int) (byte) hostDecision),
					new Parameter("DisplayResultsStatus", displayResultsStatus ? 1 : 0),
					new Parameter("TlvFromHost", tags)
				};

				if (cardRemovalPrompt != null)
				{
					// One or two text lines may be provided separated by a line feed.
					var lines = cardRemovalPrompt.Split(new[] {'\n'}, StringSplitOptions.RemoveEmptyEntries);

					if (lines.Length > 0)
					{
						// Add in the first text line.
						parameters.Add(new Parameter("CardRemovalRequestLine1", lines[0]));

						// Add in the second text line.
						if (lines.Length == 2)
						{
							parameters.Add(new Parameter("CardRemovalRequestLine2", lines[1]));
						}
					}
				}

				// Process the command.
				var cmd = await ProcessCommand("SecondGenAcRequestAsync", "C34", OnC34Response, false, 0, null, parameters.ToArray());
				return cmd.GetLastResponse<EmvOnlineTransactionResponse>() ?? new EmvOnlineTransactionResponse {Result = cmd.Result};
			}
			finally
			{
			}
		}

		/// <summary>
		/// Allows for prompting for the removal of a card.  This command can return immediately or wait for a removal of the 
		/// card depending upon the configuration of the manufacturer for the device.
		/// 
		/// If an asynchronous removal is configured then this command will return an asynchronous response from which will
		/// generate a "Pending Removal" event the same as when using a contactless transaction.
		/// </summary>
		/// <param name="displayPleaseWait">A flag indicating whether or not "Please Wait" should be display prior to the removal prompt.</param>
		/// <param name="prompt">The custom prompt text to display above "PLEASE REMOVE CARD".</param>
		/// <returns>The result of the command.</returns>
		public Tuple<ResultType, string> CardRemovalRequest(bool displayPleaseWait = false, string prompt = null)
		{
			try
			{
				return
				 Task.Run(async () =>
				{
					return await CardRemovalRequestAsync(displayPleaseWait, prompt);
				}).Result;
			}
			catch (AggregateException ex)
			{
				throw ex.InnerExceptions[0];
			}
		}

		/// <summary>
		/// Allows for prompting for the removal of a card.  This command can return immediately or wait for a removal of the 
		/// card depending upon the configuration of the manufacturer for the device.
		/// 
		/// If an asynchronous removal is configured then this command will return an asynchronous response from which will
		/// generate a "Pending Removal" event the same as when using a contactless transaction.
		/// </summary>
		/// <param name="displayPleaseWait">A flag indicating whether or not "Please Wait" should be display prior to the removal prompt.</param>
		/// <param name="prompt">The custom prompt text to display above "PLEASE REMOVE CARD".</param>
		/// <returns>The result of the command.</returns>
		public async Task<Tuple<ResultType, string>> CardRemovalRequestAsync(bool displayPleaseWait = false, string prompt = null)
		{
			try
			{
				var parameters = new List<Parameter> {new Parameter("DisplayPleaseWaitFlag", displayPleaseWait ? "1" : "0")};

				// An empty prompt is treated like null and sends no Line1, which leaves the
				// device's own text in place.
				if (!string.IsNullOrEmpty(prompt))
				{
					parameters.Add(new Parameter("Line1", prompt));
				}

				// Process the command.
				var cmd = await ProcessCommand("CardRemovalRequestAsync", "I02", OnCodeResponse, false, 0, null,
					 parameters.ToArray());
				// When the command did not complete, such as on a timeout, no device status
				// exists, so null is returned with the failing result.
				if (cmd.Result.IsNotCompleted)
				{
					return new Tuple<ResultType, string>(cmd.Result, null);
				}

				var status = cmd.GetLastResponse<string>();
				// Status "0" means success, and a null status passes the command result through
				// unchanged. Any other code becomes Rejected and is still returned, so the caller
				// can inspect it.
				return status == "0" || status == null
					 ? new Tuple<ResultType, string>(cmd.Result, status)
					 : new Tuple<ResultType, string>(
						 new ResultType
						 {
							 Code = CommandStatusType.Rejected,
							 Message = $"Device rejected the command with the error code '{status}'."
						 },
						 status);
			}
			finally
			{
			}
		}

		/// <summary>
		/// Allows for cancelling the any active transaction.
		/// </summary>
		/// <returns>The result of the command.</returns>
		public ResultType CancelSession()
		{
			try
			{
				return
				 Task.Run(async () =>
				{
					return await CancelSessionAsync();
				}).Result;
			}
			catch (AggregateException ex)
			{
				throw ex.InnerExceptions[0];
			}
		}

		/// <summary>
		/// Allows for cancelling the any active transaction.
		/// </summary>
		/// <returns>The result of the command.</returns>
		public async Task<ResultType> CancelSessionAsync()
		{
			try
			{
				// Prepare the command.
				var cmd = await ProcessCommand("CancelSessionAsync", "72", OnStandardResponse, false, 0, null, new Parameter[0]);

				// Return the results.
				return cmd.Result;
			}
			finally
			{
			}
		}

		/// <summary>
		/// Allows for retrieving any encrypted data from the device.  The type of encryption will depend on the configuration
		/// of the device which again will vary by device manufacturer.
		/// </summary>
		/// <returns>Encrypted data on success or timeout.</returns>
		public EncryptedData GetEncryptedData()
		{
			try
			{
				return
				 Task.Run(async () =>
				{
					return await GetEncryptedDataAsync();
				}).Result;
			}
			catch (AggregateException ex)
			{
				throw ex.InnerExceptions[0];
			}
		}

		/// <summary>
		/// Allows for retrieving any encrypted data from the device.  The type of encryption will depend on the configuration
		/// of the device which again will vary by device manufacturer.
		/// </summary>
		/// <returns>Encrypted data on success or timeout.</returns>
		public async Task<EncryptedData> GetEncryptedDataAsync()
		{
			try
			{
				// Set up the command for execution.
				var cmd = await ProcessCommand("GetEncryptedDataAsync", "E06", OnGetEncryptedDataResponse, false, 0, null);
				return cmd.GetLastResponse<EncryptedData>() ?? new EncryptedData {Result = cmd.Result};
			}
			finally
			{
			}
		}

		/// <summary>
		/// Allows for accepting and encrypting a numeric PIN on an MX device.  A formatted response should be expected on 
		/// success where the PIN has already been encrypted and the PAN is returned with masking.  On timeouts or errors no
		/// formatted response will be returned only a basic return with an error code.  The basic status errors are all negative.
		/// </summary>
		/// <param name="pinPrompt">
		/// The prompt text for the PIN header only as display text for the connected Ixdara ancillary or integrated PinPad (IPP).  
		/// A maximum of two lines is supported and they must be combined together and separated by a carriage return '\n' and not 
		/// line feed or any other Operating System specific convention.
		///
		/// Requests in excess of the supported number of display lines will be rejected as invalid requests.
		/// </param> 
		/// <param name="processingMessage">The text to display while the MX device is encrypting the PIN data.</param>
		/// <param name="accountNumber">The full unmasked PAN (Primary Account Number) to encrypt with the PIN data.  This value will be encrypted along with the PIN when creating the encrypted PIN block.</param>
		/// <param name="nullPinAllowed">A flag indicating whether or not null PINs (no PIN) are allowed to be entered by the customer.  This flag is normally used with credit card processing such as Visa/MasterCard debit card processing and not specifically used for PIN Debit.</param>
		/// <param name="minPinLength">The minimum length for PIN entry.  Minimum length is 4 and defaults to 4.</param>
		/// <param name="maxPinLength">The maximum length for PIN entry.  Maximum length is 12 and defaults to 8.</param>
		/// <returns>Encrypted PIN data on success or timeout.</returns>
		public EncryptedPinData AcceptAndEncryptPin(string pinPrompt, string processingMessage, string accountNumber,
			bool nullPinAllowed, int minPinLength = 4, int maxPinLength = 8)
		{
			try
			{
				return
				 Task.Run(async () =>
				{
					return await AcceptAndEncryptPinAsync(pinPrompt, processingMessage, accountNumber, nullPinAllowed, minPinLength,
						 maxPinLength);
				}).Result;
			}
			catch (AggregateException ex)
			{
				throw ex.InnerExceptions[0];
			}
		}

		/// <summary>
		/// Allows for accepting and encrypting a numeric PIN on an MX device.  A formatted response should be expected on 
		/// success where the PIN has already been encrypted and the PAN is returned with masking.  On timeouts or errors no
		/// formatted response will be returned only a basic return with an error code.  The basic status errors are all negative.
		/// </summary>
		/// <param name="pinPrompt">
		/// The prompt text for the PIN header only as display text for the connected Ixdara ancillary or integrated PinPad (IPP).  
		/// A maximum of two lines is supported and they must be combined together and separated by a carriage return '\n' and not 
		/// line feed or any other Operating System specific convention.
		///
		/// Requests in excess of the supported number of display lines will be rejected as invalid requests.
		/// </param> 
		/// <param name="processingMessage">The text to display while the MX device is encrypting the PIN data.</param>
		/// <param name="accountNumber">The full unmasked PAN (Primary Account Number) to encrypt with the PIN data.  This value will be encrypted along with the PIN when creating the encrypted PIN block.</param>
		/// <param name="nullPinAllowed">A flag indicating whether or not null PINs (no PIN) are allowed to be entered by the customer.  This flag is normally used with credit card processing such as Visa/MasterCard debit card processing and not specifically used for PIN Debit.</param>
		/// <param name="minPinLength">The minimum length for PIN entry.  Minimum length is 4 and defaults to 4.</param>
		/// <param name="maxPinLength">The maximum length for PIN entry.  Maximum length is 12 and defaults to 8.</param>
		/// <returns>Encrypted PIN data on success or timeout.</returns>
		public async Task<EncryptedPinData> AcceptAndEncryptPinAsync(string pinPrompt, string processingMessage,
			string accountNumber, bool nullPinAllowed, int minPinLength = 4, int maxPinLength = 8)
		{
			try
			{
				// Prepare the command.
				var promptLines = pinPrompt.Split(new[] {'\n'});

				var cmd = await ProcessCommand("AcceptAndEncryptPinAsync", "Z62", OnAcceptAndEncryptPinResponse, false, 0,
					 new ICommand[]
					 {
						 BinaryParser.CreateCommand(
							 "72_WITH_RESPONSE",
							 new CommandParams(),
							 true,
							 Config.PinEntryCancelResponseTimeout)
					 },
					 new Parameter("AccountNumber", accountNumber),
					 new Parameter("MinPinLength", minPinLength),
					 new Parameter("MaxPinLength", maxPinLength),
					 new Parameter("NullPin", nullPinAllowed ? "Y" : "N"),
					 new Parameter("Line1", promptLines[0]),
					 new Parameter("Line2", promptLines.Length == 2 ? promptLines[1] : ""),
					 new Parameter("ProcessingMessage", processingMessage));

				// On failure an empty result that carries only the status is returned. On success
				// the parsed response is returned as is, so it may be null if none was recorded.
				if (cmd.Result.IsNotCompleted)
				{
					return new EncryptedPinData {Result = cmd.Result};
				}

				// Get the encrypted results.
				return cmd.GetLastResponse<EncryptedPinData>();
			}
			finally
			{
			}
		}

		/// <summary>
		/// Allows for resetting the prompt message when a card is inserted instead of the default prompt
		/// that warns everyone not to remove the card.
		/// </summary>
		/// <param name="prompt">The prompt to display when new prompt is inserted.</param>
		/// <param name="isContactlessEnabled">Is contactless enabled or not.</param>
		/// <param name="showTotalAtLine">0 = Hide total amount, 1-4 =  Line to display the total amount.</param>
		/// <param name="resetToDefaults"> Ignore user input and reset to defaults</param>
		/// <returns>The result of the command.</returns>
		public ResultType ChangeCardPromptMessage(string prompt, bool isContactlessEnabled, int showTotalAtLine = 0, bool resetToDefaults = false)
		{
			try
			{
				return
				 Task.Run(async () =>
				{
					return await ChangeCardPromptMessageAsync(prompt, isContactlessEnabled, showTotalAtLine, resetToDefaults);
				}).Result;
			}
			catch (AggregateException ex)
			{
				throw ex.InnerExceptions[0];
			}
		}

		/// <summary>
		/// Allows for resetting the prompt message when a card is inserted instead of the default prompt
		/// that warns everyone not to remove the card.
		/// </summary>
		/// <param name="prompt">The prompt to display when new prompt is inserted.</param>
		/// <param name="isContactlessEnabled">Is contactless enabled or not.</param>
		/// <param name="showTotalAtLine">0 = Hide total amount, 1-4 =  Line to display the total amount.</param>
		/// <param name="resetToDefaults"> Ignore user input and reset to defaults</param>
		/// <returns>The result of the command.</returns>
		public async Task<ResultType> ChangeCardPromptMessageAsync(string prompt, bool isContactlessEnabled, int showTotalAtLine = 0,
			bool resetToDefaults = false)
		{
			try
			{
				// prompt must not be null, or Split throws. Empty segments are kept, so blank
				// lines still take up a display slot.
				var textLines = prompt.Split(new[] {'\n'}).ToList();
				// -1 means "show the total on the last text line the caller gave", which the
				// padding below then moves down.
				if (showTotalAtLine == -1)
				{
					showTotalAtLine = textLines.Count;
				}

				// Make sure there are four text lines.
				var count = textLines.Count;
				// Text is padded at the top so it sits at the bottom of the four display lines,
				// and the amount line shifts down by the same amount. Example: one line with
				// showTotalAtLine -1 becomes 1, then 3 after two blank lines are inserted. More
				// than four lines are sent as the first four only.
				if (count == 1)
				{
					textLines.Insert(0, "");
					textLines.Insert(0, "");
					// Account for added lines above in additional places to display amount.
					if (showTotalAtLine != 0)
					{
						showTotalAtLine += 2;
					}
				}
				else if (count == 2 || count == 3)
				{
					textLines.Insert(0, "");
					// Account for added line above in additional places to display amount.
					if (showTotalAtLine != 0)
					{
						showTotalAtLine += 1;
					}
				}

				// Prepare the command.
				var cmd = await ProcessCommand("ChangeCardPromptMessageAsync", "D30", OnCodeResponse, false, 0, null,
					 new Parameter("IncludeAmountLine1", showTotalAtLine == 1 ? "1" : "0"),
					 new Parameter("IncludeAmountLine2", showTotalAtLine == 2 ? "1" : "0"),
					 new Parameter("IncludeAmountLine3", showTotalAtLine == 3 ? "1" : "0"),
					 new Parameter("IncludeAmountLine4", showTotalAtLine == 4 ? "1" : "0"),
					 new Parameter("TextLine1", textLines[0]),
					 new Parameter("TextLine2", textLines.Count > 1 ? textLines[1] : ""),
					 new Parameter("TextLine3", textLines.Count > 2 ? textLines[2] : ""),
					 new Parameter("TextLine4", textLines.Count > 3 ? textLines[3] : ""),
					 new Parameter("DisplayCommand", resetToDefaults ? "0" : "1"));

				var result = cmd.Result;
				if (result.IsNotCompleted)
				{
					return result;
				}

				// Check for a command status response.
				var statusResponse = cmd.GetLastResponse<string>();
				// The device status "00" means accepted. Any other value, including null, is
				// turned into Rejected, with the message looked up from the C31 code table.
				if (statusResponse != @"00")
				{
					return new ResultType
					{
						Code = CommandStatusType.Rejected,
						Message = ResultCodes.GetMessageC31(statusResponse)
					};
				}

				// Return the final result.
				return result;
			}
			finally
			{
			}
		}

		/// <summary>
		/// Allows for getting current encryption mode from the device.
		/// </summary>
		/// <returns>Complete command result and encryption mode indicator.</returns>
		public Tuple<ResultType, string> GetEncryptionMode()
		{
			try
			{
				return
				 Task.Run(async () =>
				{
					return await GetEncryptionModeAsync();
				}).Result;
			}
			catch (AggregateException ex)
			{
				throw ex.InnerExceptions[0];
			}
		}

		/// <summary>
		/// Allows for getting current encryption mode from the device.
		/// </summary>
		/// <returns>Complete command result and encryption mode indicator.</returns>
		public async Task<Tuple<ResultType, string>> GetEncryptionModeAsync()
		{
			try
			{
				// The encryption mode indicator is passed back raw from the device, with no
				// interpretation of its value here.
				var cmd = await ProcessCommand("GetEncryptionModeAsync", "E00", OnCodeResponse, false, 0, null);
				var result = cmd.Result;
				if (result.IsNotCompleted)
				{
					return new Tuple<ResultType, string>(result, null);
				}

				var status = cmd.GetLastResponse<string>();
				return new Tuple<ResultType, string>(result, status);
			}
			finally
			{
			}
		}

		/// <summary>
		/// Allows for sounding tones one the PrilaRo device.
		/// </summary>
		/// <param name="tone">The tone type code.</param>
		/// <param name="interval">The interval between tones if more than one tone will be sounded.</param>
		/// <param name="repetitions">The number of times the tone should be sounded.</param>
		/// <returns>The result of the sent command.</returns>
		public ResultType SoundTone(ToneType tone, int interval = 0, int repetitions = 1)
		{
			try
			{
				return
				 Task.Run(async () =>
				{
					return await SoundToneAsync(tone, interval, repetitions);
				}).Result;
			}
			catch (AggregateException ex)
			{
				throw ex.InnerExceptions[0];
			}
		}

		/// <summary>
		/// Allows for sounding tones one the PrilaRo device.
		/// </summary>
		/// <param name="tone">The tone type code.</param>
		/// <param name="interval">The interval between tones if more than one tone will be sounded.</param>
		/// <param name="repetitions">The number of times the tone should be sounded.</param>
		/// <returns>The result of the sent command.</returns>
		public async Task<ResultType> SoundToneAsync(ToneType tone, int interval = 0, int repetitions = 1)
		{
			// Insure that Forms Mode is enabled.
			if (!Config.PreferForms)
			{
				return new ResultType
				{
					Code = CommandStatusType.Rejected,
					Message = @"The SoundTone command is not supported in the XPI only mode."
				};
			}

			try
			{
				var cmd = await ProcessCommand("SoundToneAsync", "XBEL", OnStandardResponse, false, 0, null,
					 new Parameter("Tone", (int) tone),
					 new Parameter("Interval", interval),
					 new Parameter("Repetitions", repetitions));

				// Return the final result.
				return cmd.Result;
			}
			finally
			{
			}
		}

		/// <summary>
		/// Allows for asking manually entering card information and only using Ixdara native mode with forms 
		/// support required otherwise an error will be returned.
		/// </summary>
		/// <param name="panPrompt">PAN prompt as it should be displayed on the pinpad.</param>
		/// <param name="expDatePrompt">Expiration date prompt, if passed then the expiration date is requested, otherwise not.</param>
		/// <param name="cvvPrompt">CVV prompt, if passed then the CVV is requested, otherwise not.</param>
		/// <param name="panMinSize">Minimum PAN length.</param>
		/// <param name="panMaxSize">Maximum PAN length.</param>
		/// <param name="isPanRightToLeft">If 'true' the PAN will be entered right to left, if 'false' then left to right.</param>
		/// <param name="isPanMasked">If 'true' then PAN will be masked, if 'false' then shown clear.</param>
		/// <param name="isExpDateMasked">If 'true' then expiration date will be masked, if 'false' then shown clear.</param>
		/// <param name="isCvvMasked">If 'true' then CVV will be masked, if 'false' then shown clear.</param>
		/// <returns>Entered card data.</returns>
		public KeyedData GetKeyedCardDataForms(string panPrompt, string expDatePrompt, string cvvPrompt, int panMinSize,
			int panMaxSize, bool isPanRightToLeft = true, bool isPanMasked = true, bool isExpDateMasked = false,
			bool isCvvMasked = true)
		{
			try
			{
				return
				 Task.Run(async () =>
				{
					return
						 await
							 GetKeyedCardDataFormsAsync(panPrompt, expDatePrompt, cvvPrompt, panMinSize, panMaxSize, isPanRightToLeft,
								  isPanMasked, isExpDateMasked, isCvvMasked);
				}).Result;
			}
			catch (AggregateException ex)
			{
				throw ex.InnerExceptions[0];
			}
		}

		/// <summary>
		/// Allows for asking manually entering card information and only using Ixdara native mode with forms 
		/// support required otherwise an error will be returned.
		/// </summary>
		/// <param name="panPrompt">PAN prompt as it should be displayed on the pinpad.</param>
		/// <param name="expDatePrompt">Expiration date prompt, if passed then the expiration date is requested, otherwise not.</param>
		/// <param name="cvvPrompt">CVV prompt, if passed then the CVV is requested, otherwise not.</param>
		/// <param name="panMinSize">Minimum PAN length.</param>
		/// <param name="panMaxSize">Maximum PAN length.</param>
		/// <param name="isPanRightToLeft">If 'true' the PAN will be entered right to left, if 'false' then left to right.</param>
		/// <param name="isPanMasked">If 'true' then PAN will be masked, if 'false' then shown clear.</param>
		/// <param name="isExpDateMasked">If 'true' then expiration date will be masked, if 'false' then shown clear.</param>
		/// <param name="isCvvMasked">If 'true' then CVV will be masked, if 'false' then shown clear.</param>
		/// <returns>Entered card data.</returns>
		public async Task<KeyedData> GetKeyedCardDataFormsAsync(string panPrompt, string expDatePrompt, string cvvPrompt,
			int panMinSize, int panMaxSize, bool isPanRightToLeft = true, bool isPanMasked = true, bool isExpDateMasked = false,
			bool isCvvMasked = true)
		{
			try
			{
				// Check the prompts if they are good enough.
				if (panPrompt == null)
				{
					return new KeyedData
					{
						Result = new ResultType
						{
							Code = CommandStatusType.InvalidRequest,
							Message = "Prompt text for PAN entry is null."
						}
					};
				}

				// Get the PAN options.
				string panOptions;
				// The PAN option code combines masking and entry direction: masked right-to-left
				// is "2", masked left-to-right is "0", clear right-to-left is "3", and clear
				// left-to-right is "1".
				if (isPanMasked && isPanRightToLeft)
				{
					panOptions = "2";
				}
				else if (isPanMasked)
				{
					panOptions = "0";
				}
				else if (isPanRightToLeft)
				{
					panOptions = "3";
				}
				else
				{
					panOptions = "1";
				}

				// Get the expiration date options.
				string expDateOptions;
				// A null prompt skips the field with option code "12" for the expiration date and
				// "4" for the CVV. The prompt is then sent as empty, because a parameter is always
				// required.
				if (expDatePrompt != null)
				{
					expDateOptions = isExpDateMasked ? "10" : "11";
				}
				else
				{
					expDateOptions = "12";
					expDatePrompt = "";
				}

				// Get the CVV options.
				string cvvOptions;
				// The CVV mask flag takes effect only when a CVV prompt is given. Otherwise "4" is
				// sent no matter what isCvvMasked says.
				if (cvvPrompt != null)
				{
					cvvOptions = isCvvMasked ? "2" : "3";
				}
				else
				{
					cvvOptions = "4";
					cvvPrompt = "";
				}

				// Execute the command.
				var cmd = await ProcessCommand("GetKeyedCardDataFormsAsync", "XGCD", OnGetKeyedDataFormsResponse, false, 0, null,
					 new Parameter("PanPrompt", panPrompt),
					 new Parameter("PanMinSize", panMinSize.ToString(CultureInfo.InvariantCulture)),
					 new Parameter("PanMaxSize", panMaxSize.ToString(CultureInfo.InvariantCulture)),
					 new Parameter("PanOptions", panOptions),
					 new Parameter("ExpDatePrompt", expDatePrompt),
					 new Parameter("ExpDateOptions", expDateOptions),
					 new Parameter("CvvPrompt", cvvPrompt),
					 new Parameter("CvvOptions", cvvOptions));

				// A missing keyed-data response falls back to an object that holds only the
				// command status.
				return cmd.GetLastResponse<KeyedData>() ?? new KeyedData {Result = cmd.Result};
			}
			finally
			{
			}
		}

		#endregion
	}
}
