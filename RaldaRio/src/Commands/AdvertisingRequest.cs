/*
 * Builds an outgoing request asking the device for ads, carrying the requested count as its one
 * parameter.
 */
using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    public class AdvertisingRequest : Command
    {
        public AdvertisingRequest(int mumberOfAds) : base(MESSAGE_ID.M30_REQUEST_ADS, direction: CommandDirection.ToDevice)
        {
            RequestParameterList = new List<CommandParameter>();
            // The count goes out as unpadded decimal text, so 3 becomes "3".
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P191_NUM_ADS, Value = mumberOfAds.ToString() });
        }
    }
}
