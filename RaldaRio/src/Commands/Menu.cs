/*
 * Declares a menu-message command whose constructor throws NotImplementedException once the base
 * constructor returns.
 */
using System;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;

namespace RaldaRio.Commands
{
    public class Menu : Command
    {
        public Menu() : base(RBA_SDK.MESSAGE_ID.M35_MENU)
        {
            throw new NotImplementedException("'Menu' [MESSAGE_ID.M35_MENU].");
        }
    }
}
