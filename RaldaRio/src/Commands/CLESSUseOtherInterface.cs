/*
 * Asks the device for one fixed variable through a get-variable message and declares the status,
 * variable ID and data fields of the reply.
 */
using System.Collections.Generic;
using RBA_SDK;

namespace RaldaRio.Commands
{
	public class CLESSUseOtherInterface : Command
	{
		public CLESSUseOtherInterface()
		: base(MESSAGE_ID.M29_GET_VARIABLE, true, CommandDirection.ToDevice)
		{
			RequestParameterList = new List<CommandParameter>();
			// The constant ID is padded to six digits, giving the string 000207; the constructor
			// takes no arguments, so the ID cannot vary.
			RequestParameterList.Add(new CommandParameter()
			                         {
				                         ParameterId = PARAMETER_ID.P29_REQ_VARIABLE_ID,
				                         Value = 207.ToString("D6")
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
