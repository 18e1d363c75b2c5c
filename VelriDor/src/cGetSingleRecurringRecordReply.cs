/*
 * Holds the reply to a single recurring record lookup: status strings, a count, one cTblRecurring
 * record, and SendData/RecvData strings. SetDataBlock looks for a closing tblRecurring tag and,
 * when found, deserializes the text up to it into the record and sets count to 1; otherwise count
 * becomes 0. Deserialize reads the status fields and count from a reply and then calls
 * SetDataBlock, so the count finally held depends on the datablock. Serialize writes the status
 * fields, count and the record's own XML under one element.
 */
using System;

namespace VelriDor
{
    // set up the reply data block back
    public class cGetSingleRecurringRecordReply
    {
        // constructor
        public cGetSingleRecurringRecordReply()
        {
            recurring = new cTblRecurring();
            Clear();
        }


        public cGetSingleRecurringRecordReply(string response, string responsecode, string description,
            string responseurl, cTblRecurring tblrecurring)
        {
            // Clear builds an empty cTblRecurring that is then replaced by the passed record;
            // count stays 0 here whatever the record holds.
            Clear();
            Response = response;
            ResponseCode = responsecode;
            Description = description;
            ResponseUrl = responseurl;
            recurring = tblrecurring;
        }

        // from data block constructor
        public cGetSingleRecurringRecordReply(string response, string responsecode, string description,
            string responseurl,
            string datablock)
        {
            recurring = new cTblRecurring();
            Clear();
            Response = response;
            ResponseCode = responsecode;
            Description = description;
            ResponseUrl = responseurl;
            SetDataBlock(datablock);
        }

        // clear
        public void Clear()
        {
            Response = "";
            ResponseCode = "";
            Description = "";
            ResponseUrl = "";
            // Clear assigns a new empty record rather than clearing the old one, so a record
            // handed out earlier keeps its data.
            recurring = new cTblRecurring();
            SendData = "";
            RecvData = "";
            count = 0;
        }


        // public variables

        // External Response – --- OK, ERROR or FAILED
        public string Response;

        // External Response Code ---
        public string ResponseCode;

        // External Response Description  (129/SXID – Site (XXXXX) Is Not Authorized To Access This GatewayID (XXX)
        public string Description;

        // External Response
        public string ResponseUrl;

	    // count
	    public int count;

        // recurring record
        public cTblRecurring recurring;


        // detailed information
        public string SendData;
        public string RecvData;

        // set the data block
        public void SetDataBlock(string xml)
        {
            if (xml.ToUpper().Contains("DATABLOCK")) xml = Utility.XMLExtract(xml, "datablock");
	        // Only the first record is used; 15 is the length of "</TBLRECURRING>", so the cut
	        // keeps the closing tag. Example:
	        // "<tblRecurring>r</tblRecurring><tblRecurring>s</tblRecurring>" sets count to 1 and
	        // deserializes only the first record.
	        if (xml.ToUpper().Contains("</TBLRECURRING>"))
	        {
				count = 1;
		        var txml = xml.Substring(0, xml.ToUpper().IndexOf("</TBLRECURRING>") + 15);
		        var tblRec = new cTblRecurring();
		        tblRec.Deserialize(txml);
		        recurring = tblRec;
	        }
	        else
	        {
				// With no closing tag the record is left as it was; after Clear that is the empty
				// record Clear created.
				count = 0;
			}
        }

        // describe
        public string Describe(string prefix = "")
        {
            var pkt = "";

			pkt += prefix + "response = " + Response + Environment.NewLine;
			pkt += prefix + "responsecode = " + ResponseCode + Environment.NewLine;
			pkt += prefix + "description = " + Description + Environment.NewLine;
			pkt += prefix + "responseurl = " + ResponseUrl + Environment.NewLine;
			// Count is listed before the record, and the record's lines follow under the
			// "recurring." prefix.
			pkt += prefix + "count = " + count + Environment.NewLine;

			var ipx = prefix + "recurring.";
		    pkt += recurring.Describe(ipx);

	        return pkt;
        }

        // serialize
        public string Serialize()
        {
            var data = "";
            // The record is serialized even when count is 0, so the datablock then carries the
            // empty record's XML.
            data += recurring.Serialize();

            return Utility.xml("recurring", Utility.xml("response", Response, true) +
                Utility.xml("responsecode", ResponseCode, true) +
                Utility.xml("description", Description, true) +
                Utility.xml("responseurl", ResponseUrl, true) +
				Utility.xml("count", count.ToString(), true) +
                Utility.xml("datablock", data, true), false);
        }

        // deserialize
        public void Deserialize(string xml)
        {
            Clear();
            Response = Utility.XMLExtract(xml, "response");
            ResponseCode = Utility.XMLExtract(xml, "responsecode");
            Description = Utility.XMLExtract(xml, "description");
            ResponseUrl = Utility.XMLExtract(xml, "responseurl");
			// This value does not survive: SetDataBlock sets count to 1 or 0 from the datablock
			// contents.
			count = Utility.XMLExtractI(xml, "count");
			var block = Utility.XMLExtract(xml, "datablock");
            SetDataBlock(block);
        }
    }
}
