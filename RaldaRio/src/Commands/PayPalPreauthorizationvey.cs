/*
 * Declares a command for the pre-authorize message whose constructor calls the base constructor
 * and then throws NotImplementedException.
 */
using System;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;

namespace RaldaRio.Commands
{
    public class PayPalPreauthorizationvey : Command
    {
        public PayPalPreauthorizationvey() : base(RBA_SDK.MESSAGE_ID.M52_PAYPAL_PREAUTHORIZE)
        {
            throw new NotImplementedException("'PayPalPreauthorizationvey' [MESSAGE_ID.M52_PAYPAL_PREAUTHORIZE].");
        }
    }
}
