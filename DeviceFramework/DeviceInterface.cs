using System;
using System.Collections.Generic;
using DeviceFramework.CommonTypes;

namespace DeviceFramework
{
    [System.Diagnostics.DebuggerDisplay("{Result,nq}; ResponseCode: {ResponseCode,nq}")]
    public class StandardResponse
    {
        public ResultType Result { get; set; }
        public string ResponseCode { get; set; }
    }

    [System.Diagnostics.DebuggerDisplay("{Result,nq}; Code: {Code,nq}; Message: '{Message,nq}'")]
    public class ResultException : Exception
    {
        public ResultType Result { get; private set; }
        /// <summary>
        /// Code and Message are read through Result on each access, so they always match the
        /// wrapped ResultType and no copy is kept in the exception.
        /// </summary>
        public CommandStatusType Code { get { return Result.Code; } }
        /// <summary>
        /// The message is taken from Result, not from a base constructor argument, because neither
        /// constructor passes one to Exception.
        /// </summary>
        public override string Message { get { return Result.Message; } }

        /// <summary>
        /// Builds a new ResultType from the status code and text, for callers that have no
        /// ResultType yet.
        /// </summary>
        public ResultException(CommandStatusType code, string message)
        {
            Result = new ResultType() { Code = code, Message = message };
        }

        /// <summary>
        /// Keeps the given ResultType as is, so Code and Message report whatever that object holds.
        /// </summary>
        public ResultException(ResultType result)
        {
            this.Result = result;
        }
        /// <summary>
        /// Returns the result's own text in place of Exception's default, which would add the type
        /// name and stack trace.
        /// </summary>
        public override string ToString()
        {
            return this.Result.ToString();
        }
    }

    [System.Diagnostics.DebuggerDisplay("{Result,nq}")]
    public struct InitDeviceResponse
    {
        public ResultType Result { get; set; }
        public DeviceConfig DeviceConfig { get; set; }
    }

    /// <summary>
    /// Like the other response structs, this is a value type, so assigning it copies Result and Zip
    /// together.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{Result,nq}; Zip: {Zip,nq}")]
    public struct ZipResponse
    {
        public ResultType Result { get; set; }
        public string Zip { get; set; }
    }

    [System.Diagnostics.DebuggerDisplay("{Result,nq}; Amount: {Amount,nq}")]
    public struct AmountResponse
    {
        public ResultType Result { get; set; }
        public decimal Amount { get; set; }
        public string Name { get; set; }
        public string Message { get; set; }
    }

    [System.Diagnostics.DebuggerDisplay("{Result,nq}")]
    public struct PassthroughResponse
    {
        public ResultType Result { get; set; }
        public byte[] Response { get; set; }
    }

    [System.Diagnostics.DebuggerDisplay("{Result,nq}")]
    public struct TagsResponse
    {
        public ResultType Result { get; set; }
        public List<Parameter> Tags { get; set; }
    }

    [System.Diagnostics.DebuggerDisplay("{Result,nq}; CardType: {CardType,nq}")]
    public struct CardTypeResponse
    {
        public ResultType Result { get; set; }
        public CardType CardType { get; set; }
    }

    [System.Diagnostics.DebuggerDisplay("{Result,nq}; Data: '{Data,nq}'")]
    public class EntryResponse
    {
        public ResultType Result { get; set; }
        public string Data { get; set; } // user input
    }

    [System.Diagnostics.DebuggerDisplay("ControlId: '{ControlId,nq}'; ControlAction: '{ControlAction,nq}'; Name: {Name,nq}; OfType: '{OfType,nq}'; Value: '{Value,nq}'")]
    public class FormProperty
    {
        public string ControlId { get; private set; }
        public string ControlAction { get; private set; }
        public string Name { get; private set; }
        public string OfType { get; private set; }
        public string Value { get; private set; }

        /// <summary>
        /// Only controlId and value are required; the optional arguments stay null when left out.
        /// The setters are private, so the values cannot change after construction.
        /// </summary>
        public FormProperty(string controlId, string value, string controlAction = null, string name = null, string ofType = null)
        {
            ControlId = controlId;
            ControlAction = controlAction;
            Name = name;
            Value = value;
            OfType = ofType;
        }
    }

    [System.Diagnostics.DebuggerDisplay("Result: {Result,nq}; FormName: '{FormName,nq}'; ControlId: '{ControlId,nq}'; ControlType: '{ControlType,nq}'; ControlData: '{ControlData,nq}'")]
    public class FormEventData
    {
        public ResultType Result { get; set; }
        public string ControlType { get; set; }
        public string ControlId { get; set; }
        public string ControlData { get; set; }
        public string FormName { get; set; }

        /// <summary>
        /// Shows form details only once the result is completed; otherwise the result's own text,
        /// such as a failure status, is shown. For example, a completed result with FormName "Main"
        /// and ControlId "btnOk" gives "FormName: 'Main', ControlId: 'btnOk', ...".
        /// </summary>
        public override string ToString()
        {
            if (Result.IsCompleted)
                return string.Format("FormName: '{0}', ControlId: '{1}', ControlType: '{2}', ControlData: '{3}'", FormName, ControlId, ControlType, ControlData);
            else
                return Result.ToString();
        }
    }
}
