/*
 * Requests a file's contents from the device one block at a time. Its six reply slots cover a
 * response code, the content type, the data, the total file size, the block size and a next-block
 * indicator.
 */
using System;
using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    public class RetrieveFileContents : Command
    {
        public RetrieveFileContents(string fileName, bool firstDataBlock, bool base64Encoded) : base(MESSAGE_ID.M65_FILE_CONTENTS, true, direction: CommandDirection.ToDevice)
        {
            RequestParameterList = new List<CommandParameter>();
            // true sends "1" and false sends "0".
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P304_FILE_CONT_FIRSTBLK, Value =  (firstDataBlock ? "1" : "0") });
            // The base64Encoded argument fills the P305 parameter, true as "1" and false as "0".
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P305_FILE_CONT_UNENC, Value =  (base64Encoded ? "1" : "0") });
            // The name is uppercased before sending, as in FindFile, so both commands send a given
            // name in the same case. The name must not be null.
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P306_FILE_CONT_FNAME, Value = fileName.ToUpper() });

            ResponseParameterList = new List<CommandParameter>();
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P307_FILE_CONT_RESPCODE }); // "FILE_CONT_RESPCODE"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P308_FILE_CONT_TYPE }); // "FILE_CONT_TYPE"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P309_FILE_CONT_DATA }); // "FILE_CONT_DATA"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P310_FILE_CONT_FILESIZE }); // "FILE_CONT_FILESIZE"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P311_FILE_CONT_BLOCKSIZE }); // "FILE_CONT_BLOCKSIZE"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P312_FILE_CONT_NEXTBLK }); // "FILE_CONT_NEXTBLK"
        }
    }
}
