using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using GatewayStandIn;
using NorlaZa;
using ObteVex;
using Tests.StartChain;
using Xunit;

namespace Tests.Ingenico
{
    /// <summary>
    /// The Ingenico plug-in through ObteVex.Hardware as the window calls it, on the RBA_SDK stand-in's
    /// pad and the gateway stand-in. Each test runs the host in its own AppDomain (IxlaLor loads one
    /// plug-in per domain); the card the pad presents comes from its settings file.
    /// </summary>
    [Collection("Ingenico")]
    public class IngenicoTests : IDisposable
    {
        /// <summary>
        /// CodeBase is a file URI, so Uri.LocalPath turns it into a plain path; the new domain's
        /// ApplicationBase is set to this folder and the pad settings file is written beside it.
        /// </summary>
        private static readonly string Bin = Path.GetDirectoryName(new Uri(typeof(IngenicoTests).Assembly.CodeBase).LocalPath);
        private static readonly string PadSettings = Path.Combine(Bin, "RBA_SDK.ini");
        /// <summary>
        /// The untouched text is read once per test instance; Connect always edits this copy, so
        /// changes from an earlier Connect never stack, and Dispose writes it back.
        /// </summary>
        private readonly string _settings = File.ReadAllText(PadSettings);
        private readonly GatewayServer _gateway = new GatewayServer();
        /// <summary>
        /// These stay null until Connect runs, which is why Dispose checks them before use.
        /// </summary>
        private AppDomain _domain;
        private Host _host;
        private string _url;

        public void Dispose()
        {
            // The host is disconnected while its domain is still loaded, because calls on a proxy
            // into an unloaded domain throw.
            if (_host != null) _host.Disconnect();
            if (_domain != null) AppDomain.Unload(_domain);
            _gateway.Stop();
            // Restoring the text last leaves the file as the next test in the collection expects
            // to find it.
            File.WriteAllText(PadSettings, _settings);
        }

