/*
 * Carries the query for recurring billing records: login fields, card and rebill filters, an
 * active flag, a recurring date range, an approved-fired value, a record limit and an expiry date
 * range. Serialize wraps them as "XMLRecurGet=" plus a request element; an active value of "ALL"
 * leaves the active element out altogether. Deserialize resets through Clear and then reads each
 * element back, the record limit as an integer.
 */
namespace VelriDor
{
    public class cGetRecurringRequest
    {
        public cGetRecurringRequest()
        {
            Clear();
        }

        public cGetRecurringRequest(string startRecurId, string username, string clientId, string password,
            string siteId, string first4Digits, string rebillDay, string active, string startrecurdate,
            string endrecurdate, string approvedfired, int maxrecords = 50, string expdatestart = "",
            string expdateend = "")
        {
            // Clear sets MaxRecords to 50 before the arguments are copied; maxrecords itself
            // defaults to 50, so callers that omit it get 50 either way.
            Clear();
            StartRecurID = startRecurId;
            UserName = username;
            ClientID = clientId;
            Password = password;
            SiteID = siteId;
            First4Digits = first4Digits;
            RebillDay = rebillDay;
            Active = active;

            MaxRecords = maxrecords;
            ExpDateStart = expdatestart;
            ExpDateEnd = expdateend;
            StartRecurDate = startrecurdate;
            EndRecurDate = endrecurdate;
            ApprovedFired = approvedfired;
        }

        // public variables
        public string StartRecurID = "";
        public string UserName = "";
        public string ClientID = "";
        public string Password = "";
        public string SiteID = "";
        public string First4Digits = "";
        public string RebillDay = "";
        public string Active = "";

        /// <summary>
        /// Every constructor calls Clear, which sets 50, so a new object starts at 50 and this 250
        /// is never seen after construction.
        /// </summary>
        public int MaxRecords = 250;
        public string ExpDateStart = "";
        public string ExpDateEnd = "";
        public string StartRecurDate = "";
        public string EndRecurDate = "";
        public string ApprovedFired = "";


        public void Clear()
        {
            StartRecurID = "";
            UserName = "";
            ClientID = "";
            Password = "";
            SiteID = "";
            First4Digits = "";
            RebillDay = "";
            Active = "";

            // Clear restores a limit of 50 rather than zero, so a cleared request still asks for
            // up to 50 records.
            MaxRecords = 50;
            ExpDateStart = "";
            ExpDateEnd = "";
            StartRecurDate = "";
            EndRecurDate = "";
            ApprovedFired = "";
        }


        public string Serialize()
        {
            // Active is compared upper-cased, so "all", "All" and "ALL" each drop the active
            // element; any other value, empty included, is sent. MaxRecords is written with
            // ToString, so 50 becomes "50". A null Active throws at the ToUpper call.
            return ("XMLRecurGet=" +
                    Utility.xml("request", Utility.xml("startrecurid", StartRecurID, true) +
                                           Utility.xml("username", UserName, true) +
                                           Utility.xml("clientid", ClientID, true) +
                                           Utility.xml("password", Password, true) +
                                           Utility.xml("siteid", SiteID, true) +
                                           Utility.xml("first4digits", First4Digits, true) +
                                           Utility.xml("rebillday", RebillDay, true) +
                                           (Active.ToUpper() == "ALL" ? "" : Utility.xml("active", Active, true)) +

                                           Utility.xml("startrecurdate", StartRecurDate, true) +
                                           Utility.xml("endrecurdate", EndRecurDate, true) +
                                           Utility.xml("approvedfired", ApprovedFired, true) +

                                           Utility.xml("maxrecords", MaxRecords.ToString(), true) +
                                           Utility.xml("expdatestart", ExpDateStart, true) +
                                           Utility.xml("expdateend", ExpDateEnd, true)
                        , false));
        }

        public void Deserialize(string xml)
        {
            // After Clear the limit is 50, but the next steps overwrite every field, the limit
            // included, from the XML.
            Clear();
            StartRecurID = Utility.XMLExtract(xml, "startrecurid");
            UserName = Utility.XMLExtract(xml, "username");
            ClientID = Utility.XMLExtract(xml, "clientid");
            Password = Utility.XMLExtract(xml, "password");
            SiteID = Utility.XMLExtract(xml, "siteid");
            First4Digits = Utility.XMLExtract(xml, "first4digits");
            RebillDay = Utility.XMLExtract(xml, "rebillday");
            Active = Utility.XMLExtract(xml, "active");

            StartRecurDate = Utility.XMLExtract(xml, "startrecurdate");
            EndRecurDate = Utility.XMLExtract(xml, "endrecurdate");
            ApprovedFired = Utility.XMLExtract(xml, "approvedfired");


            // The limit comes from XMLExtractI as an integer, replacing the 50 that Clear set.
            MaxRecords = Utility.XMLExtractI(xml, "maxrecords");
            ExpDateStart = Utility.XMLExtract(xml, "expdatestart");
            ExpDateEnd = Utility.XMLExtract(xml, "expdateend");
        }
    }
}
