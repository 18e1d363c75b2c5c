namespace ObviRio
{
    /// <summary> Maps to the function in the client VPN pin pads web service </summary> 
    [System.Diagnostics.DebuggerDisplay("vpn_id: {vpn_id}")]  
    public class GetClientVpnPinPadsRequest
    {
        /// <summary>
        /// The connection id is sent as text exactly as set, with no check or trimming, so null or
        /// empty reaches the service unchanged.
        /// </summary>
        private string _vpn_id;

        /// <summary> vpn_id </summary> 
        public string vpn_id { get { return _vpn_id; } set { _vpn_id = value; } }
    }
}
