/*
 * Describes one device command and its lifecycle, with flags for whether it was sent, received by
 * the device, answered and finalized, and an event for each of those stages. Responses accumulate
 * through AddResponse and are read back by type with GetLastResponse, and SetFinalized records the
 * closing CommandStatusType.
 */
using System;
using System.Collections.Generic;

namespace DeviceFramework.CommonTypes
{
    public interface ICommand
    {
        Guid Id { get; }

        /// <summary>
        /// Description of command
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Command data
        /// </summary>
        object CommandData { get; }

        bool IsCommandWithResponse { get; }

        /// <summary>
        /// Was command finilized
        /// </summary>
        bool IsFinalized { get; }

        ResultType Result { get; }

        bool IsCommandSent { get; }

        bool IsDeviceReceivedCommand { get; }

        bool IsResponseReceived { get; }

        /// <summary>
        /// Possible responses for this command
        /// </summary>
        List<ResponseDataType> ResponseData { get; }

        bool IsResponseOptional { get; }

        int ResponseTimeout { get; }

        IEnumerable<ICommand> CancellationSequence { get; }

        void AddResponse(object response, bool noEvent = false);

        T GetLastResponse<T>() where T : class;

        /// <summary>
        /// errorMessage defaults to null, so a caller can finalize with only a status.
        /// </summary>
        void SetFinalized(CommandStatusType finalStatus, string errorMessage = null);

        void OnCommandSent();

        void OnDeviceReceivedCommand();


        event EventHandler ResponseReceived;

        event EventHandler Finalized;

        event EventHandler CommandSent;

        event EventHandler DeviceReceivedCommand;
    }
}
