using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LanbeNix;
using NorlaZa;
using ObviRio;
using PosVpnStandIn;
using Tests.StartChain;
using Xunit;

namespace Tests.Libraries
{
    /// <summary>Both POS VPN clients (LanbeNix) against the POS VPN stand-in.</summary>
    public class PosVpnTests : IDisposable
    {
        readonly PosVpnServer _server = new PosVpnServer(Ports.Free());
        readonly PosVpnApi _api;
        readonly ElleLio _elle;
        readonly DeviceConnectRequest _connect = new DeviceConnectRequest
        {
            DLLclass = "Ingenico RBA-22", vpn_id = "8e1b460c-cd3c-43f1-9104-a6b387fc4df8", vpn_username = "merchant1", vpn_password = "pw"
        };

        public PosVpnTests()
        {
            _server.Start();
            // PosVpnApi is given the full driver path, while ElleLio gets only the base url
            // through VPNURLOverride.
            _api = new PosVpnApi("Ingenico RBA-22", true) { ServiceUrl = _server.BaseUrl + "device_driver_rba22/" };
            _elle = new ElleLio { VPNURLOverride = _server.BaseUrl };
        }

        public void Dispose() => _server.Dispose();

        static DeviceTransactionConfig Config()
        {
            var cfg = new DeviceTransactionConfig();
            // Every property is first set to the string "0" by reflection, so all switches start
            // off and only credit, EMV and signature are turned on.
            foreach (var p in typeof(DeviceTransactionConfig).GetProperties()) p.SetValue(cfg, "0");
            cfg.cfg_credit = cfg.cfg_emvEnabled = cfg.cfg_signature = "1";
            return cfg;
        }

        static DeviceTransactionRequest Sale(string amount) =>
            new DeviceTransactionRequest { transtype = "SALE", amount = amount, username = "merchant1", clienttransref = "INV42" };

        [Fact]
        public void ConnectTestGivesTheDeviceMakeAndModel()
        {
            var reply = _api.ConnectTest(_connect, CancellationToken.None);
            var old = _elle.ConnectTest(_connect);

            foreach (var r in new[] { reply, old })
            {
                Assert.Equal("SUCCESS", r.response);
                Assert.Equal("Ingenico", r.devicemake);
                Assert.Equal("RBA-22", r.devicemodel);
            }
            // The copy constructor keeps the vpn_id and password and changes only the user, so the
            // error comes from the user alone.
            var stranger = _api.ConnectTest(new DeviceConnectRequest(_connect) { vpn_username = "merchant2" }, CancellationToken.None);
            Assert.Equal("ERROR", stranger.response);
        }

        [Fact]
        public void AsyncSaleReportsEachStatusThenItsResult()
        {
            var statuses = new List<string>();
            DeviceTransactionReply result = null;
            var done = new ManualResetEventSlim();
            // The old client reports through callbacks: statuses.Add collects each status in
            // order, and the result callback stores the reply and signals done.
            _elle.ProcessTransactionAsync(_connect, Config(), Sale("12.34"), 30, r => { result = r; done.Set(); }, statuses.Add);
            Assert.True(done.Wait(15000));
            Assert.Equal(new[] { "Starting Transaction", "Insert, Swipe or Tap Card", "Processing, Please Wait" }, statuses);
            Assert.Equal("Y", result.approved);
            Assert.Equal("12.34", result.approvedamt);
            Assert.Equal("Captured", result.signaturestatus);

            var start = _api.ProcessTransactionAsync(_connect, Config(), Sale("5.00"), CancellationToken.None);
            var status = new DeviceTransactionStatusRequest { guid = start.guid, vpn_username = "merchant1" };
            var polls = new List<string>();
            DeviceTransactionStatusReply reply;
            while ((reply = _api.CheckTransactionStatus(status, CancellationToken.None)).response == "STATUS") polls.Add(reply.description);
            Assert.Equal(2, polls.Count);
            Assert.Equal("SUCCESS", reply.response);
            Assert.Equal("5.00", reply.approvedamt);
            Assert.Equal("INV42", reply.invoiceno);
            Assert.Equal("0119", reply.last4);
        }

        [Fact]
        public void ListsTheUsersVpnIdsAndTheirPinPads()
        {
            var ids = _api.GetClientVpnIds(new ClientCredentialsRequest { username = "merchant1", password = "pw" }, CancellationToken.None);
            Assert.Equal(new[] { "Front Counter", "" }, ids.VpnIds.Select(v => v.alias));
            var pads = _api.GetClientVpnPinPads(new GetClientVpnPinPadsRequest { vpn_id = ids.VpnIds[0].vpnclientcn }, CancellationToken.None);
            Assert.Equal(new[] { "Ingenico RBA-22", "Ixdara XPI-5400" }, pads.VpnPinPads.Select(p => p.DLLclass));

            // The old client keeps only live boxes with a live pad, named by alias or else by id.
            var both = _elle.GetClientVPNIDsAndPinPads(new POSVPNGetClientVPNIDsRequest("merchant1", "pw"));
            Assert.Equal(new[] { "8e1b460c-cd3c-43f1-9104-a6b387fc4df8" }, both.vpnids);
            Assert.Equal("Lane 1", both.vpnids_pinpads["Front Counter"].Single().pinpad_aliasname);
        }

