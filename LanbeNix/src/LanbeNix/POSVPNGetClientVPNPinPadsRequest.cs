/*
 * Carries one VPN id and renders it as a request element holding a single vpn_id child, using an
 * empty string when no id is given.
 */
namespace LanbeNix
{
    public class POSVPNGetClientVPNPinPadsRequest
    {
        public string vpnid;

        public POSVPNGetClientVPNPinPadsRequest()
        {
            Clear();
        }

        public POSVPNGetClientVPNPinPadsRequest(string VPNId)
        {
            Clear();
            vpnid = VPNId;
        }

        public void Clear()
        {
            vpnid = "";
        }

        public string AsXML()
        {
            return HTTPLib.xml("request",
                HTTPLib.xml("vpn_id", vpnid, false),
                false);
        }
    }
}
