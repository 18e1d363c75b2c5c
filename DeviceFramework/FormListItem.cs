/*
 * Holds one list entry of a form: a control id, an index and text, each set once in the
 * constructor and read-only afterwards.
 */
namespace DeviceFramework
{
    using System.Diagnostics;

    [DebuggerDisplay("ControlId: '{ControlId,nq}'; Index: '{Index,nq}'; Text: '{Text,nq}'")]
    public class FormListItem
    {
        public string ControlId { get; private set; }

        public string Index { get; private set; }

        public string Text { get; private set; }

        /// <summary>
        /// Nothing is validated, and the index is kept as a string.
        /// </summary>
        public FormListItem(string controlId, string index, string text)
        {
            ControlId = controlId;
            Index = index;
            Text = text;
        }
    }
}
