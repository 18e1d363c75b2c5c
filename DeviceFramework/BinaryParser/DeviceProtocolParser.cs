using System.Collections.Generic;
using DeviceFramework.CommonTypes;
using DeviceFramework.Data;

namespace DeviceFramework.BinaryParser
{
    /// <summary>
    /// Binary Command/Response/Unsolicited Message Parser.
    /// </summary>
    public interface IDeviceProtocolParser
    {
        /// <summary>
        /// Returns Incomplete when more data is needed before a message can be parsed.
        /// </summary>
        ParsingResults TryParse(ICommand currentCommand, object dataToParse);

        /// <summary>
        /// List of commands users are able to create in digital code
        /// </summary>
        /// <param name="id"></param>
        /// <param name="cmdParams"></param>
        /// <param name="isResponseOptional"></param>
        /// <param name="responseTimeout"></param>
        /// <param name="cancellationCallback"></param>
        /// <returns></returns>
        ICommand CreateCommand(string id, CommandParams cmdParams, bool isResponseOptional = false, int responseTimeout = 0, IEnumerable<ICommand> cancellationCallback = null);
    }

    /// <summary>
    /// Complete is 0, so a default-initialised value reads as Complete.
    /// </summary>
    public enum ParsingResult
    {
        Complete = 0,
        Incomplete,
        Invalid,
        Failed, 
    };
}
