/*
 * Carries the query for recurring card transactions: login fields, a card ID, a date-time and an
 * approved value, all strings. Serialize produces "XMLRecurTrans=" followed by a request element
 * holding those eight values, and Deserialize reads the same element names back after calling
 * Clear.
 */
namespace VelriDor
{
    public class cGetRecurTransRequest
    {
        public cGetRecurTransRequest()
        {
            Clear();
        }

        public cGetRecurTransRequest(string startGateId, string username, string clientId, string password,
            string siteId, string cardID, string date_Time, string aproved)
        {
            // Clear runs before the arguments are copied, and all eight fields are then set from
            // them.
            Clear();
            StartGateID = startGateId;
            UserName = username;
            ClientID = clientId;
            Password = password;
            SiteID = siteId;

            CardID = cardID;
            Date_Time = date_Time;
            Approved = aproved;
        }

        // public variables
        public string StartGateID = "";
        public string UserName = "";
        public string ClientID = "";
        public string Password = "";
        public string SiteID = "";
        public string CardID = "";
        public string Date_Time = "";
        public string Approved = "";

        public void Clear()
        {
            StartGateID = "";
            ClientID = "";
            Password = "";
            SiteID = "";
            CardID = "";
            Date_Time = "";
            Approved = "";
        }


        public string Serialize()
        {
            // Element names and order here must match the names Deserialize extracts; the
            // "XMLRecurTrans=" prefix makes the whole result a name=value pair rather than plain
            // XML.
            return ("XMLRecurTrans=" + Utility.xml("request", Utility.xml("startgateid", StartGateID, true) +
                                                              Utility.xml("username", UserName, true) +
                                                              Utility.xml("clientid", ClientID, true) +
                                                              Utility.xml("password", Password, true) +
                                                              Utility.xml("siteid", SiteID, true) +
                                                              Utility.xml("cardid", CardID, true) +
                                                              Utility.xml("datetime", Date_Time, true) +
                                                              Utility.xml("approved", Approved, true),
                false));
        }

        public void Deserialize(string xml)
        {
            // Each field is read by its lower-case element name from anywhere in the given text.
            Clear();
            StartGateID = Utility.XMLExtract(xml, "startgateid");
            UserName = Utility.XMLExtract(xml, "username");
            ClientID = Utility.XMLExtract(xml, "clientid");
            Password = Utility.XMLExtract(xml, "password");
            SiteID = Utility.XMLExtract(xml, "siteid");
            CardID = Utility.XMLExtract(xml, "cardid");
            Date_Time = Utility.XMLExtract(xml, "datetime");
            Approved = Utility.XMLExtract(xml, "approved");
        }
    }
}