        private Host Connect(string card = "M", int cardDelay = 300, string cashbackKey1 = "1000", string cryptogram = "ARQC")
        {
            // Each Regex.Replace uses a multiline anchor, so it swaps a whole "Key=..." line and
            // leaves the rest of the file as it was; a key absent from the file is silently not
            // added. For example, card "S" with the defaults turns "Source=M" into "Source=S" and
            // sets "Delay=300".
            File.WriteAllText(PadSettings, Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(_settings, "(?m)^Source=.*$", "Source=" + card), "(?m)^Delay=.*$", "Delay=" + cardDelay), "(?m)^0002_0004=.*$", "0002_0004=" + cashbackKey1), "(?m)^Cryptogram=.*$", "Cryptogram=" + cryptogram));
            int port = Ports.Free();
            _gateway.Start(port);
            _domain = AppDomain.CreateDomain("Ingenico", null, new AppDomainSetup { ApplicationBase = Bin });
            // Host derives from MarshalByRefObject, so this returns a proxy and every Host method
            // runs inside the new domain.
            _host = (Host)_domain.CreateInstanceAndUnwrap(typeof(Host).Assembly.FullName, typeof(Host).FullName);
            // The trailing slash lets later paths such as "device.asmx/GenerateConfiguration" be
            // appended directly.
            _url = "http://127.0.0.1:" + port + "/";
            var reply = _host.Connect(_url);
            // Passing reply[1] as the message shows the plug-in's description when the connect is
            // not a success.
            Assert.True(reply[0] == "Success", reply[1]);
            Assert.Equal("INGNAR", reply[2]);
            Assert.Equal("iPP350", reply[3]);
            return _host;
        }

        [Fact]
        public void QuickSwipedSaleIsApproved()
        {
            // QuickSale builds its own Hardware from the url, so it is the only test that passes
            // _url in; index 4 holds the swiped card's last four digits.
            var reply = Connect("M").QuickSale(_url, "12.34");
            Assert.True(reply[0] == "Success", reply[1]);
            Assert.Equal("Y", reply[2]);
            Assert.Equal("12.34", reply[3]);
            Assert.Equal("1111", reply[4]);
        }

        [Fact]
        public void QuickSalesInARowEndOnTheConnectedPad()
        {
            var host = Connect("M");
            for (int i = 0; i < 2; i++)
            {
                // The pad is slow over the sale's closing reset; the Offline queued behind it still
                // reaches the pad before the one-shot flow disconnects.
                var reply = host.QuickSale(_url, "12.34", 300);
                Assert.True(reply[0] == "Success", reply[1]);
                // Index 5 is the Offline count, and it is a local of each QuickSale call, so "1"
                // means one Offline message reached the pad on each sale and not across both
                // sales.
                Assert.Equal("1", reply[5]);
            }
        }

        [Fact]
        public void ChipSaleIsApproved()
        {
            // Source "S" presents a chip card, and quickChip sets cfg_quickchip to "1".
            var reply = Connect("S").Sale("20.00", quickChip: true);
            Assert.True(reply[0] == "Success", reply[1]);
            Assert.Equal("Y", reply[2]);
            Assert.Equal("20.00", reply[3]);
        }

        [Fact]
        public void FullEmvChipSaleIsApproved()
        {
            // The same chip card with cfg_quickchip "0", so the sale takes the full EMV path
            // instead of quick chip.
            var reply = Connect("S").Sale("21.00");
            Assert.True(reply[0] == "Success", reply[1]);
            Assert.Equal("Y", reply[2]);
            Assert.Equal("21.00", reply[3]);
        }

        [Fact]
        public void SaleOnAPadHoldingACashbackKeyItCannotTakeEnds()
        {
            // The pad's first cashback key holds a decimal point, which its setting refuses.
            var host = Connect("M", cashbackKey1: "10.00");
            // The sale runs on a pool thread so the test can bound it; only its ending within 30
            // seconds is checked, not its result.
            var sale = Task.Run(() => host.Sale("1.00"));
            Assert.True(sale.Wait(30000), "The sale never ended");
        }

        [Fact]
        public void OfflineDeclinedChipSaleEndsWhenItsPostFails()
        {
            var host = Connect("S", cryptogram: "AAC");
            // The gateway now answers each request two seconds late, with no XML.
            _gateway.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(_url);
            listener.Start();
            // The loop runs on a pool thread for as long as the listener serves, answering every
            // request the same slow way.
            Task.Run(() => { while (true) { var context = listener.GetContext(); Thread.Sleep(2000); context.Response.Close(new byte[] { 0x3F }, false); } });
            var sale = Task.Run(() => host.Sale("22.00"));
            Assert.True(sale.Wait(30000), "The sale never ended");
            listener.Stop();
            // The post's failure is the reply.
            Assert.Equal("Error", sale.Result[0]);
        }

        [Fact]
        public void KeyedSaleIsApproved()
        {
            // Connect() leaves card source "M", but the keyed path gives "5454" rather than the
            // swiped card's "1111".
            var reply = Connect().KeyedSale("9.99");
            Assert.True(reply[0] == "Success", reply[1]);
            Assert.Equal("Y", reply[2]);
            Assert.Equal("9.99", reply[3]);
            Assert.Equal("5454", reply[4]);
        }

        [Fact]
        public void SaleTheGatewayRefusesIsDeclined()
        {
            // An amount of 0.00 gets a "Fail" reply from the gateway rather than "Error", and
            // approved is anything but "Y".
            var reply = Connect("M").Sale("0.00");
            Assert.Equal("Fail", reply[0]);
            Assert.NotEqual("Y", reply[2]);
        }

        [Fact]
        public void CancelDuringCardEntryEndsTheSale()
        {
            // A 10 second card delay keeps the pad in card entry well past the cancel sent after 1
            // second; index 5 carries the cancel's own response and indexes 0 and 1 carry the
            // sale's.
            var host = Connect("M", 10000);
            var reply = host.SaleCancelledAfter(1000);
            Assert.Equal("Success", reply[5]);
            Assert.Equal("Fail", reply[0]);
            Assert.Equal("Cancelled by attendant", reply[1]);
        }

        [Fact]
        public void DeferredAmountSetWhileTheSaleWaitsIsApproved()
        {
            var reply = Connect("M").DeferredSale("15.00");
            Assert.True(reply[0] == "Success", reply[1]);
            Assert.Equal("Y", reply[2]);
            Assert.Equal("15.00", reply[3]);
        }

        [Fact]
        public void FormIsStartedAnsweredAndEnded()
        {
            var host = Connect();
            var reply = host.NumericForm("AGE.K3Z", "Amount?");
            Assert.True(reply[0] == "Success", reply[1]);
            Assert.Equal("1250", reply[2]);
            Assert.Null(host.FormEnd());
        }

        [Fact]
        public void ConfigureResetAndReboot()
        {
            var host = Connect();
            // The Contact element's content is escaped XML, so it arrives as text; the description
            // lists each item configured and shows that the pad was rebooted.
            var configured = host.Configure("<Device><Ingenico><Config>0007,0029,1</Config><Contact>&lt;EMV/&gt;</Contact></Ingenico></Device>");
            Assert.True(configured[0] == "Success", configured[1]);
            Assert.Equal("Items configured: Config, Contact - Rebooted device", configured[1]);
            // Reconnect is needed after the reboot reported above, before the Reset and Reboot
            // calls are made.
            var connected = host.Reconnect();
            Assert.True(connected[0] == "Success", connected[1]);
            Assert.Equal("Hard Reset", host.Reset());
            Assert.Equal("Rebooting", host.Reboot());
        }

        [Fact]
        public void RetrievedConfigurationIsConfigured()
        {
            var host = Connect();
            // The gateway answers GenerateConfiguration with XML whose datablock element's text is
            // itself the device XML handed to Configure.
            string retrieved = new WebClient().UploadString(_url + "device.asmx/GenerateConfiguration", "deviceMake=Ingenico&terminalSerialNumber=T100&processorName=FirstData");
            var configured = host.Configure(XElement.Parse(retrieved).Element("datablock").Value);
            Assert.True(configured[0] == "Success", configured[1]);
            Assert.Equal("Items configured: Config", configured[1]);
            // The pad holds the values sent, and its configuration still serves a sale.
            var sale = Task.Run(() => host.Sale("1.00"));
            Assert.True(sale.Wait(30000), "The sale after the configuration never ended");
            Assert.True(sale.Result[0] == "Success", sale.Result[1]);
        }

        /// <summary>
        /// The host side, in the test's AppDomain: ObteVex.Hardware with the Ingenico device chosen.
        /// </summary>
        public class Host : MarshalByRefObject
        {
            /// <summary>
            /// The single Hardware that every Host method uses except QuickSale; it lives in the
            /// test's domain.
            /// </summary>
            private readonly Hardware _hardware = new Hardware();

            public string[] Connect(string url)
            {
                // The device name is set before DeviceInitialize so the loader picks this plug-in;
                // the log callback passed next discards every message.
                IxlaLor.DeviceAssembly.SelectedDeviceName = "Ingenico";
                _hardware.DeviceInitialize(url, url, _ => { });
                return Reconnect();
            }

            public string[] Reconnect()
            {
                var r = _hardware.Connect(new DeviceConnectRequest { DLLclass = "Ingenico", configfile = "Ingenico.ini" });
                return new[] { r.response, r.description, r.deviceMake, r.deviceModel };
            }

            public void Disconnect()
            {
                // Disposing the Hardware ends its connection to the pad.
                _hardware.Dispose();
            }

            /// <summary>
            /// Turns on credit, swipe and EMV; quick chip is turned on only when asked.
            /// </summary>
            private static DeviceTransactionConfig Config(bool quickChip = false)
            {
                return new DeviceTransactionConfig { cfg_credit = "1", cfg_swipeEnabled = "1", cfg_emvEnabled = "1", cfg_quickchip = quickChip ? "1" : "0" };
            }

            /// <summary>
            /// The quick tab's one-shot sale: connect, sale and disconnect on a new Hardware, with only the
            /// switches that tab sets. The pad's trace of each message it takes is logged while it works on
            /// it: a slow log makes a pad that takes resetMilliseconds over each reset, and the last field
            /// counts the Offline messages the pad took.
            /// </summary>
            public string[] QuickSale(string url, string amount, int resetMilliseconds = 0)
            {
                // Closes the shared Hardware's connection before the one-shot Hardware makes its
                // own.
                _hardware.Disconnect();
                int offline = 0;
                var hardware = new Hardware();
                hardware.DeviceInitialize(url, url, m =>
                {
                    // The sleep runs inside the log callback, so it holds up the plug-in while it
                    // handles the reset message; the Offline count is bumped in the same callback.
                    if (m.Contains("==> M15_SOFT_RESET")) Thread.Sleep(resetMilliseconds);
                    if (m.Contains("==> MSG_OFFLINE_CMDS")) offline++;
                });
                // The pad's trace is written only when asked for.
                AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == "RaldaRio").GetType("RaldaRio.Ingenico").GetMethod("EnableTraceLog").Invoke(null, new object[] { true });
                var config = new DeviceTransactionConfig { cfg_emvEnabled = "1", cfg_swipeEnabled = "1", cfg_cashback = "0", cfg_contactlessMode = "None", cfg_credit = "1", cfg_PINdebit = "1", cfg_gift = "0", cfg_totals = "1", cfg_signature = "1" };
                var request = new DeviceTransactionRequest { transtype = "Sale", amount = amount, allow_duplicates = "1" };
                // This overload takes the connect request and does connect, sale and disconnect in
                // one call; offline is read only after it returns.
                var reply = hardware.ProcessTransaction(new DeviceConnectRequest { DLLclass = "Ingenico", configfile = "Ingenico.ini" }, config, request);
                return Fields(reply, offline.ToString());
            }

            private static string[] Fields(DeviceTransactionReply r, string extra = null)
            {
                // Index 5 is the caller's extra field, and it is null when none is given.
                return new[] { r.response, r.description, r.approved, r.approvedamt, r.last4, extra };
            }

            public string[] Sale(string amount, bool quickChip = false)
            {
                return Fields(_hardware.ProcessTransaction(Config(quickChip), new DeviceTransactionRequest { transtype = "SALE", amount = amount }));
            }

            public string[] KeyedSale(string amount)
            {
                return Fields(_hardware.ProcessKeyedTransaction(new DeviceKeyedTransactionConfig { cfg_credit = "1" }, new DeviceTransactionRequest { transtype = "Sale", amount = amount }));
            }

            public string[] SaleCancelledAfter(int milliseconds)
            {
                DeviceTransactionReply result = null;
                var done = new ManualResetEvent(false);
                // This overload returns while the sale goes on: the first callback stores the
                // reply and signals done, and status messages are ignored.
                _hardware.ProcessTransaction(Config(), new DeviceTransactionRequest { transtype = "SALE", amount = "5.00" }, r => { result = r; done.Set(); }, _ => { });
                Thread.Sleep(milliseconds);
                var cancel = _hardware.TransactionCancel();
                // If no reply arrives within 10 seconds, result stays null and Fields throws on
                // it.
                done.WaitOne(10000);
                return Fields(result, cancel.response);
            }

            /// <summary>
            /// A deferred-amount sale: the cashier's amount is set once the sale waits for it.
            /// </summary>
            public string[] DeferredSale(string amount)
            {
                DeviceTransactionReply result = null;
                var done = new ManualResetEvent(false);
                var waiting = new ManualResetEvent(false);
                var config = Config();
                config.cfg_deferredAmount = "1";
                // The 0.00 amount only fills the request; the status callback signals once a
                // status ends with "Waiting for Cashier".
                _hardware.ProcessTransaction(config, new DeviceTransactionRequest { transtype = "SALE", amount = "0.00" }, r => { result = r; done.Set(); }, s => { if (s.EndsWith("Waiting for Cashier")) waiting.Set(); });
                // The amount is set only after the sale reports it is waiting, or once 10 seconds
                // pass without that.
                waiting.WaitOne(10000);
                _hardware.DeviceSetDeferredAmount(new DeviceDeferredAmountRequest { amount = amount });
                done.WaitOne(10000);
                return Fields(result);
            }

            public string[] NumericForm(string formName, string prompt)
            {
                DeviceFormReply result = null;
                var done = new ManualResetEvent(false);
                var request = new DeviceFormRequest
                {
                    FormName = formName,
                    Inputs = new[] { new FormInput { IsNumeric = true, CharacterMask = '0', MinLength = 1, MaxLength = 4, FormatSpecifier = "3" } },
                    Prompts = new[] { new FormPrompt { Id = "PROMPT1", Text = prompt } }
                };
                // If the reply is not a DeviceFormReply, the cast yields null and reading result
                // below throws.
                _hardware.ProcessFormStart(request, r => { result = r as DeviceFormReply; done.Set(); });
                done.WaitOne(10000);
                // The null-conditional gives a null third field when the reply has no input
                // states.
                return new[] { result.response, result.description, result.InputStates?[0].Text };
            }

            public string FormEnd()
            {
                DeviceFormReplyBase result = null;
                _hardware.ProcessFormEnd(r => result = r);
                // The half-second sleep gives the end callback time to run before result is read.
                Thread.Sleep(500);
                return result?.description;
            }

            public string[] Configure(string xml)
            {
                var r = _hardware.Configure(xml);
                return new[] { r.response, r.description };
            }

            public string Reset()
            {
                return _hardware.Reset().description;
            }

            public string Reboot()
            {
                return _hardware.Reboot().description;
            }
        }
    }
}
