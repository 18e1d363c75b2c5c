using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    /// <summary>
    /// Shows a form with its elements (type, id, text) and check box states; the device answers
    /// when a key or button ends it, with the exit type, the key and the option states.
    /// </summary>
    public class FormEntryRequest : Command
    {
        private const int MaxOptions = 10;

        public FormEntryRequest(string formName, string promptId, string text)
            : this(formName, new[] { new FormElementData(FormElementType.TextField, promptId, text) }, null)
        {
        }

        public FormEntryRequest(string formName, IEnumerable<FormElementData> elements, IEnumerable<FormCheckBoxState> checkBoxes) : base(MESSAGE_ID.MSG_SERVICE, false, CommandDirection.ToDevice)
        {
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P24_REQ_FORM_NAME, Value = formName });
            foreach (var element in elements)
            {
                RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P313_ND_UPDATE_ELEM_FORMELEM, Value = new string((char)element.Type, 1) });
                RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P314_ND_UPDATE_ELEM_ID, Value = element.Id });
                RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P315_ND_UPDATE_ELEM_STRING, Value = element.Value });
            }
            foreach (var checkBox in checkBoxes ?? new FormCheckBoxState[0])
            {
                RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.ACTION_OPTION_INDEX, Value = checkBox.Id });
                RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.ACTION_OPTION_STATE, Value = checkBox.Checked ? "1" : "0" });
            }
        }

        public FormEntryRequest() : base(MESSAGE_ID.MSG_SERVICE, false, CommandDirection.FromDevice)
        {
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.PID_FORM_ENTRY_EXIT_TYPE });
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.PID_FORM_ENTRY_EXIT_CHAR });
            // One index and state per option the form holds; unused ones come back empty.
            for (int i = 0; i < MaxOptions; i++)
            {
                ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.ACTION_OPTION_INDEX });
                ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.ACTION_OPTION_STATE });
            }
        }
    }
}
