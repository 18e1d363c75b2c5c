/*
 * Builds one form-element update request from three parallel arrays, adding a type, an id and a
 * text parameter for each index.
 */
using System;
using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    public class UpdateFormElement : Command
    {
        public UpdateFormElement(FormElementType[] formElementType, string[] elementId, string[] elementData) : base(MESSAGE_ID.M70_UPDATE_FORM_ELEMENT, direction: CommandDirection.ToDevice)
        {
            RequestParameterList = new List<CommandParameter>();
            // The loop length comes from formElementType, so elementId and elementData need at
            // least as many entries. An empty type array leaves the list empty.
            for (int x = 0; x < formElementType.Length; x += 1)
            {
                // Each type is cast to a char and sent as a one-character string, so an enum value
                // of 66 goes out as "B".
                RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P313_ND_UPDATE_ELEM_FORMELEM, Value = new String((Char) formElementType[x], 1) });
                RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P314_ND_UPDATE_ELEM_ID, Value = elementId[x] });
                RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P315_ND_UPDATE_ELEM_STRING, Value = elementData[x] });
            }
        }
    }
}
