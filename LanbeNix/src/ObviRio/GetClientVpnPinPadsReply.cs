using System.Linq;

namespace ObviRio
{
    /// <summary> The Reply from the function in the client VPN pin pads web service </summary> 
    [System.Diagnostics.DebuggerDisplay("response: {response}; responsecode: {responsecode}; description: {description}")]  
    public class GetClientVpnPinPadsReply
    {
        /// <summary>
        /// The status fields hold the service text as set, and this class draws no success or
        /// failure from them.
        /// </summary>
        private string _response;
        private string _responsecode;
        private string _description;

        /// <summary>
        /// This array stays null until DataBlock or VpnPinPads is assigned, so callers must allow
        /// for null as well as for an empty array.
        /// </summary>
        private VpnPinPad[] _VpnPinPads;

        /// <summary> response </summary> 
        public string response { get { return _response; } set { _response = value; } }

        /// <summary> responsecode </summary> 
        public string responsecode { get { return _responsecode; } set { _responsecode = value; } }

        /// <summary> description </summary> 
        public string description { get { return _description; } set { _description = value; } }

        /// <summary> DataBlock </summary> 
        public string DataBlock { get { return string.Empty; } set { VpnPinPads = ResponseParser.ParseVpnPinPads(value); } }

        /// <summary> VpnPinPads </summary> 
        public VpnPinPad[] VpnPinPads { get { return _VpnPinPads; } set { _VpnPinPads = value; } }
    }
}
