/*
 * Carries the query for one recurring record: a start recurring ID plus login fields (user name,
 * client ID, password, site ID). Serialize produces "XMLRecurGet=" followed by a request element
 * with those five children, and Deserialize reads the same names back after Clear.
 */
namespace VelriDor
{
    public class cGetSingleRecurringRecordRequest
    {
        public cGetSingleRecurringRecordRequest()
        {
            Clear();
        }

        public cGetSingleRecurringRecordRequest(string startRecurId, string username, string clientId, string password, string siteId)
        {
            // Clear resets all five fields before they are set from the arguments.
            Clear();
            StartRecurID = startRecurId;
            UserName = username;
            ClientID = clientId;
            Password = password;
            SiteID = siteId;
        }

        // public variables
        public string StartRecurID = "";
        public string UserName = "";
        public string ClientID = "";
        public string Password = "";
        public string SiteID = "";

        public void Clear()
        {
            StartRecurID = "";
            UserName = "";
            ClientID = "";
            Password = "";
            SiteID = "";
        }


        public string Serialize()
        {
            // This uses the same "XMLRecurGet=" prefix and request element as
            // cGetRecurringRequest, but sends only the ID and login fields and no filters or
            // record limit.
            return ("XMLRecurGet=" + Utility.xml("request", Utility.xml("startrecurid", StartRecurID, true) +
                                                             Utility.xml("username", UserName, true) +
                                                             Utility.xml("clientid", ClientID, true) +
                                                             Utility.xml("password", Password, true) +
                                                             Utility.xml("siteid", SiteID, true),
                false));
        }

        public void Deserialize(string xml)
        {
            // All five fields are emptied first and then read back from the XML by their
            // lower-case element names.
            Clear();
            StartRecurID = Utility.XMLExtract(xml, "startrecurid");
            UserName = Utility.XMLExtract(xml, "username");
            ClientID = Utility.XMLExtract(xml, "clientid");
            Password = Utility.XMLExtract(xml, "password");
            SiteID = Utility.XMLExtract(xml, "siteid");
        }
    }
}
