namespace LanbeNix
{
    /// <summary>
    /// One PIN pad of a VPN, read from the inner XML of a VPNPinPadN element.
    /// </summary>
    public class VPNPinpad : ObviRio.VpnPinPad
    {
        public VPNPinpad(string xml)
        {
            foreach (var property in typeof(ObviRio.VpnPinPad).GetProperties())
            {
                property.SetValue(this, HTTPLib.XMLExtract(xml, property.Name, ""));
            }
        }

        /// <summary>
        /// A pad without an id cannot be addressed.
        /// </summary>
        public bool Valid()
        {
            return !string.IsNullOrWhiteSpace(id);
        }
    }
}
