// The records calls name Utility are built with LanbeNix.HTTPLib (the same xml/XMLExtract helpers).
global using Utility = LanbeNix.HTTPLib;

using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace VelriDor
{
    /// <summary>
    /// One record of a recurring-billing reply. Its fields are the child elements the gateway sends,
    /// kept by name in the order they came.
    /// </summary>
    public abstract class cTblRecord
    {
        private readonly string element;

        public Dictionary<string, string> Fields = new Dictionary<string, string>();

        protected cTblRecord(string element)
        {
            this.element = element;
        }

        public void Deserialize(string xml)
        {
            Fields.Clear();
            foreach (var field in XElement.Parse(xml.Trim()).Elements())
                Fields[field.Name.LocalName] = field.Value;
        }

        public string Serialize()
        {
            var data = "";
            foreach (var field in Fields)
                data += Utility.xml(field.Key, field.Value, true);
            return Utility.xml(element, data, false);
        }

        public string Describe(string prefix = "")
        {
            var pkt = "";
            foreach (var field in Fields)
                pkt += prefix + field.Key + " = " + field.Value + Environment.NewLine;
            return pkt;
        }
    }

    public class cTblRecurring : cTblRecord { public cTblRecurring() : base("tblRecurring") { } }

    public class cTblRecurringTransaction : cTblRecord { public cTblRecurringTransaction() : base("tblRecurTrans") { } }

    public class cTblRecurringCheckTransaction : cTblRecord { public cTblRecurringCheckTransaction() : base("tblRecurTrans") { } }
}
