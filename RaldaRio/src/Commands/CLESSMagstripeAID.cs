/*
 * Builds a get-variable message to the device for a caller-chosen variable ID and lists the
 * status, ID and data fields its reply carries.
 */
using System.Collections.Generic;
using RBA_SDK;

namespace RaldaRio.Commands
{
	public class CLESSMagstripeAID : Command
	{
		public CLESSMagstripeAID(VariableId variableId)
			: base(MESSAGE_ID.M29_GET_VARIABLE, true, CommandDirection.ToDevice)
		{
			RequestParameterList = new List<CommandParameter>();
			// The enum value is formatted as at least six zero-padded digits, so 12 becomes
			// 000012; wider values are not cut.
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
