/*
 * Builds a get-variable request to the device for the variable named by the caller and declares
 * the status, variable ID and data fields of its reply.
 */
using System.Collections.Generic;
using RBA_SDK;

namespace RaldaRio.Commands
{
	public class SignatureData : Command
	{
		public SignatureData(VariableId variableId)
		: base(MESSAGE_ID.M29_GET_VARIABLE, true, CommandDirection.ToDevice)
		{
			RequestParameterList = new List<CommandParameter>();
			// The ID is zero-padded to at least six digits, so an enum value of 5 is sent as
			// 000005.
			RequestParameterList.Add(new CommandParameter()
			                         {
				                         ParameterId = PARAMETER_ID.P29_REQ_VARIABLE_ID,
				                         Value = ((int)variableId).ToString("D6")
			                         });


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
