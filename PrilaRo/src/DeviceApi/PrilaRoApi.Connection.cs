using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DeviceFramework;
using DeviceFramework.BinaryParser;
using DeviceFramework.Communications;
using DeviceFramework.CommonTypes;
using DeviceFramework.CommandProcessing;

namespace PrilaRo.DeviceApi
{
    /// <summary>
    /// Represents a client of the device API.
    /// </summary>
    public partial class PrilaRoApi : IDisposable
    {
        /// <summary>
        /// Represents a structure to identify MCRT table.
        /// </summary>
        public struct McrtTable
        {
            /// <summary>
            /// Gets or sets the tag 9F06 sent as part of Term MCRT List.
            /// </summary>
            public string EestIndex { get; set; }
            /// <summary>
            /// Gets or sets the tag 9F5B sent as part of Term MCRT List.
            /// </summary>
            public string CvmLimit { get; set; }
            /// <summary>
            /// Gets or sets the tag 9F5C sent as part of Term MCRT List.
            /// </summary>
            public string TransLimit { get; set; }
            /// <summary>
            /// Gets or sets the tag 9F33 sent as part of Term MCRT List.
            /// </summary>
            public string TerminalCaps { get; set; }
            /// <summary>
            /// Gets or sets the tag DF8120 sent as part of Term MCRT List.
            /// </summary>
            public string TacDefault { get; set; }
            /// <summary>
            /// Gets or sets the tag DF8122 sent as part of Term MCRT List.
            /// </summary>
            public string TacDenial { get; set; }
            /// <summary>
            /// Gets or sets the tag DF8121 sent as part of Term MCRT List.
            /// </summary>
            public string TacOnline { get; set; }
            /// <summary>
            /// Gets or sets the tag 9F4E sent as part of Term MCRT List.
            /// </summary>
            public string SecCaps { get; set; }
            /// <summary>
            /// Gets or sets the tag DF812C [3 bytes] sent as part of Term MCRT List.
            /// </summary>
            public string EmvCvmRequiredCaps { get; set; }
            /// <summary>
            /// Gets or sets the tag DF812C [3 bytes] sent as part of Term MCRT List.
            /// </summary>
            public string EmvNoCvmRequiredCaps { get; set; }
            /// <summary>
            /// Gets or sets the tag DF8124 sent as part of Term MCRT List.
            /// </summary>
            public string TxnLimitNoOnDeviceCvm { get; set; }
            /// <summary>
            /// Gets or sets the tag DF8125 sent as part of Term MCRT List.
            /// </summary>
            public string TxnLimitOnDeviceCvm { get; set; }
            /// <summary>
            /// Gets or sets the tag DF918101 sent as part of Term MCRT List.
            /// </summary>
            public string KernelConfig { get; set; }
        }

        /// <summary>
        /// Represents the form single property value to set via FormControlAction.SetPropValue.
        /// </summary>
        public class FormProperty
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="FormProperty"/> class.
            /// </summary>
            /// <param name="controlId">The control identifier.</param>
            /// <param name="value">The value.</param>
            /// <param name="controlAction">The form control action. Default is FormControlAction.SetPropValue.</param>
            /// <param name="name">The property name. Default is FormPropertyName.CAPTION.</param>
            public FormProperty(string controlId, string value, FormControlAction controlAction = FormControlAction.SetPropValue, FormPropertyName name = FormPropertyName.CAPTION)
            {
                this.ControlId = controlId;
                this.ControlAction = controlAction;
                this.Name = name;
                this.Value = value;
                // The property type is chosen by the enum value of name, so the order of
                // FormPropertyName members decides it. Values 0 to 11 are BOOL, 12 to 27 are
                // SHORT, 28 to 30 are LONG, and anything above 30 is STRING. For example, a name
                // whose value is 15 is sent as SHORT. Inserting or reordering enum members changes
                // the type sent for every later member.
                this.OfType = (int)name <= 11 ? FormPropertyType.BOOL : (int)name <= 27 ? FormPropertyType.SHORT : (int)name <= 30 ? FormPropertyType.LONG : FormPropertyType.STRING;
            }

            /// <summary>
            /// Gets the control identifier.
            /// </summary>
            public string ControlId { get; private set; }
            /// <summary>
            /// Gets the form control action, FormControlAction.SetPropValue, AddTextboxText, ClearTextboxText.
            /// </summary>
            public FormControlAction ControlAction { get; private set; }
            /// <summary>
            /// Gets the form control property name.
            /// </summary>
            public FormPropertyName Name { get; private set; }
            /// <summary>
            /// Gets the form control property type.
            /// The type is automatically assigned as follows: 31 character string, short integer range (0-32767), long integer, or Boolean.
            /// </summary>
            public FormPropertyType OfType { get; private set; }
            /// <summary>
            /// Gets the form control property value.
            /// </summary>
            public string Value { get; private set; }
        }

