using System;
using System.Collections.Generic;

namespace LanbeNix
{
    /// <summary>
    /// Encapsulates the results of a ProcessTransactionAsync call to POSVPN Web API.
    /// </summary>
    public class POSVPNProcessTransactionAsyncReply
    {
        /// <summary>
        /// SUCCESS, ERROR, or WARNING.
        /// </summary>
        public string response;

        ///<summary>
        /// 0 if response = SUCCESS, Error Code if response = ERROR (see error code list for details) 0 if response = WARNING, indicates some extra information may be available.
        ///Some possible values - GUID is empty 8 15 REQUEST SETTINGS ERROR A data validation error occurred when passing  the request, ex: GUID is not a valid GUID
        ///</summary>
        public string responsecode;

        ///<summary>
        ///Reply Description, Test, or Transaction Specific Data that was sent, ex: Exact Cash Reply
        ///Usually Contains:- 	
        ///1: 7 or 11 CHAR Ticket Number.
        ///2: 1 or 4 Digit Merchant Type
        ///3: Full Receipt
        ///</summary>
        public string description;

        /// <summary>
        /// Guid for the queued transaction, used for status polling and cancellation.
        /// </summary>
        public string guid;
    }

    /// <summary>
    /// Encapsulates the results of a GetClientVPNIDs call to POSVPN Web API.
    /// </summary>
    public class POSVPNGetClientVPNIDsReply
    {
        /// <summary>
        /// SUCCESS, ERROR, or WARNING
        /// </summary>
        public string response;

        ///<summary>
        /// 0 if response = SUCCESS, Error Code if response = ERROR (see error code list for details) 0 if response = WARNING, indicates some extra information may be available.
        ///Some possible values - GUID is empty 8 15 REQUEST SETTINGS ERROR A data validation error occurred when passing  the request, ex: GUID is not a valid GUID
        ///</summary>
        public string responsecode;

        ///<summary>
        ///Reply Description, Test, or Transaction Specific Data that was sent, ex: Exact Cash Reply
        ///Usually Contains:- 	
        ///1: 7 or 11 CHAR Ticket Number.
        ///2: 1 or 4 Digit Merchant Type
        ///3: Full Receipt
        ///</summary>
        public string description;

        ///<summary>
        /// This is a datablock of POSVPN ID objects.
        ///<datablock><VPN1>8e1b460c-cd3c-43f1-9104-a6b387fc4df8</VPN1><VPN2>cc5ccac1-7cee-4a7a-8373-872ce5416d5b</VPN2></datablock>
        /// </summary>

        public List<POSVPNID> VPNIDs = null;

        /// <summary>
        /// Creates the list before Clear, since Clear calls VPNIDs.Clear() and would throw on a
        /// null list.
        /// </summary>
        public POSVPNGetClientVPNIDsReply()
        {
            VPNIDs = new List<POSVPNID>();
            Clear();
        }

        /// <summary>
        /// Creates the list before FromXML, which calls Clear(true) and then adds items.
        /// </summary>
        public POSVPNGetClientVPNIDsReply(string xml)
        {
            VPNIDs = new List<POSVPNID>();
            FromXML(xml);
        }

        /// <summary>
        /// With keep_root_fields true, response, responsecode and description stay as they are and
        /// only the ID list is emptied.
        /// </summary>
        public void Clear(bool keep_root_fields = false)
        {
            if (!keep_root_fields)
            {
                response = "";
                responsecode = "";
                description = "";
            }
            VPNIDs.Clear();
        }

        /// <summary>
        /// Calling this again replaces the ID list, but each root field is re-extracted with its
        /// current value as the default. A tag missing from the new XML therefore keeps the old
        /// value.
        /// </summary>
        public void FromXML(string xml)
        {
            // Keeps the root fields so they can serve as defaults for the extraction below.
            Clear(true);

            //Outer Xml
            response = HTTPLib.XMLExtract(xml, "response", response);
            responsecode = HTTPLib.XMLExtract(xml, "responsecode", responsecode);
            description = HTTPLib.XMLExtract(xml, "description", description);

			//Inner Xml
			string s2 = HTTPLib.XMLExtract(xml, "datablock", "");

            // Scans VPN1 to VPN99, 99 tags in all, without stopping at a gap. If VPN2 is missing,
            // VPN3 is still read. Anything from VPN100 upward is ignored.
            for (int i = 1; i < 100; i++)
            {
                string one = HTTPLib.XMLExtract(s2, "VPN" + i.ToString(), "");
                // Missing or empty tags are skipped rather than added as blank IDs.
                if (!string.IsNullOrEmpty(one))
                {
                    POSVPNID vv = new POSVPNID(one);
                    // IDs whose vpnclientcn comes out null or whitespace after parsing are
                    // dropped, so the list can be shorter than the number of tags found.
                    if (!string.IsNullOrWhiteSpace(vv.vpnclientcn))
                    {
                        VPNIDs.Add(vv);
                    }
                }
            }
        }
    }
}
