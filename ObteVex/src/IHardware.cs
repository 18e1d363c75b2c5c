namespace ObteVex {
/// <summary>
/// Settings a host supplies before connecting; the hardware object passes the URLs on to the device
/// driver at connect time and before each transaction.
/// </summary>
public partial interface IHardware
{
    /// <summary>
    /// Gets or sets a value indicating whether debug will create logs.
    /// </summary>
    /// <value><c>true</c> if debug logging is turned on; otherwise, <c>false</c>.</value>
    bool Debug { get; set; }

    /// <summary>
    /// Gets or sets the Trans URL.
    /// </summary>
    /// <value>String Path.</value>
    string TransUrl { get; set; }

    /// <summary>
    /// Gets or sets the Stats URL.
    /// </summary>
    /// <value>String Path.</value>
    string StatsUrl { get; set; }
    
    /// <summary>
    /// Gets or sets the web proxy information.
    /// </summary>
    /// <value>The proxy.</value>
    System.Net.IWebProxy WebProxy { get; set; }

    /// <summary>
    /// Gets or sets whether to use/set preconfigured Proxy
    /// </summary>
    bool UsePreConfigProxy { get; set; }
}

} // namespace ObteVex
