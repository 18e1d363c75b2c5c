/*
 * Synchronous terminal commands, each built from a ProtocolMessages template id and its fields.
 * Each is run through ProcessCommand inside RunCommand, which blocks on a pool thread, and its
 * result is turned into a reply class. OnStatusResponse finalizes a command from the status field
 * of its reply. OnDataResponse keeps the whole reply for the caller to read. Commands given no
 * handler complete on acknowledgment alone. Messages the terminal sends unprompted come in through
 * OnUnsolicitedMessage. Form answers are queued for DisplayForm, and card status and EMV messages
 * update TransactionContext under a lock and set its events. Configuration read and write, file
 * write and signature read send one command per item and stop at the first that does not complete.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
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
	/// The terminal commands the other pieces call (offline, reset, unit data, variables,
	/// configuration, forms, signature, PIN, files, beep, print, reboot, pass-through) and the
	/// messages the terminal sends on its own.
	/// </summary>
	public partial class RalteRenApi : DeviceBase
	{
		/// <summary>Guards TransactionContext, which the response handlers fill in on other threads.</summary>
		private readonly object TransactionContextLock = new object();

		/// <summary>Cancels the wait for the customer's answer to a form.</summary>
		private CancellationTokenSource FormEntryResponseWaitCancel { get; set; }
		/// <summary>
		/// Guards replacing and disposing FormEntryResponseWaitCancel in DisplayForm, so that two
		/// callers never swap the source at once.
		/// </summary>
		private readonly object FormEntryResponseWaitCancelLock = new object();

		#region Reply classes

		/// <summary>A parameter of the terminal's configuration: group and index as 4 digits on the wire.</summary>
		public class ConfigParameter
		{
			/// <summary>
			/// Group and index are parsed with int.Parse, so text that is not a number throws
			/// FormatException. Leading zeros are dropped: "0007" becomes 7, and the read and write
			/// commands pad it back to "0007".
			/// </summary>
			public ConfigParameter(string group, string index, string value = null)
			{
				Group = int.Parse(group);
				Index = int.Parse(index);
				Value = value;
			}

			public int Group { get; private set; }
			public int Index { get; private set; }
			/// <summary>
			/// Settable so a read can carry the value; ConfigurationWrite sends null as an empty
			/// field.
			/// </summary>
			public string Value { get; set; }
		}

		/// <summary>
		/// When Result is not completed, ConfigParams still holds the values read before the
		/// failing one.
		/// </summary>
		public class ConfigurationReadResponse
		{
			public ResultType Result { get; set; }
			public List<ConfigParameter> ConfigParams { get; set; }
		}

		public class OfflineResponse
		{
			public ResultType Result { get; set; }
			/// <summary>
			/// Unknown when the reason field is not a number.
			/// </summary>
			public OfflineReasonCode ReasonCode { get; set; }
		}

		/// <summary>
		/// The fields are filled only when Result is completed; otherwise only Result is set.
		/// </summary>
		public class UnitDataResponse
		{
			public ResultType Result { get; set; }
			public string Manufacture { get; set; }
			public string Device { get; set; }
			public string UnitSerialNumber { get; set; }
			public string ManufacturingSerialNumber { get; set; }
			public string ApplicationVersion { get; set; }
			public string OsVersion { get; set; }
			public string EmvDcKernelType { get; set; }
			public string ClessVisaPaywaveKernelType { get; set; }
			public string ClessPaypassV3KernelType { get; set; }
			public string ClessDpasKernelType { get; set; }
			public string ClessExpresspayV3KernelType { get; set; }
			public string ClessJspeedyKernelType { get; set; }
			public string ClessUpiKernelType { get; set; }
			public string ClessInteracKernelType { get; set; }
		}

		public class HealthStatsResponse
		{
			public ResultType Result { get; set; }
			public string ManufactureDate { get; set; }
		}

		public class GetVariableResponse
		{
			public ResultType Result { get; set; }
			public string Value { get; set; }
		}

		public class GetSignatureResponse
		{
			/// <summary>
			/// Result carries the failure when the signature or one of its blocks could not be
			/// read; Data is then left unset.
			/// </summary>
			public ResultType Result { get; set; }
			/// <summary>The signature blocks, hex, joined in order.</summary>
			public string Data { get; set; }
		}

		public class ConfirmResponse
		{
			public ResultType Result { get; set; }
			/// <summary>
			/// Set only when Result is completed. A completed result can still carry Error, for a
			/// key not recognized.
			/// </summary>
			public ConfirmStatus ConfirmStatus { get; set; }
		}

		#endregion

		#region Commands acknowledged only

		public ResultType SoftReset(SoftResetType resetType)
		{
			// Blocks the caller until the soft reset is acknowledged; SoftResetAsync can be
			// awaited instead.
			return RunCommand(() => SoftResetAsync(resetType));
		}

		public async Task<ResultType> SoftResetAsync(SoftResetType resetType)
		{
			// No response handler is given: the 15 message has no response template, so the
			// command's own result is the answer.
			var command = await ProcessCommand("SoftResetAsync", "M15_SOFT_RESET", null, parameters: new Parameter("P15_REQ_RESET_TYPE", ((int)resetType).ToString()));
			return command.Result;
		}

		public ResultType RebootTerminal()
		{
			return RunCommand(async () => (await ProcessCommand("RebootTerminalAsync", "M97_REBOOT", null)).Result);
		}

		public ResultType BeepMessage(ToneFrequency frequency, ToneDuration duration)
		{
			// Both enums go out as their numeric values in text.
			return RunCommand(async () => (await ProcessCommand("BeepMessageAsync", "M51_BEEP", null,
				parameters: new[] { new Parameter("P51_REQ_FREQUENCY", ((int)frequency).ToString()), new Parameter("P51_REQ_DURATION", ((int)duration).ToString()) })).Result);
		}

		#endregion

		#region Commands with a status reply

		public ResultType SetVariable(string variableId, string value)
		{
			// A null value is sent as an empty field.
			return RunCommand(async () => (await ProcessCommand("SetVariableAsync", "M28_SET_VARIABLE", OnStatusResponse,
				parameters: new[] { new Parameter("P28_REQ_VARIABLE_ID", variableId), new Parameter("P28_REQ_VALUE", value ?? string.Empty) })).Result);
		}

		/// <summary>Writes each parameter in turn; the first failure ends the write.</summary>
		public ResultType ConfigurationWrite(params ConfigParameter[] configParams)
		{
			// An empty list sends nothing and returns Completed.
			foreach (var param in configParams)
			{
				// Group and index are padded to four digits: group 7, index 12 go out as "0007"
				// and "0012".
				var result = RunCommand(async () => (await ProcessCommand("ConfigurationWriteAsync", "M60_CONFIGURATION_WRITE", OnStatusResponse,
					parameters: new[]
					{
						new Parameter("P60_REQ_GROUP", param.Group.ToString("0000")), new Parameter("P60_REQ_INDEX", param.Index.ToString("0000")),
						new Parameter("P60_REQ_VALUE", param.Value ?? string.Empty)
					})).Result);
				// The writes already sent before the failing one are not undone here.
				if (result.IsNotCompleted)
					return result;
			}
			return ResultType.Completed;
		}

		public ResultType UpdateFormElement(params FormElement[] elements)
		{
			// The count field is followed by one element field per element; with no elements the
			// count is "0" and no element fields follow.
			var parameters = new List<Parameter> { new Parameter("P70_REQ_COUNT", elements.Length.ToString()) };
			parameters.AddRange(elements.Select(element => new Parameter("P70_REQ_ELEMENT", ToWire(element))));
			return RunCommand(async () => (await ProcessCommand("UpdateFormElementAsync", "M70_UPDATE_FORM_ELEMENT", OnStatusResponse, parameters: parameters.ToArray())).Result);
		}

		/// <summary>Prints the receipt text, one line per field.</summary>
		public ResultType PrintMessage(string text)
		{
			// Carriage returns are removed, so CRLF and LF both split lines. Null text prints one
			// empty line. "A\r\nB\n" splits into "A", "B" and "", a count of 3, because a trailing
			// newline leaves an empty last line.
			var lines = (text ?? string.Empty).Replace("\r", string.Empty).Split('\n');
			var parameters = new List<Parameter> { new Parameter("P96_REQ_COUNT", lines.Length.ToString()) };
			parameters.AddRange(lines.Select(line => new Parameter("P96_REQ_LINE", line)));
			return RunCommand(async () => (await ProcessCommand("PrintMessageAsync", "M96_PRINT", OnStatusResponse, parameters: parameters.ToArray())).Result);
		}

		/// <summary>
		/// Writes the file in packets of at most 1000 bytes (hex on the wire), waiting the given delay
		/// between packets and reporting the bytes sent.
		/// </summary>
		public ResultType FileWrite(string fileName, bool overwriteExisting, int delayBetweenPackets, byte[] fileContent, Action<int, int> progressCallback)
		{
			const int packetSize = 1000;
			fileContent = fileContent ?? new byte[0];
			// Ceiling division: 2500 bytes give (2500 + 999) / 1000 = 3 packets. Max keeps one
			// packet for an empty file, which is then sent with empty data.
			var packets = Math.Max(1, (fileContent.Length + packetSize - 1) / packetSize);
			for (var i = 0; i < packets; i++)
			{
				// One packet is Single. Otherwise the first is First, the last is Last and any
				// between are Data: for 3 packets, First, Data, Last.
				var packetType = packets == 1 ? FilePacketType.Single : i == 0 ? FilePacketType.First : i == packets - 1 ? FilePacketType.Last : FilePacketType.Data;
				// The slice of this packet: for 2500 bytes, 1000, 1000, then 500 bytes.
				var data = fileContent.Skip(i * packetSize).Take(packetSize).ToArray();
				// Each packet is its own command with its own status reply. The hex doubles the
				// size on the wire: 1000 bytes become 2000 characters.
				var result = RunCommand(async () => (await ProcessCommand("FileWriteAsync", "M62_FILE_WRITE", OnStatusResponse,
					parameters: new[]
					{
						new Parameter("P62_REQ_PACKET_TYPE", ((int)packetType).ToString()), new Parameter("P62_REQ_OVERWRITE", overwriteExisting ? "1" : "0"),
						new Parameter("P62_REQ_FILE_NAME", fileName), new Parameter("P62_REQ_DATA", data.ToHex())
					})).Result);
				// A failed packet ends the write before its progress is reported.
				if (result.IsNotCompleted)
					return result;
				// Reports the bytes sent so far against the total, capped at the total: for 2500
				// bytes it reports 1000, 2000, then 2500.
				progressCallback?.Invoke(Math.Min(fileContent.Length, (i + 1) * packetSize), fileContent.Length);
				// No delay after the last packet, nor when the delay is zero or less.
				if (i + 1 < packets && delayBetweenPackets > 0)
					Delay(delayBetweenPackets, "RalteRenApi.FileWrite: Between packets");
			}
			return ResultType.Completed;
		}

		/// <summary>
		/// Finalizes a command from the status field of its reply: P&lt;NN&gt;_RES_STATUS for the
		/// command M&lt;NN&gt;_..., where 0 is success.
		/// </summary>
		private void OnStatusResponse(object sender, EventArgs ea)
		{
			ICommand command = null;
			try
			{
				command = CommandUtility.UnboxCommand(sender);
				var response = CommandUtility.GetLastResponseMessageTemplate(command);
				// A response with another id leaves the command unfinalized, so its own reply can
				// still finalize it later.
				if (response.Id != command.Name)
					return; // this isn't our response message

				// The status field name comes from characters 1 and 2 of the command name:
				// "M60_CONFIGURATION_WRITE" gives "P60_RES_STATUS". Only commands with two-digit
				// ids use this handler.
				var status = GetStatusCode(response, "P" + command.Name.Substring(1, 2) + "_RES_STATUS");
				if (status != StatusCode.Ok)
				{
					// Any status other than Ok rejects the command; the status is kept in the
					// message.
					command.SetFinalized(CommandStatusType.Rejected, $"The terminal answered '{command.Name}' with the status {status}.");
					return;
				}
				command.SetFinalized(CommandStatusType.Completed);
			}
			catch (Exception ex)
			{
				// A ResultException keeps its own code; any other exception becomes
				// InternalFailure.
				var resultEx = ex as ResultException ?? new ResultException(CommandStatusType.InternalFailure, ex.Message);
				// If unboxing failed there is no command to finalize, so the error is only logged.
				if (command != null)
					command.SetFinalized(resultEx.Code, resultEx.Message);
				else
					Log.Write("RalteRen.OnStatusResponse: Error. " + resultEx, Logger.RecordType.Error);
			}
		}

		#endregion

		#region Commands with a data reply

		public OfflineResponse GoOffline()
		{
			return RunCommand(async () =>
			{
				// The reason code always goes out as "0000".
				var command = await ProcessCommand("GoOfflineAsync", "M00_OFFLINE", OnDataResponse, parameters: new Parameter("P00_REQ_REASON_CODE", "0000"));
				// The reply is read only for a completed command; otherwise the command's result
				// is returned as it stands.
				var response = command.Result.IsCompleted ? command.GetLastResponse<MessageTemplate>() : null;
				// A reason field that is not a number yields Unknown rather than failing the call.
				return response == null
					? new OfflineResponse { Result = command.Result }
					: new OfflineResponse
					{
						Result = ResultType.Completed,
						ReasonCode = int.TryParse(response.RootNode.GetVariableNodeValueRef<string>("P00_RES_REASON_CODE", true), out var code) ? (OfflineReasonCode)code : OfflineReasonCode.Unknown
					};
			});
		}

		public UnitDataResponse GetUnitData()
		{
			return RunCommand(async () =>
			{
				// OnDataResponse keeps the whole reply, which GetLastResponse returns below.
				var command = await ProcessCommand("GetUnitDataAsync", "M07_UNIT_DATA", OnDataResponse);
				var response = command.Result.IsCompleted ? command.GetLastResponse<MessageTemplate>() : null;
				if (response == null)
					return new UnitDataResponse { Result = command.Result };
				// Reads one named field of the reply as text, for each property below.
				string Field(string id) => response.RootNode.GetVariableNodeValueRef<string>(id, false);
				return new UnitDataResponse
				{
					Result = ResultType.Completed,
					Manufacture = Field("P07_RES_MANUFACTURE"),
					Device = Field("P07_RES_DEVICE"),
					UnitSerialNumber = Field("P07_RES_UNIT_SERIAL_NUMBER"),
					ManufacturingSerialNumber = Field("P07_RES_MANUFACTURING_SERIAL_NUMBER"),
					ApplicationVersion = Field("P07_RES_APPLICATION_VERSION"),
					OsVersion = Field("P07_RES_OS_VERSION"),
					EmvDcKernelType = Field("P07_RES_EMV_DC_KERNEL_TYPE"),
					ClessVisaPaywaveKernelType = Field("P07_RES_CLESS_VISA_PAYWAVE_KERNEL_TYPE"),
					ClessPaypassV3KernelType = Field("P07_RES_CLESS_PAYPASS_V3_KERNEL_TYPE"),
					ClessDpasKernelType = Field("P07_RES_CLESS_DPAS_KERNEL_TYPE"),
					ClessExpresspayV3KernelType = Field("P07_RES_CLESS_EXPRESSPAY_V3_KERNEL_TYPE"),
					ClessJspeedyKernelType = Field("P07_RES_CLESS_JSPEEDY_KERNEL_TYPE"),
					ClessUpiKernelType = Field("P07_RES_CLESS_UPI_KERNEL_TYPE"),
					ClessInteracKernelType = Field("P07_RES_CLESS_INTERAC_KERNEL_TYPE")
				};
			});
		}

		public HealthStatsResponse GetHealthStats()
		{
			return RunCommand(async () =>
			{
				// Of the reply's fields, only the manufacture date is read.
				var command = await ProcessCommand("GetHealthStatsAsync", "M08_HEALTH_STAT", OnDataResponse);
				var response = command.Result.IsCompleted ? command.GetLastResponse<MessageTemplate>() : null;
				return response == null
					? new HealthStatsResponse { Result = command.Result }
					: new HealthStatsResponse { Result = ResultType.Completed, ManufactureDate = response.RootNode.GetVariableNodeValueRef<string>("P08_RES_MANUFACTURE_DATE", false) };
			});
		}

		public GetVariableResponse GetVariable(string variableId)
		{
			return RunCommand(async () =>
			{
				// A missing value comes back as an empty string, not null.
				var command = await ProcessCommand("GetVariableAsync", "M29_GET_VARIABLE", OnDataResponse, parameters: new Parameter("P29_REQ_VARIABLE_ID", variableId));
				var response = command.Result.IsCompleted ? command.GetLastResponse<MessageTemplate>() : null;
				return response == null
					? new GetVariableResponse { Result = command.Result }
					: new GetVariableResponse { Result = ResultType.Completed, Value = response.RootNode.GetVariableNodeValueRef<string>("P29_RES_VALUE", false) ?? string.Empty };
			});
		}

		/// <summary>Reads each parameter in turn; the values come back in the order asked.</summary>
		public ConfigurationReadResponse ConfigurationRead(params ConfigParameter[] configParams)
		{
			// Shared across the loop, so a failure returns the values already read.
			var values = new List<ConfigParameter>();
			foreach (var param in configParams)
			{
				var result = RunCommand(async () =>
				{
					// Padded to four digits, like the write: group 7 goes out as "0007".
					var command = await ProcessCommand("ConfigurationReadAsync", "M61_CONFIGURATION_READ", OnDataResponse,
						parameters: new[] { new Parameter("P61_REQ_GROUP", param.Group.ToString("0000")), new Parameter("P61_REQ_INDEX", param.Index.ToString("0000")) });
					// Only completed reads add a value. The int is turned back into text for the
					// ConfigParameter constructor to parse again, so 7 stays 7.
					if (command.Result.IsCompleted)
						values.Add(new ConfigParameter(param.Group.ToString(), param.Index.ToString(),
							command.GetLastResponse<MessageTemplate>().RootNode.GetVariableNodeValueRef<string>("P61_RES_VALUE", false) ?? string.Empty));
					return command.Result;
				});
				// Stops at the first failure and returns its result with the values read so far.
				if (result.IsNotCompleted)
					return new ConfigurationReadResponse { Result = result, ConfigParams = values };
			}
			return new ConfigurationReadResponse { Result = ResultType.Completed, ConfigParams = values };
		}

		/// <summary>Card status and EMV step (33.01).</summary>
		public GetTxnAndCardStatusResponse GetTxnAndCardStatus()
		{
			return RunCommand(async () =>
			{
				// The 33.01 reply goes through OnDataResponse, whose name check matches
				// "M33_01_EMV_STATUS".
				var command = await ProcessCommand("GetTxnAndCardStatusAsync", "M33_01_EMV_STATUS", OnDataResponse);
				var response = command.Result.IsCompleted ? command.GetLastResponse<MessageTemplate>() : null;
				if (response == null)
					return new GetTxnAndCardStatusResponse { Result = command.Result };
				var card = response.RootNode.GetVariableNodeValueRef<string>("P33_01_RES_CARD_STATUS", false);
				var step = response.RootNode.GetVariableNodeValueRef<string>("P33_01_RES_TRANSACTION_STEP", false);
				// Only the first character of each field is cast to its enum. An empty card field
				// means NotInserted, and an empty step means Unknown.
				return new GetTxnAndCardStatusResponse
				{
					Result = ResultType.Completed,
					CardStatus = string.IsNullOrEmpty(card) ? CardStatusType.NotInserted : (CardStatusType)card[0],
					TransactionStep = string.IsNullOrEmpty(step) ? SybenoTransactionStep.Unknown : (SybenoTransactionStep)step[0]
				};
			});
		}

		private void OnGetCardStatusResponse(object sender, EventArgs ea)
		{
			ICommand command = null;
			try
			{
				command = CommandUtility.UnboxCommand(sender);
				var response = CommandUtility.GetLastResponseMessageTemplate(command);
				if (response.Id != "M33_01_EMV_STATUS")
					return; // this isn't our response message

				// Keeps only the card status text as the response, empty when the field is null,
				// rather than the whole message.
				command.AddResponse(response.RootNode.GetVariableNodeValueRef<string>("P33_01_RES_CARD_STATUS", true) ?? string.Empty, true);
				command.SetFinalized(CommandStatusType.Completed);
			}
			catch (Exception ex)
			{
				// Any failure after unboxing ends the command as InternalFailure.
				if (command != null)
					command.SetFinalized(CommandStatusType.InternalFailure, ex.Message);
				else
					Log.Write("RalteRen.OnGetCardStatusResponse: Error. " + ex.Message, Logger.RecordType.Error);
			}
		}

		public EncryptedPinData GetPin(string accountNumber, string promptIndex)
		{
			return RunCommand(async () =>
			{
				var command = await ProcessCommand("GetPinAsync", "M31_PIN_ENTRY", OnDataResponse,
					parameters: new[] { new Parameter("P31_REQ_ACCOUNT", accountNumber ?? string.Empty), new Parameter("P31_REQ_PROMPT_INDEX", promptIndex) });
				var response = command.Result.IsCompleted ? command.GetLastResponse<MessageTemplate>() : null;
				if (response == null)
					return new EncryptedPinData { Result = command.Result };
				// Any status other than Ok is reported as Cancelled, whatever its value.
				var status = GetStatusCode(response, "P31_RES_STATUS");
				if (status != StatusCode.Ok)
					return new EncryptedPinData { Result = new ResultType(CommandStatusType.Cancelled, "The PIN was not entered.") };
				return new EncryptedPinData
				{
					Result = ResultType.Completed,
					PinBlock = response.RootNode.GetVariableNodeValueRef<string>("P31_RES_PIN_BLOCK", false) ?? string.Empty,
					PinKsn = response.RootNode.GetVariableNodeValueRef<string>("P31_RES_KSN", false) ?? string.Empty
				};
			});
		}

		public NumericInputResponse GetNumericInput(string formName, string prompt, int? minLength, int? maxLength, string defaultValue, string format)
		{
			return RunCommand(async () =>
			{
				// Null lengths, prompt and format go out as empty fields.
				var command = await ProcessCommand("GetNumericInputAsync", "M21_NUMERIC_INPUT", OnDataResponse,
					parameters: new[]
					{
						new Parameter("P21_REQ_FORM_NAME", formName), new Parameter("P21_REQ_PROMPT", prompt ?? string.Empty),
						new Parameter("P21_REQ_MIN_LENGTH", minLength?.ToString() ?? string.Empty), new Parameter("P21_REQ_MAX_LENGTH", maxLength?.ToString() ?? string.Empty),
						new Parameter("P21_REQ_FORMAT", format ?? string.Empty)
					});
				var response = command.Result.IsCompleted ? command.GetLastResponse<MessageTemplate>() : null;
				if (response == null)
					return new NumericInputResponse(command.Result);
				var exitType = response.RootNode.GetVariableNodeValueRef<string>("P21_RES_EXIT_TYPE", true);
				// Any exit type other than "0", null included, counts as cancelled.
				if (exitType != "0")
					return new NumericInputResponse(new ResultType(CommandStatusType.Cancelled, "The input was cancelled."));
				// Parsed with decimal.TryParse in the current culture: "1250" gives 1250. Empty
				// input gives InvalidResponse.
				return decimal.TryParse(response.RootNode.GetVariableNodeValueRef<string>("P21_RES_INPUT", false), out var number)
					? new NumericInputResponse(ResultType.Completed, number)
					: new NumericInputResponse(new ResultType(CommandStatusType.InvalidResponse, "The input is not a number."));
			});
		}

		/// <summary>
		/// Asks for the signature (20); when the customer has signed, reads the signature blocks,
		/// variables 700 and on, and joins them.
		/// </summary>
		public GetSignatureResponse GetSignature(string prompt, string formName)
		{
			// The first phase asks for the signature and gets the block count; the second reads
			// the blocks.
			var blocksCount = RunCommand(async () =>
			{
				var command = await ProcessCommand("GetSignatureAsync", "M20_SIGNATURE", OnDataResponse,
					parameters: new[] { new Parameter("P20_REQ_PROMPT", prompt ?? string.Empty), new Parameter("P20_REQ_FORM_NAME", formName) });
				var response = command.Result.IsCompleted ? command.GetLastResponse<MessageTemplate>() : null;
				if (response == null)
					return new GetSignatureBlocksResponse { Result = command.Result };
				if (GetStatusCode(response, "P20_RES_STATUS") != StatusCode.Ok)
					return new GetSignatureBlocksResponse { Result = new ResultType(CommandStatusType.Cancelled, "The signature was not captured.") };
				// A count that is not a number leaves 0, so the call completes with empty Data.
				int.TryParse(response.RootNode.GetVariableNodeValueRef<string>("P20_RES_BLOCKS_COUNT", false), out var count);
				return new GetSignatureBlocksResponse { Result = ResultType.Completed, SignatureBlocksCount = count };
			});
			if (blocksCount.Result.IsNotCompleted)
				return new GetSignatureResponse { Result = blocksCount.Result };

			var data = new StringBuilder();
			// The blocks are variables 700, 701 and on: a count of 3 reads "700", "701" and "702",
			// appended in that order.
			for (var i = 0; i < blocksCount.SignatureBlocksCount; i++)
			{
				var block = GetVariable((700 + i).ToString());
				// A failed block discards the blocks already read and returns its result.
				if (block.Result.IsNotCompleted)
					return new GetSignatureResponse { Result = block.Result };
				data.Append(block.Value);
			}
			return new GetSignatureResponse { Result = ResultType.Completed, Data = data.ToString() };
		}

		public PassthroughResponse PassthroughCommand(byte[] commandData, bool waitForResponse, bool isResponseOptional, int optionalResponseDelay)
		{
			return RunCommand(async () =>
			{
				// A response handler is attached only when a response is awaited; the template id
				// is chosen the same way.
				var command = await ProcessCommand("PassthroughCommandAsync", waitForResponse ? "PASSTHROUGH_WITH_RESPONSE" : "PASSTHROUGH", waitForResponse ? OnDataResponse : (EventHandler)null,
					parameters: new Parameter("PASSTHROUGH_DATA", commandData));
				var response = command.Result.IsCompleted && waitForResponse ? command.GetLastResponse<MessageTemplate>() : null;
				// When the response is optional, a NoResponse result still counts as Completed,
				// with Response left null.
				if (command.Result.IsNotCompleted && isResponseOptional && command.Result.Code == CommandStatusType.NoResponse)
					return new PassthroughResponse { Result = ResultType.Completed };
				return new PassthroughResponse
				{
					Result = command.Result,
					Response = response?.RootNode.GetVariableNodeValueRef<byte[]>("PASSTHROUGH_DATA", false)
				};
			});
		}

		/// <summary>Keeps the reply for the caller to read and completes the command.</summary>
		private void OnDataResponse(object sender, EventArgs ea)
		{
			ICommand command = null;
			try
			{
				command = CommandUtility.UnboxCommand(sender);
				var response = CommandUtility.GetLastResponseMessageTemplate(command);
				if (response.Id != command.Name)
					return; // this isn't our response message
				// Keeps the whole template as the response, which callers take back with
				// GetLastResponse of MessageTemplate.
				command.AddResponse(response, true);
				command.SetFinalized(CommandStatusType.Completed);
			}
			catch (Exception ex)
			{
				if (command != null)
					command.SetFinalized(CommandStatusType.InternalFailure, ex.Message);
				else
					Log.Write("RalteRen.OnDataResponse: Error. " + ex.Message, Logger.RecordType.Error);
			}
		}

		#endregion

		#region Forms

		/// <summary>
		/// Shows the form (24). When waitResponse is set, waits for the key or button the customer
		/// presses, which the terminal sends as its own message: its key first, then the values of
		/// the form's inputs. A cancel (CancelBegin) ends the wait.
		/// </summary>
		public DisplayFormResponse DisplayForm(string formName, bool waitResponse, bool hideCancel, Locale locale, params FormElement[] elements)
		{
			// A local copy of the source, so this call keeps its own token even if a later form
			// replaces the field.
			CancellationTokenSource waitCancel = null;
			if (waitResponse)
			{
				lock (FormEntryResponseWaitCancelLock)
				{
					// The previous form's source is disposed before it is replaced, under the
					// lock.
					FormEntryResponseWaitCancel?.Dispose();
					FormEntryResponseWaitCancel = waitCancel = new CancellationTokenSource();
				}
				// Empties the queue before the form is sent, so the wait cannot take an answer
				// left over from an earlier form.
				while (_formEntryResponseQueue.TryTake(out _)) { }
			}

			var parameters = new List<Parameter>
			{
				new Parameter("P24_REQ_FORM_NAME", formName), new Parameter("P24_REQ_WAIT_RESPONSE", waitResponse ? "1" : "0"),
				new Parameter("P24_REQ_HIDE_CANCEL", hideCancel ? "1" : "0")
			};
			parameters.AddRange(elements.Select(element => new Parameter("P24_REQ_ELEMENT", ToWire(element))));
			// No handler: the 24 command is only acknowledged, and the customer's answer comes
			// later as an unsolicited message.
			var result = RunCommand(async () => (await ProcessCommand("DisplayFormAsync", "M24_FORM_ENTRY", null, parameters: parameters.ToArray())).Result);
			// Without a wait, the call returns once the form is acknowledged.
			if (result.IsNotCompleted || !waitResponse)
				return new DisplayFormResponse(result);

			try
			{
				// Blocks until OnUnsolicitedMessage queues an answer or the token is cancelled.
				var response = _formEntryResponseQueue.Take(waitCancel.Token);
				// The key comes first as "KEY", then each input value as VALUE1, VALUE2 and on.
				var states = new List<Parameter> { new Parameter("KEY", response.RootNode.GetVariableNodeValueRef<string>("P24_RES_KEY", false) ?? string.Empty) };
				// Null values are dropped before numbering, so values "12", null, "ab" become
				// VALUE1 "12" and VALUE2 "ab".
				var values = response.RootNode.GetValueList<string>("P24_RES_VALUE").Where(value => value != null).ToArray();
				for (var i = 0; i < values.Length; i++)
					states.Add(new Parameter("VALUE" + (i + 1), values[i]));
				return new DisplayFormResponse(ResultType.Completed, states.ToArray());
			}
			catch (OperationCanceledException)
			{
				// The message comes from the locale; with no locale it is null.
				return new DisplayFormResponse(new ResultType(CommandStatusType.Cancelled, locale?.TransactionCancelled));
			}
			catch (ObjectDisposedException)
			{
				return new DisplayFormResponse(new ResultType(CommandStatusType.Cancelled, locale?.TransactionCancelled));
			}
		}

		/// <summary>A Yes/No (or Cancel) form: Enter or "Y" confirms, "N" declines, Escape cancels.</summary>
		public ConfirmResponse ConfirmUsingForms(string formName, string prompt, bool hideCancel, Locale locale)
		{
			// The prompt is the form's only element, as text named PROMPTLINE1.
			var response = DisplayForm(formName, true, hideCancel, locale, new FormElement(FormElementType.Text, "PROMPTLINE1", prompt));
			if (response.Result.IsNotCompleted)
				return new ConfirmResponse { Result = response.Result };

			// The first state is the KEY that DisplayForm adds before any values.
			switch (response.ButtonsStates[0].Value as string)
			{
				// A carriage return is the Enter key.
				case "\r":
				case "Y":
					return new ConfirmResponse { Result = ResultType.Completed, ConfirmStatus = ConfirmStatus.Accepted };
				case "N":
					return new ConfirmResponse { Result = ResultType.Completed, ConfirmStatus = ConfirmStatus.Declined };
				// The escape character is the Escape key.
				case "\u001B":
					return new ConfirmResponse { Result = ResultType.Completed, ConfirmStatus = ConfirmStatus.Cancelled };
				// Any other key, or none, gives Error while Result stays Completed.
				default:
					return new ConfirmResponse { Result = ResultType.Completed, ConfirmStatus = ConfirmStatus.Error };
			}
		}

		/// <summary>The element type a form property names ("Button", "Text", ...); a control named btn* is a button.</summary>
		private static FormElementType GetElementTypeById(string typeId)
		{
			// Matches the enum name ignoring case; any name that does not parse falls back to
			// Text.
			return Enum.TryParse(typeId, true, out FormElementType type) ? type : FormElementType.Text;
		}

		/// <summary>A form element on the wire: its type letter, its id, '=' and its content.</summary>
		private static string ToWire(FormElement element)
		{
			// Only the first letter of the type name is sent: a Text element "PROMPTLINE1" with
			// content "Hi" goes out as "TPROMPTLINE1=Hi".
			return element.Type.ToString().Substring(0, 1) + element.Id + "=" + element.Content;
		}

		#endregion

		#region Unsolicited messages

		/// <summary>
		/// The messages the terminal sends on its own: the EMV flow's 33.02 (card data read, the
		/// transaction is prepared), 33.03 (authorization request), 33.05 (the card's decision on
		/// the host's answer), the card status (09) and the customer's answer to a form (24).
		/// </summary>
		private void OnUnsolicitedMessage(object sender, ResponseMessageEventArgs e)
		{
			var message = e.ResponseMessage as MessageTemplate;
			// Anything other than a MessageTemplate is ignored.
			if (message == null)
				return;
			Log.WriteTrace("RalteRenApi.OnUnsolicitedMessage: " + message.Id);

			switch (message.Id)
			{
				case "M24_FORM_ENTRY":
					// Taken by the DisplayForm waiting for it. If none waits, it stays queued
					// until the next DisplayForm empties the queue.
					_formEntryResponseQueue.Add(message);
					break;

				case "M09_CARD_STATUS":
					var status = message.RootNode.GetVariableNodeValueRef<string>("P09_RES_CARD_STATUS", false);
					lock (TransactionContextLock)
					{
						// The first character is cast to the status enum, and an empty field means
						// NotInserted. A Removed status also sets CardRemovedEvent for the step
						// that waits for it.
						TransactionContext.State.CardStatus = string.IsNullOrEmpty(status) ? CardStatusType.NotInserted : (CardStatusType)status[0];
						if (TransactionContext.State.CardStatus == CardStatusType.Removed)
							TransactionContext.CardRemovedEvent.Set();
					}
					break;

				case "M33_02_EMV_TRANSACTION_PREPARATION":
					// Each EMV message merges its tags and then sets its own event: 33.02
					// TxnInitFinished, 33.03 AuthRequestOrError, 33.05 AuthConfirmEvent.
					OnEmvMessage(message, "P33_02", context => context.TxnInitFinished.Set());
					break;

				case "M33_03_EMV_AUTHORIZATION_REQUEST":
					OnEmvMessage(message, "P33_03", context => context.AuthRequestOrError.Set());
					break;

				case "M33_05_EMV_AUTHORIZATION_CONFIRMATION":
					OnEmvMessage(message, "P33_05", context =>
					{
						// The flag is set before the event, both under the lock, so a woken waiter
						// sees it.
						context.IsReceived3305 = true;
						context.AuthConfirmEvent.Set();
					});
					break;
			}
		}

		/// <summary>Adds the message's tags to the transaction's (a tag sent again replaces the earlier one) and wakes the step waiting for it.</summary>
		private void OnEmvMessage(MessageTemplate message, string prefix, Action<TransactionContext> wake)
		{
			var status = GetStatusCode(message, prefix + "_RES_STATUS");
			// Empty tag fields are dropped before parsing.
			var tags = Tlv.ParseIngenico(message.RootNode.GetValueList<string>(prefix + "_RES_EMV_TAG").Where(tag => !string.IsNullOrEmpty(tag))).ToArray();
			lock (TransactionContextLock)
			{
				var known = TransactionContext.EmvTags ?? new Parameter[0];
				// Known tags whose id comes again are removed, then the new tags are appended:
				// known A, B with new B2, C gives A, B2, C.
				TransactionContext.EmvTags = known.Where(tag => tags.All(t => t.Id != tag.Id)).Concat(tags).ToArray();
				// A failed status marks the card read as UnknownFailure, but the waiting step is
				// still woken.
				if (status != StatusCode.Ok)
					TransactionContext.ReadCardExitType = ReadCardExitType.UnknownFailure;
				// Called inside the lock, so the waiter reads tags and exit type as this message
				// left them.
				wake(TransactionContext);
			}
		}

		#endregion

		/// <summary>Runs the async command on a pool thread and blocks for its result, rethrowing the first inner exception.</summary>
		private static T RunCommand<T>(Func<Task<T>> commandAsync)
		{
			try
			{
				// Task.Run runs the command on a pool thread, so its awaits do not resume on the
				// blocked caller's context. task.Result blocks until the command ends.
				using (var task = Task.Run(commandAsync))
					return task.Result;
			}
			catch (AggregateException ex)
			{
				// Result wraps failures in AggregateException; the first inner exception is thrown
				// in its place.
				throw ex.InnerExceptions[0];
			}
		}
	}
}
