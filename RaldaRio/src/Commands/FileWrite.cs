/*
 * Builds the file-write messages that send a file to the device in numbered blocks. The main
 * constructor describes one block and its place in the transfer. The bool constructor asks for the
 * transfer to be aborted, and the parameterless one only lays out the response code and type slots
 * of a reply.
 */
using System;
using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    public class FileWrite : Command
    {
        /// <summary>
        /// The second base argument is true only when fastDownload is exactly "0", which is the
        /// default.
        /// </summary>
        public FileWrite(string fileName, int seq, byte[] data, bool first, bool last, string unpackFlag = "1", string fastDownload = "0") : base(MESSAGE_ID.M62_FILE_WRITE, fastDownload.Equals("0") , direction: CommandDirection.ToDevice)
        {
            RequestParameterList = new List<CommandParameter>();
            // Block position sets the file option: a lone block that is both first and last gives
            // "0", a first block "1", a last block "3", and any middle block "2".
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P286_FILE_OPTION, Value = first && last ? "0" : (first ? "1" : (last ? "3" : "2")) });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P287_FILE_TYPE, Value = "8" });
            // seq is zero-padded to two digits, so 7 becomes "07"; values over 99 keep all their
            // digits, so 123 gives "123".
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P288_FILE_SEQUENCE, Value = seq.ToString("D2") });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P289_FILE_CHECKSUM, Value = "0000" });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P290_FILE_UNPACK, Value = unpackFlag });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P291_FILE_FAST_DOWNLOAD, Value = fastDownload });
            // Only the first block carries the file name; later blocks send an empty string.
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P292_FILE_NAME, Value = first ? fileName : "" });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P293_FILE_DATA, ValueAsByteArray = data });

            ResponseParameterList = new List<CommandParameter>();
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P295_FILE_RESPCODE });
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P296_FILE_RESPTYPE });
        }

        /// <summary>
        /// The abort argument is not read: this constructor always builds the option "9" request
        /// and no response slots.
        /// </summary>
        public FileWrite(bool abort) : base(MESSAGE_ID.M62_FILE_WRITE, direction: CommandDirection.ToDevice)
        {
            // abort transfer
            RequestParameterList = new List<CommandParameter>();
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P286_FILE_OPTION, Value = "9" });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P287_FILE_TYPE, Value = "8" });
        }

        public FileWrite() : base(MESSAGE_ID.M62_FILE_WRITE, direction: CommandDirection.FromDevice)
        {
            ResponseParameterList = new List<CommandParameter>();
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P295_FILE_RESPCODE });
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P296_FILE_RESPTYPE });
        }
    }
}
