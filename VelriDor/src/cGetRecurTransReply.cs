/*
 * Holds the reply to a recurring transaction lookup: status strings, a list of
 * cTblRecurringTransaction records, and SendData/RecvData strings. The list is created in every
 * constructor before Clear, since Clear empties it. Reply XML goes through Deserialize, which
 * pulls the four status fields and hands the datablock content to SetDataBlock; that splits the
 * content at each closing tblRecurTrans tag and deserializes one record per piece. Serialize
 * writes the status fields and the records' own serialized text back under one element.
 */
using System;
using System.Collections.Generic;

namespace VelriDor
{
    // set up the reply date block back
    public class cGetRecurTransReply
    {
        #region public methods

        // constructor
        public cGetRecurTransReply()
        {
            TblRecurringTransactions = new List<cTblRecurringTransaction>();
            Clear();
        }

        public cGetRecurTransReply(string response, string responsecode, string description, string responseurl,
            List<cTblRecurringTransaction> tblRecurringTransactions)
        {
            TblRecurringTransactions = new List<cTblRecurringTransaction>();
            Clear();
            Response = response;
            ResponseCode = responsecode;
            Description = description;
            ResponseUrl = responseurl;
            // The list is a new one holding the caller's items, so later changes to the caller's
            // list itself do not reach it; passing null throws in the loop.
            TblRecurringTransactions.Clear();
            foreach (var rec in tblRecurringTransactions)
                TblRecurringTransactions.Add(rec);
        }

        // from data block constructor
        public cGetRecurTransReply(string response, string responsecode, string description, string responseurl,
            string datablock)
        {
            TblRecurringTransactions = new List<cTblRecurringTransaction>();
            Clear();
            Response = response;
            ResponseCode = responsecode;
            Description = description;
            ResponseUrl = responseurl;
            // SetDataBlock appends to the list that Clear just emptied, so the result holds only
            // records from this datablock.
            SetDataBlock(datablock);
        }

        // clear
        public void Clear()
        {
            Response = "";
            ResponseCode = "";
            Description = "";
            ResponseUrl = "";
            TblRecurringTransactions.Clear();
            SendData = "";
            RecvData = "";
        }

        // set the data block
        public void SetDataBlock(string xml)
        {
            // Unwraps a surrounding datablock element when one is present, matched without regard
            // to case; otherwise the text is split as given.
            if (xml.ToUpper().Contains("DATABLOCK")) xml = Utility.XMLExtract(xml, "datablock");
            // Every pass removes one record and its closing tag (16 characters) from the front of
            // the text. For "<tblRecurTrans>x</tblRecurTrans>tail" one record is built and "tail"
            // is left over; the loop then ends and the tail is ignored. Empty text gives no
            // records.
            while (xml.ToUpper().Contains("</TBLRECURTRANS>"))
            {
                var txml = xml.Substring(0, xml.ToUpper().IndexOf("</TBLRECURTRANS>") + 16);
                var tblrec = new cTblRecurringTransaction();
                tblrec.Deserialize(txml);
                TblRecurringTransactions.Add(tblrec);
                xml = xml.Substring(xml.ToUpper().IndexOf("</TBLRECURTRANS>") + 16);
            }
        }
        #endregion

        #region public variables
        // External Response – --- OK, ERROR or FAILED
        public string Response;

        // External Response Code ---
        public string ResponseCode;

        // External Response Description  (129/SXID – Site (XXXXX) Is Not Authorized To Access This GatewayID (XXX)
        public string Description;

        // External Response
        public string ResponseUrl;

        public List<cTblRecurringTransaction> TblRecurringTransactions;


        // detailed information
        public string SendData;
        public string RecvData;
        #endregion

        // public methods

        // describe
        public string Describe(string prefix = "")
        {
            var pkt = "";

            pkt += prefix + "response = " + Response + Environment.NewLine;
            pkt += prefix + "responsecode = " + ResponseCode + Environment.NewLine;
            pkt += prefix + "description = " + Description + Environment.NewLine;
            pkt += prefix + "responseurl = " + ResponseUrl + Environment.NewLine;

            var count = 0;

            foreach (var item in TblRecurringTransactions)
            {
                // Each record is described under the prefix plus its index, counting from 0, so
                // nested lines can be told apart.
                var ipx = prefix + ".TbleRecurringTransactions[" + count++ + "].";
                pkt += item.Describe(ipx);
            }

            return pkt;
        }

        // serialize
        public string Serialize()
        {
            var data = "";
            foreach (var item in TblRecurringTransactions)
                data += item.Serialize();

            // The datablock child holds the concatenated record XML, matching what Deserialize and
            // SetDataBlock expect to read.
            return Utility.xml("tblRecurTrans", Utility.xml("response", Response, true) +
                                                Utility.xml("responsecode", ResponseCode, true) +
                                                Utility.xml("description", Description, true) +
                                                Utility.xml("responseurl", ResponseUrl, true) +
                                                Utility.xml("datablock", data, true), false);
        }

        // deserialize
        public void Deserialize(string xml)
        {
            // Clear runs first since SetDataBlock adds to the existing list rather than replacing
            // it.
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
