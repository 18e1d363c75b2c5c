/*
 * Fetches a single fixed device variable with a get-variable message and names the three reply
 * fields expected back.
 */
using System.Collections.Generic;
using RBA_SDK;

namespace RaldaRio.Commands
{
	public class SamsungLoopPay : Command
	{
		public SamsungLoopPay()
		: base(MESSAGE_ID.M29_GET_VARIABLE, true, CommandDirection.ToDevice)
		{
			RequestParameterList = new List<CommandParameter>();
			// D6 formats the hard-coded ID as six digits with leading zeros, so 421 is sent as
			// 000421.
			RequestParameterList.Add(new CommandParameter()
			                         {
				                         ParameterId = PARAMETER_ID.P29_REQ_VARIABLE_ID,
				                         Value = 421.ToString("D6")
			                         });
			

			// Only ParameterId is set on each reply entry; Value stays unset here.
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
