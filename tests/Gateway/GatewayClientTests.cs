/*
 * Runs TaldeTo's Transact, Images and Reports clients against a GatewayServer that each test
 * instance starts on a free local port and stops in Dispose. xUnit builds a new instance for every
 * test, so each test gets its own server. The Sale helper points both URLs at that server. The
 * signature and details tests first make a sale and pass its gateid to the next call, so they need
 * the server to keep each sale between requests.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using GatewayStandIn;
using TaldeTo;
using Tests.StartChain;
using Xunit;

namespace Tests.Gateway
{
    /// <summary>
    /// TaldeTo's client against the gateway stand-in, run in this process on a free port.
    /// </summary>
    public class GatewayClientTests : IDisposable
    {
        /// <summary>
        /// Created with the instance, started in the constructor and stopped in Dispose, which
        /// xUnit calls after each test.
        /// </summary>
        private readonly GatewayServer _server = new GatewayServer();
        private readonly string _url;

        public GatewayClientTests()
        {
            // The free port is taken just before Start, and the URL built from the same number is
            // used by every client call below.
            int port = Ports.Free();
            _server.Start(port);
            _url = "http://127.0.0.1:" + port;
        }

        public void Dispose()
        {
            _server.Stop();
        }

        /// <summary>
        /// Both transURL and statsURL point at the same server, and the 10 is passed to
        /// ProcessTransaction as given.
        /// </summary>
        private Transact.ProcessTransactionReply Sale(Transact.ProcessTransactionRequest request)
        {
            return new Transact { transURL = _url, statsURL = _url }.ProcessTransaction(request, 10);
        }

        [Fact]
        public void SwipedSaleIsApprovedForTheAmountAsked()
        {
            // The asserted last4 5454 matches the card number in the track, and JANE matches the
            // name field after the slash.
            var reply = Sale(new Transact.ProcessTransactionRequest
            {
                transtype = "SALE",
                amount = "12.34",
                trackdata = "%B5454545454545454^DOE/JANE^2812101000?;5454545454545454=28121010000000000000?"
            });

            Assert.Equal("Success", reply.response);
            Assert.Equal("0", reply.responsecode);
            Assert.Equal("Y", reply.approved);
            Assert.Equal("12.34", reply.approvedamt);
            Assert.Equal("5454", reply.last4);
            Assert.Equal("MASTERCARD", reply.cardtype);
            Assert.Equal("JANE", reply.firstname);
            Assert.Matches(@"^\d{6}$", reply.authcode);
            // recvdata holds the raw reply, so the approved amount must also appear there as an
            // XML element.
            Assert.Contains("<approvedamt>12.34</approvedamt>", reply.recvdata);
        }

        [Fact]
        public void SaleWithoutCardIsDeclined()
        {
            // This request has neither trackdata nor cardnumber, so the server must refuse it with
            // code 1 and a description that names the missing card data.
            var reply = Sale(new Transact.ProcessTransactionRequest { transtype = "SALE", amount = "5.00" });

            Assert.Equal("Fail", reply.response);
            Assert.Equal("1", reply.responsecode);
            Assert.Equal("N", reply.approved);
            Assert.Contains("no card data", reply.description);
        }

        [Fact]
        public void SignatureUploadedIsReadBack()
        {
            // A keyed sale made first supplies the gateid that ties the uploaded signature to a
            // transaction.
            int gateId = int.Parse(Sale(new Transact.ProcessTransactionRequest { amount = "40.00", cardnumber = "4111111111111111", expmonth = "12", expyear = "28" }).gateid);
            string png;
            // A blank 40 by 20 bitmap, saved as PNG and then Base64-encoded, is the image data,
            // and its size is what the read-back checks.
            using (var bitmap = new Bitmap(40, 20))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                png = Convert.ToBase64String(stream.ToArray());
            }
            var images = new Images { transURL = _url, statsURL = _url };

            // The upload sends filetype "2" while the read asks for "PNG"; the test requires only
            // that the image read back keeps its 40 by 20 size.
            var upload = images.UploadSignature(new Images.UploadSignatureRequest { gateid = gateId, filetype = "2", imagedata = png }, 10);
            var read = images.GetSignatureImage(new Images.GetSignatureImageRequest { gateid = gateId, filetype = "PNG", width = 40, penwidth = 2 }, 10);

            Assert.Equal("0", upload.responsecode);
            Assert.Equal("0", read.responsecode);
            Assert.Equal(40, read.image.Width);
            Assert.Equal(20, read.image.Height);
        }

        [Fact]
        public void DetailsOfAnApprovedSaleAreReported()
        {
            var sale = Sale(new Transact.ProcessTransactionRequest { amount = "7.50", cardnumber = "371449635398431", expmonth = "01", expyear = "29" });

            // The gateid parsed from the sale's reply selects the transaction that Reports is
            // asked about.
            var reply = new Reports(_url, _url, false).GetTransactionDetails(new Reports.GetTransactionDetailsRequest("user", "secret", int.Parse(sale.gateid)), 10);

            Assert.Equal("0", reply.responsecode);
            // The authcode must match the one the sale returned, and the amount must keep both of
            // its decimals.
            Assert.Equal(sale.authcode, reply.transaction.authcode);
            Assert.Equal("7.50", reply.transaction.amount);
            Assert.Equal("AMEX", reply.transaction.cardtype);
        }
    }
}
