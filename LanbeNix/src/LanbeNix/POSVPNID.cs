/*
 * Reads one VPN entry from XML into a client name, an alias and an alive flag, clearing first so a
 * reused instance keeps no earlier values.
 */
namespace LanbeNix
{
    public class POSVPNID
    {
        public string vpnclientcn;
        public string alias;
        public bool alive;

        public POSVPNID()
        {
            Clear();
        }

        public POSVPNID(string xml)
        {
            Clear();
            FromXML(xml);
        }

        public void Clear()
        {
            vpnclientcn = "";
            alias = "";
            alive = false;
        }

        public void FromXML(string xml)
        {
            Clear();

            vpnclientcn = HTTPLib.XMLExtract(xml, "vpnclientcn", "");
            alias = HTTPLib.XMLExtract(xml, "alias", "");
            // A blank or whitespace alias falls back to vpnclientcn.
            if (string.IsNullOrWhiteSpace(alias))
                alias = vpnclientcn;
            // Only the exact text "1" gives true; the "0" default or any other text gives false.
            alive = HTTPLib.XMLExtract(xml, "alive", "0") == "1";
        }
    }
}
