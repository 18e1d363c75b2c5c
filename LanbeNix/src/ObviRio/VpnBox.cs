namespace ObviRio
{
    /// <summary> One VPN box of the client, as listed by GetClientVPNIDs </summary>
    [System.Diagnostics.DebuggerDisplay("vpnclientcn: {vpnclientcn}; alias: {alias}; alive: {alive}")]
    public class VpnBox
    {
        public string vpnclientcn { get; set; }
        public string alias { get; set; }
        public string alive { get; set; }
    }
}
