/*
 * Carries the query for recurring check transactions: login fields (start gate ID, user name,
 * client ID, password, site ID) plus check ID, date-time and approved values, all kept as strings.
 * Serialize builds a string of the form name=value whose value is a request element with one child
 * per field. Deserialize resets the fields through Clear, then reads the same child names back.
 */
namespace VelriDor
{
    public class cGetRecurCheckTransRequest
    {
        public cGetRecurCheckTransRequest()
        {
            Clear();
        }

        public cGetRecurCheckTransRequest(string startGateId, string username, string clientId, string password,
            string siteId, string checkID, string date_Time, string aproved)
        {
            // Clear only resets the fields here; each of the eight is then overwritten from the
            // arguments.
            Clear();
            StartGateID = startGateId;
            UserName = username;
            ClientID = clientId;
            Password = password;
            SiteID = siteId;

            CheckID = checkID;
            Date_Time = date_Time;
            Approved = aproved;
        }

        // public variables
        public string StartGateID = "";
        public string UserName = "";
        public string ClientID = "";
        public string Password = "";
        public string SiteID = "";

        public string CheckID = "";
        public string Date_Time = "";
        public string Approved = "";

        public void Clear()
        {
            StartGateID = "";
            UserName = "";
            ClientID = "";
            Password = "";
            SiteID = "";

            CheckID = "";
            Date_Time = "";
            Approved = "";
        }


        public string Serialize()
        {
            // Fields are written in a fixed order under element names that Deserialize reads back,
            // so renaming one here needs the same change there. The result starts with
            // "XMLRecurTrans=", so it is not bare XML and Deserialize is not meant to take it
            // whole.
            return ("XMLRecurTrans=" + Utility.xml("request", Utility.xml("startgateid", StartGateID, true) +
                                                              Utility.xml("username", UserName, true) +
                                                              Utility.xml("clientid", ClientID, true) +
                                                              Utility.xml("password", Password, true) +
                                                              Utility.xml("siteid", SiteID, true) +
                                                              Utility.xml("checkid", CheckID, true) +
                                                              Utility.xml("datetime", Date_Time, true) +
                                                              Utility.xml("approved", Approved, true),
                false));
        }

        public void Deserialize(string xml)
        {
            // Clearing first means a call leaves no value from an earlier request behind unless
            // the XML supplies it again.
            Clear();
            StartGateID = Utility.XMLExtract(xml, "startgateid");
            UserName = Utility.XMLExtract(xml, "username");
            ClientID = Utility.XMLExtract(xml, "clientid");
            Password = Utility.XMLExtract(xml, "password");
            SiteID = Utility.XMLExtract(xml, "siteid");
            CheckID = Utility.XMLExtract(xml, "checkid");
            Date_Time = Utility.XMLExtract(xml, "datetime");
            Approved = Utility.XMLExtract(xml, "approved");
        }
    }
}
