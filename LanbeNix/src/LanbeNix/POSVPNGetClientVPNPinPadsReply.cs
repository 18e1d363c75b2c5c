/*
 * Holds a pinpad lookup reply: three status fields and a list of pinpads read from XML. FromXML
 * reads each status tag, passing that field's current value as the third argument to XMLExtract,
 * then scans numbered VPNPinPad elements inside the datablock and keeps only pinpads whose Valid
 * check passes.
 */
using System;
using System.Collections.Generic;

namespace LanbeNix
{
    #region External entities

    public class POSVPNGetClientVPNPinPadsReply
    {
        public string response;
        public string responsecode;
        public string description;
        public List<VPNPinpad> Pinpads = null;

        #region Constructors

        public POSVPNGetClientVPNPinPadsReply()
        {
            Pinpads = new List<VPNPinpad>();
            Clear();
        }

        public POSVPNGetClientVPNPinPadsReply(string xml)
        {
            Pinpads = new List<VPNPinpad>();
            FromXML(xml);
        }

        #endregion

        #region Object methods

        public void Clear(bool keep_root_fields = false)
        {
            if (!keep_root_fields) {
                response = "";
                responsecode = "";
                description = "";
            }

            Pinpads.Clear();
        }

        public void FromXML(string xml)
        {
            // Clear(true) empties only the pinpad list, so calling FromXML again does not pile up
            // pinpads; when reached from the XML constructor the status fields are still null at
            // this point.
            Clear(true);
            response = HTTPLib.XMLExtract(xml, "response", response);
            responsecode = HTTPLib.XMLExtract(xml, "responsecode", responsecode);
            description = HTTPLib.XMLExtract(xml, "description", description);
            string data_block = HTTPLib.XMLExtract(xml, "datablock", "");

            // Tags are probed as VPNPinPad1 through VPNPinPad99, and a missing number does not
            // stop the loop, so gaps are skipped; a tag numbered 100 or above is never read.
            for (int r1 = 1; r1 < 100; r1++)
            {
                string x = HTTPLib.XMLExtract(data_block, "VPNPinPad" + r1.ToString(), "");
                if (!String.IsNullOrEmpty(x))
                {
                    VPNPinpad pinpad = new VPNPinpad(x);
                    if (pinpad.Valid())
                    {
                        Pinpads.Add(pinpad);
                    }
                }

            }

        }

        #endregion
    }
    #endregion
}
