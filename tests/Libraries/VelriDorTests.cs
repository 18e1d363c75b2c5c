/*
 * Checks how the recurring-billing request is serialized and how a reply is parsed. The request
 * becomes one form field whose value is an XML request. The reply's records arrive XML-encoded
 * inside its datablock and are then read back, described and written out again.
 */
using LanbeNix;
using VelriDor;
using Xunit;

namespace Tests.Libraries
{
    /// <summary>The recurring-billing requests and replies (VelriDor).</summary>
    public class VelriDorTests
    {
        [Fact]
        public void RequestBecomesItsFormField()
        {
            // Eleven string arguments. The serialized form below also holds elements that none of
            // them feed, such as maxrecords 50.
            var request = new cGetRecurringRequest("7", "merchant1", "12", "pw", "3", "4761", "15", "ALL", "", "", "");

            Assert.Equal("XMLRecurGet=<request><startrecurid>7</startrecurid><username>merchant1</username><clientid>12</clientid>"
                + "<password>pw</password><siteid>3</siteid><first4digits>4761</first4digits><rebillday>15</rebillday>"
                + "<startrecurdate></startrecurdate><endrecurdate></endrecurdate><approvedfired></approvedfired>"
                + "<maxrecords>50</maxrecords><expdatestart></expdatestart><expdateend></expdateend></request>", request.Serialize());
        }

        [Fact]
        public void TwoRecordReplyIsParsedAndDescribed()
        {
            string records = "<tblRecurring><recurid>7</recurid><amount>9.95</amount></tblRecurring>"
                           + "<tblRecurring><recurid>8</recurid><amount>4.50</amount><comment>Tom &amp; Co</comment></tblRecurring>";
            var reply = new cGetRecurringReply();
            // The records are XML-encoded before being put in the datablock, so they travel as
            // text inside it; Deserialize must decode them before it can see the two tblRecurring
            // elements.
            reply.Deserialize("<reply><response>SUCCESS</response><responsecode>0</responsecode><description>2 records</description>"
                + "<responseurl>internal</responseurl><count>2</count><datablock>" + HTTPLib.XMLEncode(records) + "</datablock></reply>");

            Assert.Equal(2, reply.TbleRecurrings.Count);
            // "Tom &amp; Co" was encoded twice on the way in; after one decode by the datablock
            // and one by the record's own XML, the field reads with a plain ampersand.
            Assert.Equal("Tom & Co", reply.TbleRecurrings[1].Fields["comment"]);
            string description = reply.Describe("reply");
            Assert.Contains("replycount = 2", description);
            Assert.Contains("reply.TbleRecurrings[0].recurid = 7", description);
            Assert.Contains("reply.TbleRecurrings[1].amount = 4.50", description);

            var copy = new cGetRecurringReply();
            // Serializing and parsing the reply again must give the same description, which shows
            // the datablock and its encoding survive the round trip.
            copy.Deserialize(reply.Serialize());
            Assert.Equal(description, copy.Describe("reply"));
        }
    }
}
