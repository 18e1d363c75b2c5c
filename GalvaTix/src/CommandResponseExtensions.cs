/*
 * Extension methods on Command sort out which kind of device response a command is and read
 * parameter values from it. The classifiers check direction, message id and the parameter list.
 * The get-variable checks share one base test before looking at the variable type parameter. The
 * value readers throw ApplicationException when a parameter is missing or not an integer, rather
 * than returning a default.
 */
using System;
using System.Linq;
using RaldaRio;
using RaldaRio.Commands;
using RBA_SDK;
using NorlaZa;
using System.Collections.Generic;

namespace GalvaTix
{
    static class CommandResponseExtensions
    {
        /// <summary>
        /// True only for a response from the device with the signature message id that carries a
        /// signature status parameter. A null parameter list gives false instead of throwing.
        /// </summary>
        public static bool IsSignatureReadyResponse(this Command deviceResponse)
        {
            return
                deviceResponse.FromTo == CommandDirection.ResponseFROM
                && deviceResponse.MessageID == MESSAGE_ID.SIGNATURE
                && deviceResponse.ResponseParameterList != null
                && deviceResponse.ResponseParameterList.Any(
                        parameter => parameter.ParameterId == PARAMETER_ID.SIGNATURE_STATUS);
        }

        public static bool IsGetSignatureSizeVariableResponse(this Command deviceResponse)
        {
            return IsGetVariableOfTypeResponse(deviceResponse, VariableId.SIGNATURE_BLOCK_SIZE);
        }

        public static bool IsGetSignatureBlocksVariableResponse(this Command deviceResponse)
        {
            return IsGetVariableOfTypeResponse(deviceResponse, VariableId.ARR_SIGNATURE_BLOCK);
        }

        /// <summary>
        /// Parses the variable type text with Enum.Parse, which accepts a name or a number. Text
        /// matching neither throws instead of giving false.
        /// </summary>
        private static bool IsGetVariableOfTypeResponse(this Command deviceResponse, VariableId variableId)
        {
            if (!IsGetVariableResponse(deviceResponse))
                return false;

            var variableIdResp = deviceResponse.ResponseParameterList.FirstOrDefault(
                respParam => respParam.ParameterId == PARAMETER_ID.VARIABLE_TYPE_ID);

            if (variableIdResp == null)
                return false;

            return (VariableId)Enum.Parse(typeof(VariableId), variableIdResp.Value) == variableId;
        }
        
        /// <summary>
        /// Requiring at least one parameter means later lookups run on a non-null, non-empty list.
        /// </summary>
        private static bool IsGetVariableResponse(this Command deviceResponse)
        {
            return
                deviceResponse.FromTo == CommandDirection.ResponseFROM
                && deviceResponse.MessageID == MESSAGE_ID.GET_VARIABLE
                && deviceResponse.ResponseParameterList != null
                && deviceResponse.ResponseParameterList.Count > 0;
        }

        public static bool IsSignatureBlockResponse(this Command deviceResponse)
        {
            if (!IsGetVariableResponse(deviceResponse))
                return false;

            // Here the variable type is read as an integer, so a missing or non-numeric value
            // throws instead of giving false. Both ends of the range count as signature blocks.
            var variableId = (VariableId)deviceResponse.GetResponseParameterValueInt(PARAMETER_ID.VARIABLE_TYPE_ID);
            return 
                variableId >= VariableId.SIGNATURE_BLOCK_FIRST
                && variableId <= VariableId.SIGNATURE_BLOCK_LAST;
        }

        public static int GetResponseParameterValueInt(this Command deviceResponse, PARAMETER_ID parameterType)
        {
            var value = deviceResponse.GetResponseParameterValue(parameterType);

            int result;
            // For example, "12" gives 12, while "" or "12a" throw.
            if (!int.TryParse(value, out result))
                throw new ApplicationException(
                    string.Format("{0} value cannot be parsed to int", parameterType));

            return result;
        }

        /// <summary>
        /// Only the first matching parameter is used, so later duplicates are ignored.
        /// </summary>
        public static string GetResponseParameterValue(this Command deviceResponse, PARAMETER_ID parameterType)
        {
            var responseParameter = deviceResponse.ResponseParameterList.FirstOrDefault(
                respParam => respParam.ParameterId == parameterType);

            if (responseParameter == null)
                throw new ApplicationException(
                    string.Format("{0} value is not found int the response", parameterType));

            return responseParameter.Value;
        }

        public static FormButtonState[] GetResponseButtonStates(this Command deviceResponse)
        {
            var states = new List<FormButtonState>();
            foreach (var parameter in deviceResponse.ResponseParameterList)
            {
                // Empty values are skipped before the switch, so an empty state never clears
                // Checked and an empty index adds no button.
                if (string.IsNullOrEmpty(parameter.Value))
                    continue;

                switch (parameter.ParameterId)
                {
                    case PARAMETER_ID.ACTION_OPTION_INDEX:
                        // Each index starts a new button, with the index as its id.
                        states.Add(new FormButtonState {Id = parameter.Value});
                        break;
                    case PARAMETER_ID.ACTION_OPTION_DESC:
                        // A description belongs to the button its index started and adds none.
                        break;
                    // A state before any index has no button and is dropped, and a second state
                    // for the same button overwrites the first. For example, index "1", state "0",
                    // index "2", state "1" gives buttons 1 with "0" and 2 with "1".
                    case PARAMETER_ID.ACTION_OPTION_STATE:
                        if (states.Count > 0)
                            states[states.Count - 1].Checked = parameter.Value;
                        break;
                }
            }

            return states.ToArray();
        }
    }
}
