/*
 * Holds the reply to a recurring check-transaction lookup: four status strings, a list of
 * transaction records, and SendData/RecvData strings that are only set by Clear here. Each
 * constructor allocates the list before calling Clear, because Clear empties that list and would
 * throw on a null one. Deserialize reads the status fields from a reply and passes the datablock
 * content to SetDataBlock, which cuts it into one cTblRecurringCheckTransaction per closing
 * tblRecurTrans tag. Serialize nests each record's own Serialize output inside a datablock
 * element.
 */
using System;
using System.Collections.Generic;

namespace VelriDor
{
    // set up the reply data block back
    public class cGetRecurCheckTransReply
    {
        // constructor
        public cGetRecurCheckTransReply()
        {
            TblRecurringCheckTransactions = new List<cTblRecurringCheckTransaction>();
            Clear();
        }

        public cGetRecurCheckTransReply(string response, string responsecode, string description, string responseurl, List<cTblRecurringCheckTransaction> tblRecurringCheckTransactions)
        {
            TblRecurringCheckTransactions = new List<cTblRecurringCheckTransaction>();
            Clear();
            Response = response;
            ResponseCode = responsecode;
            Description = description;
            ResponseUrl = responseurl;
            // The loop copies the caller's items into this object's own list, so later adds or
            // removes on the caller's list do not show here; a null list throws when the loop
            // starts.
            TblRecurringCheckTransactions.Clear();
            foreach (var rec in tblRecurringCheckTransactions)
            {
                TblRecurringCheckTransactions.Add(rec);
            }
        }

        // from data block constructor
        public cGetRecurCheckTransReply(string response, string responsecode, string description, string responseurl,
            string datablock)
        {
            TblRecurringCheckTransactions = new List<cTblRecurringCheckTransaction>();
            Clear();
            Response = response;
            ResponseCode = responsecode;
            Description = description;
            ResponseUrl = responseurl;
            // The datablock argument may be the bare records or still wrapped in its datablock
            // element, since SetDataBlock accepts both.
            SetDataBlock(datablock);
        }

        // clear
        public void Clear()
        {
            Response = "";
            ResponseCode = "";
            Description = "";
            ResponseUrl = "";
            TblRecurringCheckTransactions.Clear();
            SendData = "";
            RecvData = "";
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

        public List<cTblRecurringCheckTransaction> TblRecurringCheckTransactions;


        // detailed information
        public string SendData;
        public string RecvData;

        // set the data block
        public void SetDataBlock(string xml)
        {
            // The test is case-insensitive: if the text still carries a datablock element, only
            // its content is kept. A null xml throws here.
            if (xml.ToUpper().Contains("DATABLOCK"))
            {
                xml = Utility.XMLExtract(xml, "datablock");
            }

            // Each pass cuts off one record up to the next closing tag, found case-insensitively;
            // 16 is the length of "</TBLRECURTRANS>", so the cut keeps the tag. Example:
            // "<tblRecurTrans>a</tblRecurTrans><tblRecurTrans>b</tblRecurTrans>" yields two
            // records, and any text after the last closing tag is dropped. Records are appended,
            // so a fresh list needs Clear first.
            while (xml.ToUpper().Contains("</TBLRECURTRANS>"))
            {
                var txml = xml.Substring(0, xml.ToUpper().IndexOf("</TBLRECURTRANS>") + 16);
                var tblrec = new cTblRecurringCheckTransaction();
                tblrec.Deserialize(txml);
                TblRecurringCheckTransactions.Add(tblrec);
                xml = xml.Substring(xml.ToUpper().IndexOf("</TBLRECURTRANS>") + 16);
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

            var count = 0;

            foreach (var item in TblRecurringCheckTransactions)
            {
                // The caller's prefix is followed by a zero-based index, so with an empty prefix
                // the first record's lines start with ".TblRecurringCheckTransactions[0].".
                var ipx = prefix + ".TblRecurringCheckTransactions[" + count++ + "].";
                pkt += item.Describe(ipx);
            }

            return pkt;
        }

        // serialize
        public string Serialize()
        {
            var data = "";
            foreach (var item in TblRecurringCheckTransactions)
            {
                data += item.Serialize();
            }

            // The joined record text becomes the datablock content, which is the element
            // Deserialize extracts and feeds back to SetDataBlock.
            return Utility.xml("tblRecurTrans", Utility.xml("response", Response, true) +
                Utility.xml("responsecode", ResponseCode, true) +
                Utility.xml("description", Description, true) +
                Utility.xml("responseurl", ResponseUrl, true) +
                Utility.xml("datablock", data, true), false);
        }

        // deserialize
        public void Deserialize(string xml)
        {
            // Clear must run first because SetDataBlock only appends to the list.
            Clear();
            Response = Utility.XMLExtract(xml, "response");
            ResponseCode = Utility.XMLExtract(xml, "responsecode");
            Description = Utility.XMLExtract(xml, "description");
            ResponseUrl = Utility.XMLExtract(xml, "responseurl");
            var block = Utility.XMLExtract(xml, "datablock");
            SetDataBlock(block);
        }
    }
}
