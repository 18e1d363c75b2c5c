/*
 * Holds the reply to a post of recurring records: response, response code, description and
 * response URL, plus SendData and RecvData. Constructors and Deserialize set only the four reply
 * fields. Describe prints them one per line, and Serialize and Deserialize convert them to and
 * from XML through Utility, keeping no list of entries and no count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelriDor
{
    public class cPostRecurringReply
    {
        public string              Response;
        public string              ResponseCode;
        public string              Description;
        public string              ResponseUrl;
        public string              SendData;
        public string              RecvData;

        public cPostRecurringReply()
        {
            Clear();
        }

        public cPostRecurringReply(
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
        }
        public cPostRecurringReply(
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
        }

        /// <summary>
        /// Resets every field to an empty string so no field is left null for Describe or
        /// Serialize.
        /// </summary>
        public void Clear()
        {
            Response     = "";
            ResponseCode = "";
            Description  = "";
            ResponseUrl  = "";

            SendData  = "";
            RecvData  = "";
        }

        public void SetDataBlock(string xml)
        {
            if (xml.ToUpper().Contains("DATABLOCK"))
            {
                xml = Utility.XMLExtract(xml, "datablock");
            }
        }

        /// <summary>
        /// Each line is the caller's prefix, the field name and its value, so a parent dump can
        /// nest this one under its own prefix.
        /// </summary>
        public string Describe(string prefix = "")
        {
            string description = "";
            description += prefix + "response = " + Response + Environment.NewLine;
            description += prefix + "responsecode = " + ResponseCode + Environment.NewLine;
            description += prefix + "description = " + Description + Environment.NewLine;
            description += prefix + "responseurl = " + ResponseUrl + Environment.NewLine;

            return description;
        }

        /// <summary>
        /// The data block element is written with an empty value, so the XML carries the same tags
        /// as the get reply but no records.
        /// </summary>
        public string Serialize()
        {
            string datablock = "";

            return Utility.xml("tblRecurring",
                        Utility.xml("response",     Response,           true) +
                        Utility.xml("responsecode", ResponseCode,       true) +
                        Utility.xml("description",  Description,        true) +
                        Utility.xml("responseurl",  ResponseUrl,        true) +
                        Utility.xml("datablock",    datablock,          true)
                    , false);
        }

        /// <summary>
        /// Clear runs first, so SendData and RecvData come back empty; only the four reply elements
        /// are read from the XML.
        /// </summary>
        public void Deserialize(string xml)
        {
            Clear();
            Response      = Utility.XMLExtract(xml, "response");
            ResponseCode  = Utility.XMLExtract(xml, "responsecode");
            Description   = Utility.XMLExtract(xml, "description");
            ResponseUrl   = Utility.XMLExtract(xml, "responseurl");
        }
    }
}
