/*
 * Requests one device variable, chosen by the caller's VariableId, through a get-variable message
 * sent to the device, and declares the three reply fields it expects.
 */
using System.Collections.Generic;
using RBA_SDK;

namespace RaldaRio.Commands
{
	public class CLESSMagstripeDeviceType : Command
	{
		public CLESSMagstripeDeviceType(VariableId variableId)
			: base(MESSAGE_ID.M29_GET_VARIABLE, true, CommandDirection.ToDevice)
		{
			RequestParameterList = new List<CommandParameter>();
			RequestParameterList.Add(new CommandParameter()
			                         {
				                         ParameterId = PARAMETER_ID.P29_REQ_VARIABLE_ID,
				                         Value = ((int)variableId).ToString("D6")
			                         });

			// Reply fields are declared by ID only, in order status, variable ID, data; their
			// values are left unset here.
			ResponseParameterList = new List<CommandParameter>();
			ResponseParameterList.Add(new CommandParameter()
			{
				ParameterId = PARAMETER_ID.P29_RES_STATUS
			});
			ResponseParameterList.Add(new CommandParameter()
			{
				ParameterId = PARAMETER_ID.P29_RES_VARIABLE_ID
			});
			ResponseParameterList.Add(new CommandParameter()
			{
				ParameterId = PARAMETER_ID.P29_RES_VARIABLE_DATA
			});
		}
	}
}
