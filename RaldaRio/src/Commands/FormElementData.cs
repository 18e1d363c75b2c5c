namespace RaldaRio.Commands
{
    /// <summary>
    /// One form element to show or update: its type, id and text.
    /// </summary>
    public class FormElementData
    {
        public FormElementType Type { get; private set; }

        public string Id { get; private set; }

        public string Value { get; private set; }

        public FormElementData(FormElementType type, string id, string value)
        {
            Type = type;
            Id = id;
            Value = value;
        }
    }

    /// <summary>
    /// Shows ("1") or hides ("0") a form element.
    /// </summary>
    public class FormElementVisibility : FormElementData
    {
        public FormElementVisibility(FormElementType type, string id, bool visible) : base(type, id, visible ? "1" : "0")
        {
        }
    }

    /// <summary>
    /// The state a form's check box starts in.
    /// </summary>
    public class FormCheckBoxState
    {
        public string Id { get; private set; }

        public bool Checked { get; private set; }

        public FormCheckBoxState(string id, bool isChecked)
        {
            Id = id;
            Checked = isChecked;
        }
    }
}