        /// <summary>
        /// Represents the form list box item to add as part of the batch processing.
        /// </summary>
        public class FormListItem
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="FormListItem"/> class.
            /// </summary>
            /// <param name="controlId">The control identifier.</param>
            /// <param name="index">The form list item index.</param>
            /// <param name="text">The text to show in the ListBox item.</param>
            /// <param name="isKeepShadowCopy">if set to <c>true</c> [is keep shadow copy].</param>
            public FormListItem(string controlId, string index, string text, bool isKeepShadowCopy = true)
            {
                this.ControlId = controlId;
                this.Index = index;
                this.Text = text;
                this.IsKeepShadowCopy = isKeepShadowCopy;
            }

            /// <summary>
            /// Gets the control identifier.
            /// </summary>
            public string ControlId { get; private set; }
            /// <summary>
            /// Gets the index of the form list item.
            /// </summary>
            public string Index { get; private set; }
            /// <summary>
            /// Gets the text of the list item.
            /// </summary>
            public string Text { get; private set; }
            /// <summary>
            /// Gets if the shadow copy is kept or removed.
            /// </summary>
            public bool IsKeepShadowCopy { get; private set; }
        }

        /// <summary>
        /// Represents the result of a batch command.
        /// </summary>
        /// <remarks>
        /// see batch commands               Response Code Description
        /// ------------------               -------------------------
        ///   analyzed XIFM,XSPV,XSFM,       00 = success
        ///   XATT, XCTT, XGLF, XALI,        01 = form rejected
        ///   and XCLB                       02,03,04 = error codes repeated from above commands
        /// </remarks>
        public class BatchCommandResult
        {
            public string Name { get; set; }
            /// <summary>
            /// Gets the command result code.
            /// </summary>
            public string Code { get; set; }
        }

        /// <summary>
        /// Represents the response of the batch command.
        /// </summary>
        public class BatchCommandResponse
        {
            /// <summary>
            /// Gets the response results.
            /// </summary>
            public BatchCommandResult[] Results { get; private set; }

            public BatchCommandResponse(TemplateNode rootNode)
            {
                // A null root node leaves Results null. IsSuccess is then false and ToString
                // returns an empty string.
                if (rootNode == null)
                {
                    this.Results = null;
                    return;
                }

                var parts = new List<string>();
                // FirstResponse is mandatory, so a reply without it throws here instead of
                // producing an empty result list. The repeated Response values follow it in the
                // order received.
                parts.Add(rootNode.GetVariableNodeValueRef<string>("FirstResponse", isRequired: true));
                parts.AddRange(rootNode.GetValueList<string>("Response").ToArray());
                this.Results = parts.Select(resp =>
                {
                    // Responses starting with a known batch command prefix get a readable name.
                    // Any other response is named by its text before the first 0x1C separator, or
                    // by the whole text if there is no separator. For example, "ABCD\x1C1" gives
                    // "ABCD". The prefixes are tested in this order, and the first match wins.
                    var name = resp.StartsWith("XIFM") ? "InitForm" : resp.StartsWith("XSFM") ? "ShowForm" : resp.StartsWith("XSPV") ? "SetPropValue" :
                        resp.StartsWith("XATT") ? "AddTextboxText" : resp.StartsWith("XCTT") ? "ClearTextboxText" : resp.StartsWith("XGLF") ? "GetLoadedForm" :
                        resp.StartsWith("XALI") ? "AddListBoxItem" : resp.StartsWith("XCLB") ? "ClearListBox" :
                        resp.IndexOf('\x1C') is int idx && idx != -1 ? resp.Substring(0, idx) : resp;
                    // The code is only the last character, and only when it is '0' or '1'. Any
                    // other ending gives an empty code. A name that comes out empty or whitespace,
                    // such as a response starting with 0x1C, falls back to "Response".
                    return new BatchCommandResult
                    {
                        Code = resp.EndsWith("0") || resp.EndsWith("1") ? resp.Substring(resp.Length - 1, 1) : "",
                        Name = string.IsNullOrWhiteSpace(name) ? "Response" : name
                    };
                }).ToArray();
            }

            public bool IsSuccess
            {
                get
                {
                    return this.Results != null && this.Results.All(result => result.Code != "0");
                }
            }
            /// <summary>
            /// Returns a <see cref="System.String"/> that represents this instance.
            /// </summary>
            /// <returns>
            /// A <see cref="System.String"/> that represents this instance.
            /// </returns>
            public override string ToString()
            {
                if(this.Results == null)
                {
                    return "";
                }

                StringBuilder sbExitType = new StringBuilder(Environment.NewLine);
                Array.ForEach(this.Results, response => sbExitType.AppendLine(string.Format("\t{0}\t: {1}", response.Name, response.Code)));
                return sbExitType.ToString();
            }
        }

        /// <summary>
        /// Represents a directory list item.
        /// </summary>
        public class DirListItem
        {
            /// <summary>
            /// Gets the name of the directory list item.
            /// </summary>
            public string Name { get; set; }
            /// <summary>
            /// Gets the full name of the directory list item.
            /// </summary>
            public string FullName { get; set; }
            /// <summary>
            /// Gets the size of the directory list item.
            /// </summary>
            public long Size { get; set; }
            /// <summary>
            /// Gets the last modified timestamp of the directory list item, e.g "8/9/2016 2:42:07 PM".
            /// </summary>
            public string LastModified { get; set; }
            /// <summary>
            /// Gets a value indicating whether the directory list item is a directory.
            /// </summary>
            public bool IsDirectory { get; set; }
            /// <summary>
            /// Gets the file type of directory list item.
            /// </summary>
            public char FileType { get; set; }
            /// <summary>
            /// Gets the owner name of the directory list item.
            /// </summary>
            public string OwnerName { get; set; }
            /// <summary>
            /// Gets the owner group of the directory list item.
            /// </summary>
            public string OwnerGroup { get; set; }
            /// <summary>
            /// Gets the permissions of the directory list item, e.g. "rwxr-xr-x".
            /// </summary>
            public string Permissions { get; set; }
            /// <summary>
            /// Gets the number of links of the directory list item.
            /// </summary>
            public int NumberOfLinks { get; set; }
        }

        /// <summary>
        /// Represents a Get_Total_Cashback_Surcharge_Tip command result.
        /// </summary>
        public class TotalCashbackTipSurchargeResult
        {
            /// <summary>
            /// Gets or sets the command result.
            /// </summary>
            public ResultType Result { get; set; }
            /// <summary>
            /// Gets or sets the boolean value indicating if the total was accepted.
            /// </summary>
            public bool TotalAccepted { get; set; }
            /// <summary>
            /// Gets or sets the tip amount.
            /// </summary>
            public decimal TipAmount { get; set; }
            /// <summary>
            /// Gets or sets the cashback amount.
            /// </summary>
            public decimal CashbackAmount { get; set; }
            /// <summary>
            /// Gets or sets the surcharge amount.
            /// </summary>
            public decimal SurchargeAmount { get; set; }
            /// <summary>
            /// Gets or sets the boolean value indicating if the surchargeis accepted.
            /// </summary>
            public bool SurchargeAccepted { get; set; }

            /// <summary>
            /// Returns a <see cref="System.String"/> that represents this instance.
            /// </summary>
            /// <returns>
            /// A <see cref="System.String"/> that represents this instance.
            /// </returns>
            public override string ToString()
            {
                // Amounts are shown only for a completed result. Otherwise only the result status
                // and message appear.
                return !this.Result.IsCompleted ? 
                    this.Result.ToString() :
                    string.Format("{0}, TotalAccepted: {1}, TipAmount: {2}, CashbackAmount: {3}, SurchargeAmount: {4}, SurchargeAccepted: {5}.",
                        this.Result, this.TotalAccepted, this.TipAmount, this.CashbackAmount, this.SurchargeAmount, this.SurchargeAccepted);
            }
        }

        /// <summary>
        /// Represents the result of a Get_Serial_Number_Block command.
        /// </summary>
        public class SerialNumberBlock
        {
            /// <summary>
            /// Gets or sets the command result.
            /// </summary>
            public ResultType Result { get; set; }
            /// <summary>
            /// Gets or sets the response code received in the response.
            /// </summary>
            public string ResponseCode { get; set; }
            /// <summary>
            /// Gets or sets the terminal name received in the response.
            /// </summary>
            public string TerminalName { get; set; }
            /// <summary>
            /// Gets or sets the application version received in the response.
            /// </summary>
            public string AppVersion { get; set; }
            /// <summary>
            /// Gets or sets the core library version received in the response.
            /// </summary>
            public string CoreLibVersion { get; set; }
            /// <summary>
            /// Gets or sets the EMV kernel version received in the response.
            /// </summary>
            public string EmvKernelVersion { get; set; }
            /// <summary>
            /// Gets or sets the PIN pad serial number received in the response.
            /// </summary>
            public string PinPadSerialNumber { get; set; }
            /// <summary>
            /// Gets or sets the ROM OS revision received in the response.
            /// </summary>
            public string RomOsVersion { get; set; }
            /// <summary>
            /// Gets or sets the CTLS firmware version received in the response.
            /// </summary>
            public string CtlsFirmwareVersion { get; set; }
            /// <summary>
            /// Gets or sets the PIN pad serial number readable received in the response.
            /// </summary>
            public string PinPadSerialNumberReadable { get; set; }
            /// <summary>
            /// Gets or sets the PIN pad part number received in the response.
            /// </summary>
            public string PinPadPartNumber { get; set; }
        }

        /// <summary>
        /// Represents a Card_Swipe_Retriever command result.
        /// </summary>
        public class CardTrackData
        {
            /// <summary>
            /// Gets or sets the command result.
            /// </summary>
            public ResultType Result { get; set; }
            /// <summary>
            /// Gets or sets the response code received in the response.
            /// </summary>
            public string ResponseCode { get; set; }
            /// <summary>
            /// Gets or sets the track 1 received in the response.
            /// </summary>
            public string Track1 { get; set; }
            /// <summary>
            /// Gets or sets the track 2 received in the response.
            /// </summary>
            public string Track2 { get; set; }
            /// <summary>
            /// Gets or sets the track 3 received in the response.
            /// </summary>
            public string Track3 { get; set; }
            /// <summary>
            /// Gets or sets the swiped indicator received in the response.
            /// </summary>
            public string SwipedIndicator { get; set; }
            /// <summary>
            /// Gets or sets the tags received in the response.
            /// </summary>
            /// <remarks>
            ///    12 - Swiped, INCLUDING
            ///         iPP320 SRED
            ///         MSD Magnetic Stripe Data for EMV Chip Cards (Track1/Track2)
            ///    23 - Keyed
            ///    24 - Swiped Expansion – Application Data based on Tags
            ///    28 - Device QD Start Base with 9F26 or 9F3B Device QC
            ///    29 – QVSDC EMV Start Base with AIP CVC3- DEVICE Qc
            ///    37 – QVSDC Full EMV Start with Tag 5713 and CVC3-Device Qc GENOA only,
            ///    2A – QVSDC Base EMV Start
            ///    2B – QVSDC Full EMV Start
            ///    3A – QMSD MSD Start no track senstive data
            ///    47 – QVSDC EMV Partial application after Full EMV
            /// </remarks>
            public List<Parameter> Tags { get; set; }
        }

        /// <summary>
        /// Represents a standard response for Send_Set_Terminal_Configuration_Parameters, Get_List_Capabilities_Upload_Timestamp and Request_Card_Data_Entry
        /// </summary>
        public class StandardResponse
        {
            /// <summary>
            /// Gets or sets the command result.
            /// </summary>
            public ResultType Result { get; set; }
            /// <summary>
            /// Gets or sets the response code received in the response.
            /// </summary>
            public string ResponseCode { get; set; }
        }

        /// <summary>
        /// Represents a response exception providing additional information in the Result structure.
        /// </summary>
        public class ResultException : Exception
        {
            /// <summary>
            /// Gets or sets the command result.
            /// </summary>
            public ResultType Result { get; private set; }
            /// <summary>
            /// Gets the command result code.
            /// </summary>
            public CommandStatusType Code
            {
                get
                {
                    return this.Result.Code;
                }
            }
            /// <summary>
            /// Gets the exception message.
            /// </summary>
            public override string Message
            {
                get
                {
                    return this.Result.Message;
                }
            }
            /// <summary>
            /// Initializes a new instance of the <see cref="ResultException"/> class.
            /// </summary>
            /// <param name="code">The command result code.</param>
            /// <param name="message">The command result message.</param>
            public ResultException(CommandStatusType code, string message)
            {
                // The result is built from the given code and message, so Message and Code below
                // always read from it.
                this.Result = new ResultType() { Code = code, Message = message };
            }
            /// <summary>
            /// Initializes a new instance of the <see cref="ResultException"/> class.
            /// </summary>
            /// <param name="result">The command result.</param>
            public ResultException(ResultType result)
            {
                this.Result = result;
            }
            /// <summary>
            /// Returns a <see cref="System.String" /> that represents this instance.
            /// </summary>
            /// <returns>
            /// A <see cref="System.String" /> that represents this instance.
            /// </returns>
            public override string ToString()
            {
                return this.Result.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the event log.
        /// </summary>
        /// <value>
        /// The log.
        /// </value>
        private Logger Log { get; set; }
        /// <summary>
        /// Gets or sets the message template builder.
        /// </summary>
        /// <value>
        /// The template builder.
        /// </value>
        private ParserTemplateBuilder TemplateBuilder { get; set; }
        /// <summary>
        /// Gets or sets the API configuration.
        /// </summary>
        private IIxdaraApiConfig Config { get; set; }
        /// <summary>
        /// Gets or sets the device communications layer.
        /// </summary>
        private IDeviceComm Comm { get; set; }
        /// <summary>
        /// Gets or sets the command protocol.
        /// </summary>
        private ICommandProtocol CommandProtocol { get; set; }
        /// <summary>
        /// Gets or sets the binary parser.
        /// </summary>
        private IDeviceProtocolParser BinaryParser { get; set; }
        /// <summary>
        /// Gets or sets the command queue.
        /// </summary>
        private ICommandQueue CmdQueue { get; set; }
        /// <summary>
        /// Gets or sets the command timeout.
        /// </summary>
        private EventTimer CommandTimeout { get; set; }
        /// <summary>
        /// Gets or sets the command finalized event, used to block the async command to get the response.
        /// </summary>
        private AsyncAutoResetEvent CommandFinalizedEvent { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether a timeout has occurred.
        /// </summary>
        private bool IsTimeout { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether a connection error was received.
        /// </summary>
        private bool IsConnectionError { get; set; }
        /// <summary>
        /// Gets or sets the error message received via connection error.
        /// </summary>
        private string ErrorMessage { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PrilaRoApi"/> class.
        /// </summary>
        /// <param name="deviceComm">The device communications layer.</param>
        /// <param name="config">The API configuration.</param>
        /// <param name="bisyncConfig">The bi-synchronous communication configuration.</param>
        /// <param name="log">The event log.</param>
        public PrilaRoApi(IDeviceComm deviceComm, IIxdaraApiConfig config, IBisyncProtocolConfig bisyncConfig, Logger log)
        {
            this.Log = log ?? Logger.ToVoid;
            this.Config = config;
            this.CommandFinalizedEvent = new AsyncAutoResetEvent("CommandFinalizedEvent", this.Log);
            // The timer period is 1000, and OnCommandTimeout fires only while a command is
            // awaiting finalization.
            this.CommandTimeout = new EventTimer(1000, this.OnCommandTimeout);
            this.Comm = deviceComm;
            this.Comm.ConnectionError += this.OnConnectionError;
            this.Comm.DataReceivedProgress += OnDataReceivedProgress;
            this.Comm.ConnectionStatusChanged += this.OnConnectionStatusChanged;
            // An API created over a link that is not yet connected starts in the error state, so
            // the first command attempts a reconnect.
            this.IsConnectionError = !this.Comm.IsConnected;
            if (this.IsConnectionError)
            {
                this.ErrorMessage = "Disconnected.";
            }
            this.TemplateBuilder = new ParserTemplateBuilder(ProtocolMessages.Templates);
            this.BinaryParser = new BinaryProtocolParser(this.TemplateBuilder, this.Log);
            this.CommandProtocol = new BisyncProtocol(deviceComm, bisyncConfig, this.Log);

            this.CmdQueue = new CommandQueue(this.CommandProtocol, this.BinaryParser, this.Log);
        }

        #region IDisposable Support

        /// <summary>
        /// Disposes the specified managed resources.
        /// </summary>
        public void Dispose()
        {
            // Handlers are removed first so that no event reaches this instance while the timer,
            // queue and protocol are being disposed.
            this.Comm.ConnectionError -= new ConnectionErrorEventHandler(this.OnConnectionError);
            this.Comm.DataReceivedProgress -= OnDataReceivedProgress;
            this.Comm.ConnectionStatusChanged -= new ConnectionStatusEventHandler(this.OnConnectionStatusChanged);
            if (this.CommandTimeout != null)
            {
                this.CommandTimeout.Dispose();
            }
            if (this.CmdQueue is IDisposable)
            {
                ((IDisposable)this.CmdQueue).Dispose();
            }
            if (this.CommandProtocol is IDisposable)
            {
                ((IDisposable)this.CommandProtocol).Dispose();
            }
        }

        #endregion

        /// <summary>
        /// Called when the connection status changed.
        /// </summary>
        /// <param name="sender">The sender object, e.g. IDeviceComm.</param>
        /// <param name="ea">The <see cref="ConnectionStatusEventArgs"/> instance containing the event data.</param>
        private void OnConnectionStatusChanged(object sender, ConnectionStatusEventArgs ea)
        {
            try
            {
                if (ea.StatusType == ConnectionStatusType.Connected)
                {
                    // Reconnecting clears both flags, so a command sent after this is not reported
                    // as lost or timed out.
                    this.IsConnectionError = false;
                    this.IsTimeout = false;
                    this.ErrorMessage = null;
                }
                else if (!this.IsConnectionError)
                {
                    // This branch runs only on the first non-connected status. Repeated disconnect
                    // notifications keep the first message and do not signal the waiter again.
                    this.IsConnectionError = true;
                    this.ErrorMessage = !string.IsNullOrEmpty(ea.Message) ? 
                        ea.Message : "Disconnected.";
                    // The event is set only when something is waiting. A Set with no waiter would
                    // otherwise release the next command's wait early, although ProcessCommand
                    // also resets it before each use.
                    if (this.CommandFinalizedEvent.IsWaiting)
                    {
                        this.CommandFinalizedEvent.Set();
                    }
                }
            }
            finally
            {
            }
        }

        /// <summary>
        /// Called when a connection error occurred.
        /// </summary>
        /// <param name="sender">The sender object, e.g. IDeviceComm.</param>
        /// <param name="ea">The <see cref="ConnectionErrorEventArgs"/> instance containing the event data.</param>
        private void OnConnectionError(object sender, ConnectionErrorEventArgs ea)
        {
            try
            {
                this.Log.Write(string.Format("OnConnectionError: Error '{0}' detected. {1}", ea.Error, ea.ErrorMessage));
                this.IsConnectionError = true;
                this.ErrorMessage = ea.ErrorMessage;
                if (this.CommandFinalizedEvent.IsWaiting)
                {
                    this.CommandFinalizedEvent.Set();
                }
            }
            finally
            {
            }
        }

        /// <summary>
        /// Called when the command timed out.
        /// </summary>
        /// <param name="obj">The object.</param>
        private void OnCommandTimeout(DateTime obj)
        {
            try
            {
                // A timeout is recorded only while a command is waiting, so a tick with no command
                // in flight leaves IsTimeout false.
                if (this.CommandFinalizedEvent.IsWaiting)
                {
                    this.IsTimeout = true;
                    this.CommandFinalizedEvent.Set();
                }
            }
            finally
            {
            }
        }

        /// <summary>
        /// Called when [data received progress].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="DataReceivedProgressEventArgs"/> instance containing the event data.</param>
        private void OnDataReceivedProgress(object sender, DataReceivedProgressEventArgs e)
        {
            // Restart (kick) the command timeout every time we receive data.
            if (this.CommandTimeout != null && this.CommandTimeout.IsStarted)
            {
                // Start is called only on a timer that is already running, which restarts its
                // period. An idle timer is not started by stray incoming data.
                this.CommandTimeout.Start();
            }
        }

        /// <summary>
        /// Begin cancelling the current command, if any.
        /// </summary>
        /// <returns>The command status result.</returns>
        public ResultType CancelBegin()
        {
            return this.CmdQueue.CancelBegin();
        }

        /// <summary>
        /// End cancelling the current command, if any.
        /// </summary>
        public void CancelEnd()
        {
            this.CmdQueue.CancelEnd(Locale.Default());
        }

        #region Events

        /// <summary>
        /// Called when the list response was received.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="ea">The event args.</param>
        private void OnListResponse(object sender, EventArgs ea)
        {
            ICommand command = null;

            try
            {
                var template = this.GetMessageTemplateFromResponse(sender, out command);
                // The response template id must equal the command name. A reply to a different
                // command is finalized as InvalidResponse instead of being read as a list.
                if (template.Id != command.Name)
                {
                    throw new ResultException(CommandStatusType.InvalidResponse,
                        $"The id of the response '{template.Id}' does not match the name of the command '{command.Name}'. Not a standard response.");
                }

                var result = template.RootNode.GetValueList<string>("ListValue");
                // The whole ListValue list is added as one response. It can be empty if the reply
                // holds no values.
                command.AddResponse(result, true);
                command.SetFinalized(CommandStatusType.Completed);
            }
            catch (Exception e)
            {
                // Exceptions other than ResultException are reported as InternalFailure with their
                // message.
                var exp = e as ResultException ?? new ResultException(CommandStatusType.InternalFailure, e.Message);
                // Without a command, for example when the sender is not an ICommand, no one can be
                // finalized, so the error is only logged.
                if (command != null)
                {
                    command.SetFinalized(exp.Code, exp.Message);
                }
                else
                {
                    this.Log.Write("PrilaRoApi.OnListResponse: Error. " + exp);
                }
            }
            finally
            {
            }
        }

        /// <summary>
        /// Called when a response code was received.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="ea">The event args.</param>
        private void OnCodeResponse(object sender, EventArgs ea)
        {
            ICommand command = null;

            try
            {
                var template = this.GetMessageTemplateFromResponse(sender, out command);
                command.AddResponse(template.RootNode.GetVariableNodeValueRef<string>("ResponseCode", isRequired: true), true);
                command.SetFinalized(CommandStatusType.Completed);
            }
            catch (Exception e)
            {
                var exp = e as ResultException ?? new ResultException(CommandStatusType.InternalFailure, e.Message);
                if (command != null)
                {
                    command.SetFinalized(exp.Code, exp.Message);
                }
                else
                {
                    this.Log.Write("PrilaRoApi.OnCodeResponse: Error. " + exp);
                }
            }
            finally
            {
            }
        }

        /// <summary>
        /// Gets the message template from response.
        /// </summary>
        /// <param name="sender">The object sender, e.g. ICommand.</param>
        /// <param name="command">The ICommand.</param>
        /// <returns>The message template.</returns>
        /// <exception cref="ResultException"></exception>
        private MessageTemplate GetMessageTemplateFromResponse(object sender, out ICommand command)
        {
            command = sender as ICommand;
            // This throws when the sender is not a command, or when the command has no saved
            // response. The handlers rely on it to leave command null in the first case.
            if (command == null || command.ResponseData == null || command.ResponseData.Count == 0)
            {
                throw new ResultException(CommandStatusType.InternalFailure, "Sender is not ICommand or if the response was not saved to the command.");
            }

            // Only the latest saved response is parsed. Earlier entries in ResponseData are
            // ignored.
            var template = command.ResponseData.Last().Response as MessageTemplate;
            if (template == null)
            {
                throw new ResultException(CommandStatusType.InternalFailure, "The response type is not MessageTemplate.");
            }
            return template;
        }

        /// <summary>
        /// Gets the form event data.
        /// </summary>
        /// <param name="rootNode">The root node.</param>
        /// <returns></returns>
        private FormEventData GetFormEventData(TemplateNode rootNode)
        {
            try
            {
                var controlType = rootNode.GetVariableNodeValueRef<string>("ControlType", isRequired: true);
                var controlId = rootNode.GetVariableNodeValueRef<string>("ControlId", isRequired: true);
                string controlData;
                string formName;

                /*
                * The client sends the control type in the response, this can have values of:
                * CTRLTYPE_BUTTON - 1
                * CTRLTYPE_LISTBOX - 2
                * CTRLTYPE_TEXTBOX - 3
                * CTRLTYPE_FORM - 0
                */
                if (controlType != "0")
                {
                    controlData = rootNode.GetVariableNodeValueRef<string>("ControlData", isRequired: true);
                    formName = rootNode.GetVariableNodeValueRef<string>("FormName", isRequired: false);
                }
                else
                {
                    controlData = rootNode.GetVariableNodeValueRef<string>("FormName", isRequired: false);
                    formName = rootNode.GetVariableNodeValueRef<string>("LastParam", isRequired: false);
                }

                return new FormEventData
                {
                    Result = ResultType.Completed,
                    ControlType = controlType,      //for buttons is CTRLTYPE_BUTTON - 1; for list is CTRLTYPE_LISTBOX - 2; for text box is CTRLTYPE_TEXTBOX - 3; for form is CTRLTYPE_FORM - 0
                    ControlId = controlId,          //e.g. "control1"
                    ControlData = controlData,      //for buttons and form controls this is ButtonText; for list_box_items is LIST_BOX_ITEM - 4
                    FormName = formName             //for buttons is ButtonTextN; for others is FormName
                };
            }
            catch (Exception e)
            {
                this.Log.Write("PrilaRoApi.OnShowFormResponse: Error. " + e.Message);
                // Any parse failure, including a missing mandatory field, comes back as
                // InternalFailure with the original message. The original exception type is lost.
                throw new ResultException(CommandStatusType.InternalFailure, e.Message);
            }
        }

        /// <summary>
        /// Called when the total, tip, cashback and surcharge response was received.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="ea">The event args.</param>
        private void OnS21Response(object sender, EventArgs ea)
        {
            ICommand command = null;

            try
            {
                var template = this.GetMessageTemplateFromResponse(sender, out command);
                if (template.Id != command.Name)
                {
                    throw new ResultException(CommandStatusType.InvalidResponse,
                        $"The id of the response '{template.Id}' does not match the the expected '{command.Name}'. Not a standard response.");
                }

                var responseCode = template.RootNode.GetVariableNodeValueRef<string>("ResponseCode", isRequired: true);
                // Only "00" goes on to read the amounts. Codes "02" and "03" map to Cancelled, and
                // every other code maps to Rejected with its own message.
                switch (responseCode)
                {
                    case "00":
                        // Operation successful.
                        break;
                    case "01":
                        throw new ResultException(CommandStatusType.Rejected, "The request have failed.");
                    case "02":
                        throw new ResultException(CommandStatusType.Cancelled, "Timed out.");
                    case "03":
                        throw new ResultException(CommandStatusType.Cancelled, "Customer pressed cancel.");
                    case "04":
                        throw new ResultException(CommandStatusType.Rejected, "Correct '<' was pressed.");
                    default:
                        throw new ResultException(CommandStatusType.Rejected, $"Unknown error, code '{responseCode}'.");
                }

                var tipAmount = template.RootNode.GetVariableNodeValue<decimal>("TipAmount");
                var cashbackAmount = template.RootNode.GetVariableNodeValue<decimal>("CashBackAmount");
                // Both amounts must be present. The message names TipAmount when both are missing,
                // because that is checked first.
                if (tipAmount == null || cashbackAmount == null)
                {
                    throw new ResultException(CommandStatusType.InvalidResponse, tipAmount == null ? 
                        "The required parameter TipAmount cannot be found in the response." : 
                        "The required parameter CashBackAmount cannot be found in the response.");
                }
                // Only the flag value "1" counts as surcharge accepted. Any other present value
                // counts as not accepted. SurchargeAmount is never set here, so it stays 0.
                var surchargeFlag = template.RootNode.GetVariableNodeValueRef<string>("SurchargeFlag", isRequired: true);

                var result = new TotalCashbackTipSurchargeResult
                {
                    Result = ResultType.Completed,
                    TotalAccepted = true,
                    TipAmount = tipAmount.Value,
                    CashbackAmount = cashbackAmount.Value,
                    SurchargeAccepted = surchargeFlag == "1",
                };
                command.AddResponse(result, true);
                command.SetFinalized(CommandStatusType.Completed);
            }
            catch (Exception e)
            {
                var exp = e as ResultException ?? new ResultException(CommandStatusType.InternalFailure, e.Message);
                if (command != null)
                {
                    // On failure the command still gets a result object holding the error. Callers
                    // reading the response find a TotalCashbackTipSurchargeResult with all amounts
                    // at their default of zero.
                    command.AddResponse(new TotalCashbackTipSurchargeResult { Result = exp.Result }, true);
                    command.SetFinalized(exp.Code, exp.Message);
                }
                else
                {
                    this.Log.Write("PrilaRoApi.OnS21Response: Error. " + exp);
                }
            }
            finally
            {
            }
        }

        #endregion

        /// <summary>
        /// Processes the specified command and returns a response.
        /// </summary>
        /// <param name="caller">The caller method name for debugging.</param>
        /// <param name="commandName">The command name to send.</param>
        /// <param name="responseEventHandler">The response event handler, can be null if the common parsing is enough for this command.</param>
        /// <param name="isResponseOptional">if set to <c>true</c> [is response optional].</param>
        /// <param name="responseTimeout">The response timeout in seconds.</param>
        /// <param name="cancellationSequence">The cancellation sequence, if the process gets cancelled (e.g. for card read events).</param>
        /// <param name="parameters">The command parameters.</param>
        /// <returns>The command.</returns>
        private async Task<ICommand> ProcessCommand(string caller, string commandName, EventHandler responseEventHandler, bool isResponseOptional, int responseTimeout, 
            IEnumerable<ICommand> cancellationSequence, params Parameter[] parameters)
        {
            try
            {
                bool isReconnect = false;
                bool isReconnectAttempted = false;
                ICommand command;
                while (true)
                {
                    // A fresh command is built on every pass, because the one from the previous
                    // pass has already been finalized and cannot be sent again.
                    command = this.BinaryParser.CreateCommand(commandName, new CommandParams(parameters), isResponseOptional, responseTimeout, cancellationSequence);

                    //attempt to reconnect if this API stopped due to comm error and if we need to reconnect
                    if (this.IsConnectionError)
                    {
                        // Reconnecting here counts as the single allowed attempt. If the command
                        // then loses the connection or times out, the loop stops instead of
                        // reconnecting a second time.
                        var reconnected = this.Reconnect(caller);
                        isReconnectAttempted = true;
                        if (!reconnected)
                        {
                            command.SetFinalized(CommandStatusType.ConnectionLost, "Connection error. " + this.ErrorMessage);
                            return command;
                        }
                    }
                    // Even when no error flag is set, the link may be down. In that case the
                    // command is finalized without ever being queued, so there is no wait.
                    if (!this.Comm.IsConnected)
                    {
                        command.SetFinalized(CommandStatusType.ConnectionLost, "Device is not connected, command cancelled.");
                        return command;
                    }

                    if (responseEventHandler != null)
                    {
                        command.ResponseReceived += responseEventHandler;
                    }

                    try
                    {
                        // The reset must come before the command is queued. Otherwise a Set left
                        // over from an earlier command or a late timeout would release the wait at
                        // once.
                        this.CommandFinalizedEvent.Reset();
                        // The handler is attached before the command is queued so that a command
                        // finalized synchronously inside ProcessCommand still signals the event.
                        // It is detached in the finally block so that a retried command does not
                        // leave a handler on the old one.
                        command.Finalized += this.OnCommandFinalized;
                        this.IsTimeout = false;

                        // When isReconnect is true, the queue is told this is a resend after
                        // reconnecting, so it may first issue an ENQ on the new connection.
                        this.CmdQueue.ProcessCommand(command, isReconnect);
                        // Four things release this wait: finalization of the command, the command
                        // timeout, a connection error, or a disconnect status. Only the flags read
                        // after it tell which one happened.
                        await this.CommandFinalizedEvent.WaitAsync();
                    }
                    finally
                    {
                        command.Finalized -= this.OnCommandFinalized;
                    }

                    //(2a) device busy bugfix. Attempts to reconnect only once.
                    if (!this.Config.IsAutomaticReconnect || isReconnectAttempted)
                    {
                        break;
                    }
                    // A retry happens only for a lost connection, no response, a connection error
                    // flag, or a timeout flag. Any other result, including a rejection from the
                    // device, ends the loop with that result.
                    if (command.Result.Code == CommandStatusType.ConnectionLost ||
                        command.Result.Code == CommandStatusType.NoResponse || this.IsConnectionError || this.IsTimeout)
                    {
                        isReconnectAttempted = true;
                        if (!this.Reconnect(caller))
                        {
                            //failed to connect
                            break;
                        }

                        //try again, isReconnect=true ensures that if we're connected we can issue an ENQ
                        isReconnect = true;
                    }
                    else
                    {
                        //the command completed
                        break;
                    }
                }

                // The error flags take precedence over whatever result the command already holds.
                // A command woken by a disconnect or timeout is finalized again here as
                // LostConnection or NoResponse.
                if (this.IsConnectionError)
                {
                    command.SetFinalized(CommandStatusType.ConnectionLost, "Connection error, command cancelled. " + this.ErrorMessage);
                }
                else if (this.IsTimeout)
                {
                    // The timeout flag is cleared so that it does not carry over to the next
                    // command. The connection error flag is left set so that the next command
                    // tries to reconnect first.
                    this.IsTimeout = false;
                    command.SetFinalized(CommandStatusType.NoResponse, "Command timed out.");
                }
                return command;
            }
            finally
            {
            }
        }

        /// <summary>
        /// Call this method to attempt reconnection.
        /// </summary>
        private bool Reconnect(string caller)
        {
            try
            {
                // The protocol's current command is reset before the link drops, so the
                // reconnected session does not continue a half-sent exchange.
                this.CommandProtocol.Reset();
                this.Comm.Disconnect();
                // A completed Connect is not enough on its own. An error event raised during the
                // attempt leaves IsConnectionError set and makes this return false.
                return this.Comm.Connect().Status == ConnectionStatusType.Connected && !this.IsConnectionError;
            }
            finally
            {
            }
        }

        /// <summary>
        /// Called when the command has been finalized.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="ea">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void OnCommandFinalized(object sender, EventArgs ea)
        {
            try
            {
                if (this.CommandTimeout != null)
                {
                    // The timer is stopped before the waiter is released, so a tick in between
                    // cannot mark this finished command as timed out.
                    this.CommandTimeout.Stop(true);
                }
                if (this.CommandFinalizedEvent != null)
                {
                    this.CommandFinalizedEvent.Set();
                }
            }
            finally
            {
            }
        }
    }
}
