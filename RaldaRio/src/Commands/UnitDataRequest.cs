/*
 * Builds the unit data request sent to the device. The request list stays empty. The response list
 * is given fourteen slots, one per unit data parameter id, each with no value set.
 */
using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    /// <summary>
    /// Reads the unit data; Connection keys each value by the text after "RES_" in its id.
    /// </summary>
    public class UnitDataRequest : Command
    {
        public UnitDataRequest() : base(MESSAGE_ID.M07_UNIT_DATA, true, CommandDirection.ToDevice)
        {
            // The order of this array is the order of the response slots.
            foreach (var id in new[] { PARAMETER_ID.P07_RES_MANUFACTURE, PARAMETER_ID.P07_RES_DEVICE, PARAMETER_ID.P07_RES_UNIT_SERIAL_NUMBER, PARAMETER_ID.P07_RES_MANUFACTURING_SERIAL_NUMBER,
                PARAMETER_ID.P07_RES_MOB_DEV_BATTERY_LEVEL, PARAMETER_ID.P07_RES_EMV_DC_KERNEL_TYPE, PARAMETER_ID.P07_RES_CLESS_INTERFACE_IS_SUPPORTED,
                PARAMETER_ID.P07_RES_CLESS_EXPRESSPAY_V2_KERNEL_TYPE, PARAMETER_ID.P07_RES_CLESS_EXPRESSPAY_V3_KERNEL_TYPE, PARAMETER_ID.P07_RES_CLESS_DISCOVER_KERNEL_TYPE,
                PARAMETER_ID.P07_RES_CLESS_INTERAC_KERNEL_TYPE, PARAMETER_ID.P07_RES_CLESS_PAYPASS_V3_KERNEL_TYPE, PARAMETER_ID.P07_RES_CLESS_PAYPASS_V3_APP_TYPE,
                PARAMETER_ID.P07_RES_CLESS_VISA_PAYWAVE_KERNEL_TYPE })
            {
                // Only the id is set; the Value stays unset here.
                ResponseParameterList.Add(new CommandParameter { ParameterId = id });
            }
        }
    }
}
