/*
 * Holds a reply's status fields plus a list of VPN ids and a map from each id to its pinpads; the
 * constructor creates both collections before calling Clear.
 */
using System.Collections.Generic;

namespace LanbeNix
{
    #region External entities
    public class GetClientVPNIDsAndPinPadsReply
    {
        public string response;
        public string responsecode;
        public string description;
        public List<string> vpnids = null;
        public Dictionary<string, List<VPNPinpad>> vpnids_pinpads = null;

        #region Constructors

        public GetClientVPNIDsAndPinPadsReply()
        {
            vpnids = new List<string>();
            vpnids_pinpads = new Dictionary<string, List<VPNPinpad>>();
            Clear();
        }

        #endregion

        /// <summary>
        /// With the default false, response becomes "Unknown" and the other two strings become
        /// empty; the collections are emptied in every case, so they must already exist.
        /// </summary>
        public void Clear(bool keep_root_fields = false)
        {
            if (!keep_root_fields)
            {
                response = "Unknown";
                responsecode = "";
                description = "";
            }
            vpnids.Clear();
            vpnids_pinpads.Clear();
        }
    }

    #endregion
}
