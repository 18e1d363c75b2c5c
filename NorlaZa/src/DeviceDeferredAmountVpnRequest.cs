/*
 * Adds a guid plus VPN username and password fields to the inherited deferred-amount request.
 */
namespace NorlaZa
{
    public class DeviceDeferredAmountVpnRequest : DeviceDeferredAmountRequest
    {
        public string guid { get; set; }
        public string vpn_username { get; set; }
        public string vpn_password { get; set; }
    }
}