        [Fact]
        public void CancelEndsTheSaleAsCustomerCancelled()
        {
            var start = _api.ProcessTransactionAsync(_connect, Config(), Sale("9.99"), CancellationToken.None);
            var cancel = _api.CancelTransaction(new DeviceCancelTransactionRequest { guid = start.guid, vpn_username = "merchant1" }, CancellationToken.None);
            // This status request carries no vpn_username and is still answered with the cancelled
            // sale.
            var status = _api.CheckTransactionStatus(new DeviceTransactionStatusRequest { guid = start.guid }, CancellationToken.None);

            Assert.Equal("SUCCESS", cancel.response);
            Assert.Equal("CUSTOMER CANCELLED", status.description);
            Assert.Equal("N", status.approved);
            // Cancelling the same guid a second time gives responsecode "8".
            Assert.Equal("8", _api.CancelTransaction(new DeviceCancelTransactionRequest { guid = start.guid }, CancellationToken.None).responsecode);
        }

        [Fact]
        public void CancelEndsAnAsyncKeyedSaleAsCustomerCancelled()
        {
            DeviceTransactionReply result = null;
            var done = new ManualResetEventSlim();
            _elle.ProcessKeyedTransactionAsync(_connect, new DeviceKeyedTransactionConfig(), Sale("9.99"), 30, r => { result = r; done.Set(); });
            // The guid is read straight after the async start returns, so the cancel relies on
            // that start having already set ProcessTransactionAsyncInternalReply.
            _elle.CancelTransaction(new DeviceCancelTransactionRequest { guid = _elle.ProcessTransactionAsyncInternalReply.guid, vpn_username = "merchant1" });

            Assert.True(done.Wait(15000));
            Assert.Equal(("FAIL", "CUSTOMER CANCELLED"), (result.response, result.description));
        }

        [Fact]
        public void FormShowsLineItemsAndGivesTheCustomersReply()
        {
            // The one guid "f0f0" ties together the form's start, its line item, its replies and
            // its end across both clients.
            var guid = new transReqGUID { guid = "f0f0" };
            var form = new DeviceFormRequest { FormName = "CONFIRM", Buttons = new[] { new FormButton { Id = "BTN_OK", Text = "OK", Visible = true } } };

            var start = _elle.ProcessFormStart(new formRequestGUID { guidReq = guid, formReq = form });
            var line = _api.ProcessFormLineItem(new formLineItemRequest
            {
                guidReq = guid,
                formLineItemReq = new DeviceFormLineItemRequest { ControlId = "LIST", LineItems = new[] { new FormLineItem { LineNumber = 1, Text = "Coffee 2.50" } } }
            }, CancellationToken.None);
            var replies = _api.GetFormReplies(guid, CancellationToken.None);
            var oldReplies = _elle.GetFormReplies(guid);
            var end = _api.ProcessFormEnd(guid, CancellationToken.None);

            Assert.Equal("Form CONFIRM shown", start.description);
            Assert.Equal("1 line items shown on CONFIRM", line.description);
            Assert.Equal(new[] { "BTN_OK" }, replies.replies);
            Assert.Equal(new[] { "BTN_OK" }, oldReplies.replies);
            Assert.Equal("SUCCESS", end.response);
            // After the first end, the form is gone, so a second end fails on the new client and
            // on the old one.
            Assert.Equal("ERROR", _api.ProcessFormEnd(guid, CancellationToken.None).response);
            var ended = _elle.ProcessFormEnd(guid);
            Assert.Equal(("ERROR", "9", "No form is shown for f0f0"), (ended.response, ended.responsecode, ended.description));
        }

        [Fact]
        public void ServerDownGivesAnErrorReply()
        {
            // The server is disposed before any call, so both clients face a refused connection.
            _server.Dispose();

            var reply = _api.ProcessTransaction(_connect, Config(), Sale("1.00"), CancellationToken.None);
            var old = _elle.ConnectTest(_connect, 5);

            // The new client turns the failure into "Error" with responsecode "2" and a
            // description starting with "Exception: "; the old client's ConnectTest, given 5 as
            // its last argument, reports the same code.
            Assert.Equal(("Error", "2"), (reply.response, reply.responsecode));
            Assert.StartsWith("Exception: ", reply.description);
            Assert.Equal(("Error", "2"), (old.response, old.responsecode));
        }
    }
}
