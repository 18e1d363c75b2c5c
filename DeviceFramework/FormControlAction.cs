namespace DeviceFramework
{
    /// <summary>
    /// What a FormProperty does to its control, sent as its ControlAction.
    /// </summary>
    public enum FormControlAction
    {
        SetPropValue,
        ClearTextboxText,
        AddTextboxText
    }
}
