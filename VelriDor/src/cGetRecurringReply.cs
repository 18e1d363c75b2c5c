/*
 * Holds the reply to a request for recurring records: four text fields, a count and a list of
 * cTblRecurring entries. The entries come from a list passed to a constructor or from an XML data
 * block that SetDataBlock splits into single records, each parsed by cTblRecurring.Deserialize.
 * Serialize and Deserialize convert the whole reply to and from XML through Utility, and Describe
 * builds a readable dump, one line per field, followed by each entry's own dump.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelriDor
{
    public class cGetRecurringReply
    {
        public string              Response;
        public string              ResponseCode;
        public string              Description;
        public string              ResponseUrl;
        /// <summary>
        /// Taken from the count element by Deserialize, or from ResponseCode parsed as an integer
        /// when SetDataBlock finds no entries; the list constructor leaves it at 0.
        /// </summary>
        public int                 count;
        public List<cTblRecurring> TbleRecurrings;
        public string              SendData;
        public string              RecvData;

        public cGetRecurringReply()
        {
            Clear();
        }

        public cGetRecurringReply(
                    string              response,
                    string              responsecode,
                    string              description,
                    string              responseurl,
                    List<cTblRecurring> tblerecurrings)
        {
            Clear();

            Response     = response;
            ResponseCode = responsecode;
            Description  = description;
            ResponseUrl  = responseurl;

            // Entries are added to the new list made by Clear, so later changes to the caller's
            // list are not seen here; count stays 0 rather than the list length.
            count = 0;
            foreach (var tblerecurring in tblerecurrings)
            {
                TbleRecurrings.Add(tblerecurring);
            }
        }
        public cGetRecurringReply(
                    string              response,
                    string              responsecode,
                    string              description,
                    string              responseurl,
                    string              datablock)
        {
            Clear();

            Response     = response;
            ResponseCode = responsecode;
            Description  = description;
            ResponseUrl  = responseurl;

            SetDataBlock(datablock);
        }

        /// <summary>
        /// Makes a new empty list, which SetDataBlock then appends to; callers reach a clean list
        /// only because each constructor and Deserialize run Clear first.
        /// </summary>
        public void Clear()
        {
            Response     = "";
            ResponseCode = "";
            Description  = "";
            ResponseUrl  = "";

            TbleRecurrings = new List<cTblRecurring>();

            SendData  = "";
            RecvData  = "";
            count = 0;
        }

        public void SetDataBlock(string xml)
        {
            // Matching is case-insensitive through ToUpper; if a datablock wrapper is present,
            // only its inner text is kept.
            if (xml.ToUpper().Contains("DATABLOCK"))
            {
                xml = Utility.XMLExtract(xml, "datablock");
            }

            if (xml.ToUpper().Contains("</TBLRECURRING>"))
            {
                // Cuts off one record per pass, up to and including the first closing tag. For
                // "<tblRecurring>A</tblRecurring><tblRecurring>B</tblRecurring>" the first pass
                // parses the A record and keeps the rest, the second parses B, and any text after
                // the last closing tag is dropped.
                while (xml.ToUpper().Contains("</TBLRECURRING>"))
                {
                    string xmlrecurring    = xml.Substring(0, xml.ToUpper().IndexOf("</TBLRECURRING>") + ("</TBLRECURRING>").Length);
                    cTblRecurring recurring = new cTblRecurring();
                    recurring.Deserialize(xmlrecurring);
                    TbleRecurrings.Add(recurring);

                    xml = xml.Substring(xml.ToUpper().IndexOf("</TBLRECURRING>") + ("</TBLRECURRING>").Length);
                }
            }
            else
            {
                // With no records, the count is read from ResponseCode: "3" gives 3, and "" or
                // "abc" make int.Parse throw, which gives 0.
                try { count = int.Parse(ResponseCode); }
                catch { count = 0; }
            }
        }

        public string Describe(string prefix = "")
        {
            string description = "";
            description += prefix + "response = " + Response + Environment.NewLine;
            description += prefix + "responsecode = " + ResponseCode + Environment.NewLine;
            description += prefix + "description = " + Description + Environment.NewLine;
            description += prefix + "responseurl = " + ResponseUrl + Environment.NewLine;
            description += prefix + "count = " + count.ToString() + Environment.NewLine;

            int i = 0;
            foreach (var rec in TbleRecurrings)
            {
                // Each entry's lines get a prefix built from the caller's prefix and its index,
                // e.g. "" gives ".TbleRecurrings[0]." then ".TbleRecurrings[1].".
                string prefixnext = prefix + ".TbleRecurrings[" + (i++) + "].";
                description += rec.Describe(prefixnext);
            }

            return description;
        }

        /// <summary>
        /// The data block is every entry's own XML joined in list order, so Deserialize can split
        /// it again by closing tag.
        /// </summary>
        public string Serialize()
        {
            string datablock = "";
            foreach (var rec in TbleRecurrings)
            {
                datablock += rec.Serialize();
            }

            return Utility.xml("tblRecurring",
                        Utility.xml("response",     Response,           true) +
                        Utility.xml("responsecode", ResponseCode,       true) +
                        Utility.xml("description",  Description,        true) +
                        Utility.xml("responseurl",  ResponseUrl,        true) +
                        Utility.xml("count",        count.ToString(),   true) +
                        Utility.xml("datablock",    datablock,          true)
                    , false);
        }

        /// <summary>
        /// Clear runs first because SetDataBlock appends to the list. A count read from XML is
        /// replaced by the parsed ResponseCode whenever the data block holds no records.
        /// </summary>
        public void Deserialize(string xml)
        {
            Clear();
            Response      = Utility.XMLExtract(xml, "response");
            ResponseCode  = Utility.XMLExtract(xml, "responsecode");
            Description   = Utility.XMLExtract(xml, "description");
            ResponseUrl   = Utility.XMLExtract(xml, "responseurl");
            count = Utility.XMLExtractI(xml, "count");
            string datablock      = Utility.XMLExtract(xml, "datablock");
            SetDataBlock(datablock);
        }
    }
}
