namespace DeviceFramework.Data
{
    /// <summary>
    /// Handler of the CountChanged event.
    /// </summary>
    /// <param name="sender">Event sender object.</param>
    /// <param name="changedEventArgs">Event arguments object.</param>
    public delegate void CountChangedHandler(object sender, CountChangedEventArgs changedEventArgs);
}
