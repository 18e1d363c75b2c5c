/*
 * Holds a username and password. It serializes them via HTTPLib.xml as a request element that
 * wraps username and password child elements, in that order.
 */
namespace LanbeNix
{
    public class POSVPNGetClientVPNIDsRequest
    {
        public string username;
        public string password;

        public POSVPNGetClientVPNIDsRequest()
        {
            Clear();
        }

        public POSVPNGetClientVPNIDsRequest(string Username, string Password)
        {
            Clear();
            username = Username;
            password = Password;
        }

        /// <summary>
        /// Both constructors call this first, so the fields start as empty strings rather than
        /// null.
        /// </summary>
        public void Clear()
        {
            username = "";
            password = "";
        }

        public string AsXML()
        {
            return HTTPLib.xml("request",
                HTTPLib.xml("username", username, false) +
                HTTPLib.xml("password", password, false),
                false);
        }
    }
}
