/*
 * Asks the device about a file by name and prepares slots for the file's size, CRC and hash in the
 * reply.
 */
using System;
using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    public class FindFile : Command
    {
        public FindFile(string fileName) : base(MESSAGE_ID.M63_FILE_FIND, true, direction: CommandDirection.ToDevice)
        {
            RequestParameterList = new List<CommandParameter>();
            // The name is sent uppercased, so "logo.bmp" is looked up as "LOGO.BMP". fileName must
            // not be null, because ToUpper is called on it.
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P297_FIND_FNAME, Value = fileName.ToUpper() });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P298_FIND_FILE, Value = "1" });
            ResponseParameterList = new List<CommandParameter>();
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P299_FIND_FILE_SIZE }); // "FIND_FILE_SIZE"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P300_FILE_CRC }); // "FILE_CRC"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P301_FIND_FILE_HASH }); // "FIND_FILE_HASH"
        }
    }
}
