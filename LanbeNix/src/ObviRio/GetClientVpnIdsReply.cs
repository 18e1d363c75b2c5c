/*
 * Holds a reply's response, response code, description and VpnBox entries, where the entries can
 * be filled by assigning a raw data block that ResponseParser parses.
 */
namespace ObviRio
{
    [System.Diagnostics.DebuggerDisplay("response: {response}; responsecode: {responsecode}; description: {description}")]
    public class GetClientVpnIdsReply
    {
        #region Declarations
        private string _response;
        private string _responseCode;
        private string _description;
        private VpnBox[] _vpnIds;
        #endregion

        #region Public Properties
        public string response
        {
            get { return _response; }
            set { _response = value; }
        }

        public string responsecode
        {
            get { return _responseCode; }
            set { _responseCode = value; }
        }

        public string description
        {
            get { return _description; }
            set { _description = value; }
        }

        public string DataBlock
        {
            // Reading always yields an empty string, because the raw block is not stored and only
            // its parsed result is kept.
            get { return string.Empty; }
            set
            {
                // Each assignment replaces any earlier VpnIds with what ResponseParser.ParseVpnIds
                // returns for the new block.
                VpnIds = ResponseParser.ParseVpnIds(value);
            }
        }

        public VpnBox[] VpnIds
        {
            get { return _vpnIds; }
            set { _vpnIds = value; }
        }
        #endregion
    }
}
