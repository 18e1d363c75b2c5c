/*
 * Sends commands to a payment terminal and turns the replies into result objects. The commands
 * cover keyed card entry, cancel, EMV tag and script updates, track data, a device init sequence,
 * the serial number block, restarts, passthrough, screen clearing and setting the clock. Each
 * operation has an async method that builds a Parameter list and hands it to ProcessCommand with a
 * command code and a response handler. That method then derives its return value from the
 * command's Result and its last parsed response. A blocking twin runs the async method on the
 * thread pool and waits for it. InitDeviceSequence chains several of these calls in a fixed order
 * and stops at the first failure, and Config.PreferForms picks between forms-style and other
 * command codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using DeviceFramework;
using DeviceFramework.CommonTypes;
using DeviceFramework.BinaryParser;

namespace PrilaRo.DeviceApi
{
   #region public classes & enums

   public partial class PrilaRoApi : IDisposable
   {
      // public methods

      #region xpi / 1.0 methods

      public KeyedData GetKeyedCardDataXpi(
         bool isPromptForExpDate = true, bool isPromptForCvv = true, bool isMaskingEnabled = true,
         bool displayPleaseWait = true, bool luhnCheck = true, int timeout = 0)
      {
         // Running the async method inside Task.Run makes its awaits resume on thread-pool threads
         // rather than the caller's synchronization context, so blocking on task.Result here
         // cannot wait on a context the caller itself is holding; the same wrapper shape repeats
         // for the other blocking methods below.
         try
         {
            using (Task<KeyedData> task = Task.Run(
               async () => await GetKeyedCardDataXpiAsync(isPromptForExpDate, isPromptForCvv, isMaskingEnabled,
                  displayPleaseWait, luhnCheck, timeout)))
               return task.Result;
         }
         catch (AggregateException exc)
         {
            // Task.Result wraps any failure in an AggregateException; rethrowing the first inner
            // exception lets callers catch the same exception type the async method raised.
            throw exc.InnerExceptions[0];
         }
      }
      public async Task<KeyedData> GetKeyedCardDataXpiAsync(
         bool isPromptForExpDate = true, bool isPromptForCvv = true, bool isMaskingEnabled = true,
         bool displayPleaseWait = true, bool luhnCheck = true, int timeout = 0)
      {
         try
         {
            // The check runs before anything is sent, so an out-of-range value never reaches the
            // device; the 0-999 range also keeps the three-digit "000" formatting of the Timeout
            // parameter exact, e.g. 5 becomes "005" and 999 stays "999".
            if (timeout < 0 || timeout > 999)
               return new KeyedData
               {
                  Result = new ResultType
                  {
                     Code = CommandStatusType.InvalidRequest,
                     Message = $"Timeout '{timeout}' is out of allowed range 0-999.",
                  },
               };

            // The ICommand array carries an S00 command, the same code and parameter names
            // CancelCommandAsync sends, set here to CustomScreen with the fallback flag off and
            // Config.AcceptCardCancelResponseTimeout; the boolean options go out as "1"/"0"
            // strings, with DisplayIdleScreen inverted so that displayPleaseWait = true sends "0".
            ICommand cmd = await ProcessCommand(
               "GetKeyedCardDataXpiAsync",
               "S16",
               OnGetKeyedDataXpiResponse,
               false,
               0,
               new ICommand[]
               {
                  BinaryParser.CreateCommand(
                     "S00",
                     new CommandParams(
                        new Parameter("ScreenDirective", (int)ScreenDirective.CustomScreen),
                        new Parameter("EmvFallbackMode", (int)FallbackMode.SetFlagOff)
                     ),
                     true,
                     Config.AcceptCardCancelResponseTimeout,
                     null
                  ),
               },
               new Parameter("DisplayIdleScreen", displayPleaseWait ? "0" : "1"),
               new Parameter("ExpirationDateOptions", isPromptForExpDate ? "1" : "0"),
               new Parameter("LuhnCheck", luhnCheck ? "1" : "0"),
               new Parameter("CvvOptions", isPromptForCvv ? "1" : "0"),
               new Parameter("Masking", isMaskingEnabled ? "1" : "0"),
               new Parameter("Timeout", timeout.ToString("000", CultureInfo.InvariantCulture))
            );
            // A successful response shall contain a single KeyedData parameter; i.e. the result shall not be equal to ResultType.Completed
            KeyedData kd = cmd.GetLastResponse<KeyedData>();
            // When OnGetKeyedDataXpiResponse produced no KeyedData, the caller still gets a
            // non-null object whose Result holds the command status, so the caller checks Result
            // rather than testing for null.
            if (kd == null)
            {
               kd = new KeyedData()
               {
                  Result = cmd.Result,
               };
            }
            return kd;
         }
         finally
         {
         }
      }

      public ResultType CancelCommand(ScreenDirective screenDir = ScreenDirective.NoScreenChange,
                                      FallbackMode fallbackMode = FallbackMode.SetFlagOff,
                                      KeyboardStatus? keyboardStatus = null, int flushTillSilenceTimeout = 0)
      {
         try
         {
            using (Task<ResultType> task = Task.Run(
               async () => await CancelCommandAsync(screenDir, fallbackMode, keyboardStatus, flushTillSilenceTimeout)))
               return task.Result;
         }
         catch (AggregateException exc)
         {
            throw exc.InnerExceptions[0];
         }
      }
      /// <summary>
      /// By default the cancel changes no screen, turns the EMV fallback flag off and leaves out
      /// KeyboardStatus.
      /// </summary>
      public async Task<ResultType> CancelCommandAsync(ScreenDirective screenDir = ScreenDirective.NoScreenChange,
                                                       FallbackMode fallbackMode = FallbackMode.SetFlagOff,
                                                       KeyboardStatus? keyboardStatus = null, int flushTillSilenceTimeout = 0)
      {
         try
         {
            List<Parameter> parms = new List<Parameter>
            {
               new Parameter("ScreenDirective", (int)screenDir),
               new Parameter("EmvFallbackMode", (int)fallbackMode)
            };
            // KeyboardStatus is sent only when supplied, as the integer value of the enum, so the
            // device sees the parameter only when the caller asks for it.
            if (keyboardStatus != null)
               parms.Add(new Parameter("KeyboardStatus", (int)keyboardStatus));
            ICommand cmd = await ProcessCommand(
               "CancelCommandAsync",
               "S00",
               null,
               false,
               0,
               null,
               parms.ToArray()
            );
            // No response handler is registered, so the command status is the whole result and no
            // parsed data is read.
            return cmd.Result;
         }
         finally
         {
         }
      }

      /// <summary>
      /// Updates the EMV tag information on the payment terminal.
      /// </summary>
      /// <param name="parameters">Pairs with EMV tag IDs as hex-encoded ASCII strings and its values represented in alphanumeric ASCII strings.</param>
      /// <returns>Operation status.</returns>
      public ResultType UpdateEmvTagInfo(params Parameter[] parameters)
      {
         try
         {
            using (Task<ResultType> task = Task.Run(
               async () => await UpdateEmvTagInfoAsync(parameters)))
               return task.Result;
         }
         catch (AggregateException exc)
         {
            throw exc.InnerExceptions[0];
         }
      }
      /// <summary>
      /// Updates the EMV tag information on the payment terminal.
      /// </summary>
      /// <param name="parameters">Pairs with EMV tag IDs as hex-encoded ASCII strings and its values represented in alphanumeric ASCII strings.</param>
      /// <returns>Operation status.</returns>
      public async Task<ResultType> UpdateEmvTagInfoAsync(params Parameter[] parameters)
      {
         try
         {
            // Each input pair is flattened into a Tag parameter followed by a Value parameter, so
            // two input parameters become four in the order Tag, Value, Tag, Value; an empty input
            // sends the command with no parameters.
            ICommand cmd = await ProcessCommand(
               "UpdateEmvTagInfoAsync",
               "C21",
               OnCodeResponse,
               false,
               0,
               null,
               parameters.SelectMany(prm => new Parameter[]
               {
                  new Parameter("Tag", prm.Id),
                  new Parameter("Value", prm.Value)
               }).ToArray()
            );

            ResultType result = cmd.Result;
            // Transport or command failures are returned unchanged before the device's reply code
            // is looked at.
            if (result.IsNotCompleted)
               return result;

            string code = cmd.GetLastResponse<string>();
            // Only the code "00" counts as success; any other code, including a null one when no
            // string response was parsed, becomes Rejected with the text from
            // ResultCodes.GetMessageC31.
            if (code != "00")
               return new ResultType
               {
                  Code = CommandStatusType.Rejected,
                  Message = ResultCodes.GetMessageC31(code)
               };
            else
               return result;
         }
         finally
         {
         }
      }

      /// <summary>
      /// Writes to EMV script file.
      /// </summary>
      /// <param name="scriptId">Script ID: 00 (‘71’), 01 (‘86’).</param>
      /// <param name="scriptData">
      /// EMV script. Conditional: present if clear flag (55.86) is ‘1’. 
      /// 512 board binary ASCII string minimum, 2048 bytes binary ASCII string maximum.
      /// For any systemfailure 55.86 is set to ‘1’ and data must be present in this field.
      /// </param>
      /// <param name="appendScript">Clear EMV Script. I.e. 1 == delete, 0 == append.</param>
      /// <returns>Operation status.</returns>
      public ResultType WriteToScriptFile(string scriptId, string scriptData, bool appendScript = true)
      {
         try
         {
            using (Task<ResultType> task = Task.Run(
               async () => await WriteToScriptFileAsync(scriptId, scriptData, appendScript)))
               return task.Result;
         }
         catch (AggregateException exc)
         {
            throw exc.InnerExceptions[0];
         }
      }
      /// <summary>
      /// Writes to EMV script file.
      /// </summary>
      /// <param name="scriptId">Script ID: 00 (‘71’), 01 (‘86’).</param>
      /// <param name="scriptData">
      /// EMV script. Conditional: present if clear flag (55.86) is ‘1’. 
      /// 512 board binary ASCII string minimum, 2048 bytes binary ASCII string maximum.
      /// For any systemfailure 55.86 is set to ‘1’ and data must be present in this field.
      /// </param>
      /// <param name="appendScript">Clear EMV Script. I.e. 1 == delete, 0 == append.</param>
      /// <returns>Operation status.</returns>
      public async Task<ResultType> WriteToScriptFileAsync(string scriptId, string scriptData, bool appendScript = true)
      {
         try
         {
            // ClearFlag is the inverse of appendScript: true sends "0" (append) and false sends
            // "1" (clear), matching the 1 == delete rule in the parameter description.
            ICommand cmd = await ProcessCommand(
               "WriteToScriptFileAsync",
               "C25",
               OnCodeResponse,
               false,
               0,
               null,
               new Parameter("ScriptId", scriptId),
               new Parameter("ClearFlag", appendScript ? "0" : "1"),
               new Parameter("ScriptData", scriptData)
            );

            ResultType result = cmd.Result;
            if (result.IsNotCompleted)
               return result;

            string code = cmd.GetLastResponse<string>();
            // The reply code is handled exactly as in UpdateEmvTagInfoAsync, using the same
            // GetMessageC31 lookup for any code other than "00".
            if (code != "00")
               return new ResultType
               {
                  Code = CommandStatusType.Rejected,
                  Message = ResultCodes.GetMessageC31(code)
               };
            else
               return result;
         }
         finally
         {
         }
      }

      /// <summary>
      /// Returns the following data via the TLV (Tag-Length-Value) format.
      /// EncryptedTrackData TrackData (‘EE’), KSN (‘KSN’)   
      /// Only options 3 and 4 provide data output.
      /// </summary>
      /// <param name="timeout">Not a device timeout. Response timeout in seconds. (0 = wait until data received).</param>
      /// <param name="amount">OPTIONAL: Used for E2E Encryption to specify the transaction amount.</param>
      /// <returns>Operation result or card track data.</returns>
      public CardTrackData ObtainCardTrackDataXpi(int timeout, decimal? amount = null)
      {
         try
         {
            using (Task<CardTrackData> task = Task.Run(
               async () => await ObtainCardTrackDataXpiAsync(timeout, amount)))
               return task.Result;
         }
         catch (AggregateException exc)
         {
            throw exc.InnerExceptions[0];
         }
      }
      /// <summary>
      /// Returns the following data via the TLV (Tag-Length-Value) format.
      /// EncryptedTrackData TrackData (‘EE’), KSN (‘KSN’)   
      /// Only options 3 and 4 provide data output.
      /// </summary>
      /// <param name="timeout">Not a device timeout. Response timeout in seconds. (0 = wait until data received).</param>
      /// <param name="amount">OPTIONAL: Used for E2E Encryption to specify the transaction amount.</param>
      /// <returns>Operation result or card track data.</returns>
      public async Task<CardTrackData> ObtainCardTrackDataXpiAsync(int timeout, decimal? amount = null)
      {
         try
         {
            // Timeout is sent as the raw integer, with no range check or zero padding, unlike the
            // keyed-entry timeout.
            List<Parameter> parms = new List<Parameter>
            {
               new Parameter("Timeout", timeout),
            };
            // Amount is added only when it has a value, so the parameter list holds one or two
            // entries.
            if (amount != null)
               parms.Add(new Parameter("Amount", amount.Value));

            ICommand cmd = await ProcessCommand(
               "ObtainCardTrackDataXpiAsync",
               "S20",
               OnObtainCardTrackDataResponse,
               false,
               0,
               null,
               parms.ToArray()
            );
            // A successful response shall contain a single CardTrackData parameter; i.e. the result shall not be equal to ResultType.Completed
            CardTrackData res = cmd.GetLastResponse<CardTrackData>();
            // As with keyed data, a missing CardTrackData is replaced by an object that carries
            // only the command status.
            if (res == null)
            {
               res = new CardTrackData()
               {
                  Result = cmd.Result
               };
            }
            return res;
         }
         finally
         {
         }
      }
      #endregion xpi / 1.0 methods
      #region init device sequence methods

      /// <summary>
      /// Returns the overall status together with a list of terminal identity parameters; the list
      /// is null whenever the status is not completed.
      /// </summary>
      public Tuple<ResultType, List<Parameter>> InitDeviceSequence(bool doSyncTime = false)
      {
         Tuple<ResultType, List<Parameter>> tr = null;
         ResultType result;
         // The forms path sends a single command and is not inside the try below, so its
         // exceptions reach the caller, and a failing result is returned as it came back.
         if (Config.PreferForms)
         {
            tr = InitDeviceSequenceForms();
            result = tr.Item1;
            if (result.IsNotCompleted)
               return tr;
         }
         else
         {
            try
            {
               // The steps run in a fixed order: cancel session, encryption mode, variable read,
               // serial number block; each must complete before the next, and a failing step
               // returns its own result with a null list.
               result = CancelSession();
               if (result.IsNotCompleted)
                  return new Tuple<ResultType, List<Parameter>>(result, null);
               Tuple<ResultType, string> encres = GetEncryptionMode();
               result = encres.Item1;
               if (result.IsNotCompleted)
                  return new Tuple<ResultType, List<Parameter>>(encres.Item1, null);
               // An empty variable list also ends the sequence, returning GetVariableXpi's result
               // unchanged even when that result is completed.
               Tuple<ResultType, List<Parameter>> gvx = GetVariableXpi("taldeto;processor");
               result = gvx.Item1;
               if (result.IsNotCompleted || gvx.Item2.Count == 0)
                  return new Tuple<ResultType, List<Parameter>>(gvx.Item1, null);
               // The single extended code "10" is passed on, and GetSerialNumberBlockAsync sends
               // it as the ExtendedCode parameter.
               SerialNumberBlock snb = GetSerialNumberBlock("10");
               if (result.IsNotCompleted)
                  return new Tuple<ResultType, List<Parameter>>(result, null);
               string terminalname = snb.TerminalName.Trim();
               // Every serial-block field is trimmed, EncryptionType is the string half of the
               // GetEncryptionMode tuple, and Processor takes the first returned variable's value,
               // falling back to an empty string when that value is null.
               List<Parameter> ers = new List<Parameter>
               {
                  new Parameter("UNITID", snb.PinPadSerialNumber.Trim()),
                  new Parameter("XPIKERNEL", snb.EmvKernelVersion.Trim()),
                  new Parameter("EncryptionType", encres.Item2),
                  new Parameter("Processor", gvx.Item2.First().Value ?? string.Empty),
                  new Parameter("MODEL", terminalname),
                  new Parameter("XPIAPP", snb.AppVersion.Trim()),
                  new Parameter("OS", snb.RomOsVersion.Trim()),
               };
               // RFIDFW is added only when the trimmed terminal name starts with "VX" in any
               // letter case, so the list has seven entries otherwise and eight for such names.
               if (terminalname.StartsWith("VX", StringComparison.OrdinalIgnoreCase))
                  ers.Add(new Parameter("RFIDFW", snb.CtlsFirmwareVersion.Trim()));
               // This branch falls through to the clock step below, so doSyncTime takes effect
               // in both paths.
               tr = new Tuple<ResultType, List<Parameter>>(ResultType.Completed, ers);
            }
            catch (Exception exc)
            {
               // Any exception in the non-forms chain becomes InternalFailure carrying the
               // exception message, and the clock step is skipped.
               return new Tuple<ResultType, List<Parameter>>(new ResultType
               {
                  Code = CommandStatusType.InternalFailure,
                  Message = exc.Message
               }, null);
            }
         }
         // The clock step is reached only after a successful sequence, because every failure
         // returns earlier; it sends local time, ignores SetDateTime's result and swallows its
         // exceptions, so a clock failure never changes tr.
         if (doSyncTime)
         {
            try
            {
               SetDateTime(DateTime.Now);
            }
            catch (Exception) { }
         }
         return tr;
      }
      public Tuple<ResultType, List<Parameter>> InitDeviceSequenceForms()
      {
         try
         {
            using (Task<Tuple<ResultType, List<Parameter>>> task = Task.Run(
               async () => await InitDeviceSequenceFormsAsync()))
               return task.Result;
         }
         catch (AggregateException exc)
         {
            throw exc.InnerExceptions[0];
         }
      }
      public async Task<Tuple<ResultType, List<Parameter>>> InitDeviceSequenceFormsAsync()
      {
         ExecutionTime exct = new ExecutionTime();
         try
         {
            // One INIT_SEQUENCE command with no parameters replaces the whole step chain;
            // OnParametersListResponse is the handler whose output is read back as a
            // List<Parameter>.
            ICommand cmd = await ProcessCommand(
               "InitDeviceSequenceFormsAsync",
               "INIT_SEQUENCE",
               OnParametersListResponse,
               false,
               0,
               null,
               new Parameter[] { }
            );
            if (cmd.Result.IsNotCompleted)
               return new Tuple<ResultType, List<Parameter>>(cmd.Result, null);
            List<Parameter> pars = cmd.GetLastResponse<List<Parameter>>();
            // A completed command with no parsed list is reported as InternalFailure with no
            // message.
            if (pars == null)
               return new Tuple<ResultType, List<Parameter>>(
                  new ResultType { Code = CommandStatusType.InternalFailure }, null);
            return new Tuple<ResultType, List<Parameter>>(cmd.Result, pars);
         }
         finally
         {
         }
      }

      #endregion init device sequence methods
      #region terminal configuration & tools methods

      public SerialNumberBlock GetSerialNumberBlock(params string[] extendedCodes)
      {
         try
         {
            using (Task<SerialNumberBlock> task = Task.Run(
               async () => await GetSerialNumberBlockAsync(extendedCodes)))
               return task.Result;
         }
         catch (AggregateException exc)
         {
            throw exc.InnerExceptions[0];
         }
      }
      public async Task<SerialNumberBlock> GetSerialNumberBlockAsync(params string[] extendedCodes)
      {
         try
         {
            List<Parameter> parms = new List<Parameter>();
            // With no codes the ExtendedCode parameter is left out entirely; several codes are
            // joined with commas, e.g. ("10", "12") sends "10,12".
            if (extendedCodes.Length > 0)
               parms.Add(new Parameter("ExtendedCode", string.Join(",", extendedCodes)));
            ICommand cmd = await ProcessCommand(
               "GetSerialNumberBlockAsync",
               "S95",
               OnS95Response,
               false,
               0,
               null,
               parms.ToArray()
            );
            // A successful response shall contain a single SerialNumberBlock parameter; i.e. the result shall not be equal to ResultType.Completed
            SerialNumberBlock res = cmd.GetLastResponse<SerialNumberBlock>();
            // A missing SerialNumberBlock is replaced by an object carrying only the command
            // status, which callers reading its string fields need to check first.
            if (res == null)
            {
               res = new SerialNumberBlock()
               {
                  Result = cmd.Result
               };
            }
            return res;
         }
         finally
         {
         }
      }

      public ResultType RestartTerminal()
      {
         try
         {
            using (Task<ResultType> task = Task.Run(
               async () => await RestartTerminalAsync()))
               return task.Result;
         }
         catch (AggregateException exc)
         {
            throw exc.InnerExceptions[0];
         }
      }
      public async Task<ResultType> RestartTerminalAsync()
      {
         try
         {
            // Config.PreferForms selects the command code, XRST when set and M42 otherwise, with
            // no parameters either way.
            ICommand cmd = await ProcessCommand(
               "RestartTerminalAsync",
               Config.PreferForms ? "XRST" : "M42",
               null,
               false,
               0,
               null,
               new Parameter[] { }
            );
            return cmd.Result;
         }
         finally
         {
         }
      }

      public ResultType RestartApp()
      {
         try
         {
            using (Task<ResultType> task = Task.Run(
               async () => await RestartAppAsync()))
               return task.Result;
         }
         catch (AggregateException exc)
         {
            throw exc.InnerExceptions[0];
         }
      }
      public async Task<ResultType> RestartAppAsync()
      {
         try
         {
            ICommand cmd = await ProcessCommand(
               "RestartAppAsync",
               "XRSTAPP",
               null,
               false,
               0,
               null,
               new Parameter[] { }
            );
            // Restarting the app is judged by the connection dropping: only ConnectionLost maps to
            // Completed, and any other status, even Completed, becomes Rejected with no message.
            if (cmd.Result.Code == CommandStatusType.ConnectionLost)
               return ResultType.Completed; // successful stop
            else
               return new ResultType { Code = CommandStatusType.Rejected };
         }
         finally
         {
         }
      }

      #endregion terminal configuration & tools methods
      #region PC/SC passthrough operations

      public Tuple<ResultType, byte[]> PassthroughCommand(byte[] commandData, bool waitForResponse)
      {
         try
         {
            using (Task<Tuple<ResultType, byte[]>> task = Task.Run(
               async () => await PassthroughCommandAsync(commandData, waitForResponse)))
               return task.Result;
         }
         catch (AggregateException exc)
         {
            throw exc.InnerExceptions[0];
         }
      }
      public async Task<Tuple<ResultType, byte[]>> PassthroughCommandAsync(byte[] commandData, bool waitForResponse)
      {
         try
         {
            ICommand cmd;
            // waitForResponse picks both the command code and the handler; only
            // PASSTHROUGH_WITH_RESPONSE registers OnPassthroughResponse to parse reply bytes.
            if (waitForResponse)
               cmd = await ProcessCommand(
                  "PassthroughCommandAsync",
                  "PASSTHROUGH_WITH_RESPONSE",
                  OnPassthroughResponse,
                  false,
                  0,
                  null,
                  new Parameter("CommandData", commandData)
               );
            else
               cmd = await ProcessCommand(
                  "PassthroughCommandAsync",
                  "PASSTHROUGH",
                  null,
                  false,
                  0,
                  null,
                  new Parameter("CommandData", commandData)
               );

            // A failed command returns its status with null bytes in either mode.
            if (cmd.Result.IsNotCompleted)
               return new Tuple<ResultType, byte[]>(cmd.Result, null);

            byte[] responseBytes = null;
            // Only the waiting mode reads response bytes; a successful non-waiting call returns
            // the command status with null bytes.
            if (waitForResponse)
            {
               responseBytes = cmd.GetLastResponse<byte[]>();
               if (responseBytes == null)
               {
                  // No response parameters returned. This should not happen!
                  return new Tuple<ResultType, byte[]>(
                     new ResultType
                     {
                        Code = CommandStatusType.InternalFailure,
                        Message = "Unable to obtain response data from the parsed response."
                     },
                     null);
               }
            }
            return new Tuple<ResultType, byte[]>(cmd.Result, responseBytes);
         }
         finally
         {
         }
      }

      #endregion PC/SC passthrough operations

      public ResultType ClearScreen()
      {
         // Unlike the other blocking wrappers, this one does not rethrow; a failure comes back as
         // InternalFailure carrying the first inner exception's message.
         try
         {
            using (Task<ResultType> task = Task.Run(
               async () => await ClearScreenAsync()))
               return task.Result;
         }
         catch (AggregateException exc)
         {
            return new ResultType() { Code = CommandStatusType.InternalFailure, Message = exc.InnerExceptions[0].Message };
         }
      }
      public async Task<ResultType> ClearScreenAsync()
      {
         try
         {
            // OnStandardResponse handles the reply, and only the resulting command status is
            // returned.
            ICommand cmd = await ProcessCommand(
              "ClearScreenAsync",
              "XCLS",
              OnStandardResponse,
              false,
              0,
              null,
              new Parameter[] { }
            );
            return cmd.Result;
         }
         finally
         {
         }
      }

      public ResultType SetDateTime(DateTime newDateTime)
      {
         try
         {
            // Blocks on the async call through the same thread-pool wrapper; InitDeviceSequence
            // calls this with the local time when doSyncTime is set.
            using (Task<ResultType> task = Task.Run(
               async () => await SetDateTimeAsync(newDateTime)))
               return task.Result;
         }
         catch (AggregateException exc)
         {
            throw exc.InnerExceptions[0];
         }
      }
   }
   #endregion public classes & enums
}
