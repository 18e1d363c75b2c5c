/*
 * Reads variable 810, sent as "000810", with the variable-read message and exposes the returned
 * value as separate lines.
 */
using System;
using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    public class DeviceKeyData : Command
    {
        /// <summary>
        /// Splits the third response slot, the P190 value, on newlines and drops empty pieces, so
        /// "A\n\nB\n" gives ["A", "B"]. The slot order set in the constructor must keep P190 at
        /// index 2.
        /// </summary>
        public string[] KeyData { get { return ResponseParameterList[2].Value.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries); } }
        
        public DeviceKeyData() : base(MESSAGE_ID.M29_GET_VARIABLE_REQ, true, CommandDirection.ToDevice)
        {
            RequestParameterList = new List<CommandParameter>();
            RequestParameterList.Add(new CommandParameter { ParameterId = RBA_SDK.PARAMETER_ID.P187_VAR_ID, Value = 810.ToString("D6") });
            ResponseParameterList = new List<CommandParameter>();
            ResponseParameterList.Add(new CommandParameter { ParameterId = RBA_SDK.PARAMETER_ID.P188_GET_VAR_RESP_ID });
            ResponseParameterList.Add(new CommandParameter { ParameterId = RBA_SDK.PARAMETER_ID.P189_GET_VAR_RESP_SUCC });
            ResponseParameterList.Add(new CommandParameter { ParameterId = RBA_SDK.PARAMETER_ID.P190_GET_VAR_RESP_VALUE });
        }
    }
}
