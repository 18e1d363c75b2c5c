namespace PrilaRo.DeviceFramework.CommonTypes
{
    /// <summary>
    /// Event handler declaration for EvaluateResponse
    /// </summary>
    /// <param name="sender">The sender object</param>
    /// <param name="e">The event args</param>
    public delegate void EvaluateResponseEventHandler(object sender, EvaluateResponseEventArgs e);
}
