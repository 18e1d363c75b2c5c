using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using NorlaZa;
using ObteVex;
using Tests.IxdaRa;
using Xunit;

namespace Tests.Ixdara
{
    /// <summary>
    /// The Ixdara plug-in (PrilaRo, PrilaRoHal over PrilaRoApi) through ObteVex.Hardware as the window
    /// calls it, on the terminal stand-in (with its Ixdara settings) and the gateway stand-in, both
    /// started here on free ports. IxlaLor loads one plug-in per process, so the window's calls run
    /// in an AppDomain of their own.
    /// </summary>
    [Collection("Ixdara")]
    public class IxdaraTests : TerminalTests
    {
        /// <summary>
        /// Loads this settings file from the output folder for every terminal this class starts.
        /// </summary>
        public IxdaraTests() : base("IxdaraTerminal.ini")
        {
        }

        /// <summary>
        /// Builds a new domain on each call, so every test loads the plug-in afresh. Window is a
        /// MarshalByRefObject, so its methods run inside that domain and only strings and arrays
        /// cross back.
        /// </summary>
        private T InWindow<T>(int port, Func<Window, T> run)
        {
            var domain = AppDomain.CreateDomain("Ixdara", null, new AppDomainSetup { ApplicationBase = Bin });
            try
            {
                var window = (Window)domain.CreateInstanceAndUnwrap(typeof(Window).Assembly.FullName, typeof(Window).FullName);
                string connect = window.Connect(_url, port);
                // On success Connect returns exactly three fields, so any failure shows its
                // description as the assertion's message.
                Assert.True(connect == "Success|Ixdara|MX915 XPI", connect);
                return run(window);
            }
            finally
            {
                // Runs even when the connect assertion or the test's calls throw, so a failed test
                // does not leave the plug-in's domain loaded.
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void ConnectReadsTheTerminalsIdentity()
        {
            InWindow(Device(), w => 0);

            // These are the first four commands the terminal received, in the order they were sent
            // during Connect.
            Assert.Equal(new[] { "72", "E00", "XGPV\x1Ctaldeto;processor", "S95\x1C" + "10" }, Received().Take(4).ToArray());
        }

        [Fact]
        public void ChipSaleIsApprovedByTheGatewayAndTheCard()
        {
            string[] reply = InWindow(Device(), w => w.Sale("SALE", "20.00"));

            // WaitSale's order is response, responsecode, approved, approvedamt and last4, so
            // Take(5) covers those fields.
            Assert.Equal(new[] { "Success", "0", "Y", "20.00", "0434" }, reply.Take(5).ToArray());
            // Keeps only the three-character prefixes, and Math.Min lets shorter commands through.
            // The equality then requires each of the three to appear exactly once, in this order.
            Assert.Equal(new[] { "C30", "C32", "C34" }, Received().Select(c => c.Substring(0, Math.Min(3, c.Length))).Where(c => c == "C30" || c == "C32" || c == "C34").ToArray());
        }

        [Fact]
        public void SwipedSaleIsApprovedByTheGateway()
        {
            string[] reply = InWindow(Device("Card=swipe"), w => w.Sale("SALE", "12.34"));

            Assert.Equal(new[] { "Success", "0", "Y", "12.34", "5454" }, reply.Take(5).ToArray());
            Assert.Contains(Received(), c => c.StartsWith("S20"));
        }

        [Fact]
        public void SaleTheCardDeclinesAfterTheGatewayIsDeclined()
        {
            string[] reply = InWindow(Device("ChipDeclines=1"), w => w.Sale("SALE", "20.00"));

            Assert.Equal(new[] { "Fail", "1", "N" }, reply.Take(3).ToArray());
            Assert.Contains(Received(), c => c.StartsWith("C34"));
        }

        [Fact]
        public void CashBackChosenOnThePadIsInTheSale()
        {
            // A debit card whose AID and usage control allow cash back; the customer keys 5.00.
            string[] reply = InWindow(Device("ChipAid=A0000000042203", "ChipAuc=FFC0", "CashbackCents=500"), w => w.Sale("SALE", "20.00", "1"));

            // The approved amount includes the cash back: 20.00 sale plus 5.00 keyed on the pad
            // gives 25.00. Last() is the cashback field, the seventh in WaitSale's array.
            Assert.Equal(new[] { "Success", "0", "Y", "25.00" }, reply.Take(4).ToArray());
            Assert.Equal("5.00", reply.Last());
        }

        [Fact]
        public void CancelWhileWaitingForTheCardEndsTheSale()
        {
            string[] reply = InWindow(Device("CardDelayMs=15000"), w =>
            {
                w.StartSale("SALE", "3.00");
                Thread.Sleep(2500);
                string cancel = w.Cancel();
                // The cancel reply is put first, so WaitSale's approved field, its index 2, lands
                // at index 3.
                return new[] { cancel }.Concat(w.WaitSale()).ToArray();
            });

            Assert.StartsWith("Success", reply[0]);
            Assert.NotEqual("Y", reply[3]);
        }

        [Fact]
        public void DeviceJobsReachTheTerminal()
        {
            string[] replies = InWindow(Device(), w => w.Jobs());

            Assert.Equal("Success", replies[0].Split('|')[0]);                          // configure
            Assert.StartsWith("Success", replies[1]);                                  // download
            Assert.Equal("XCLS<FS>1", replies[2]);                                    // pass-through, answered
            Assert.StartsWith("0|", replies[3]);                                       // reboot
            Assert.Equal(new byte[] { 1, 2, 3 }, _device.Files.Single(file => file.Key.Contains("logo")).Value);
            Assert.Contains(Received(), c => c == "M42");
        }

        [Fact]
        public void ConfigurationRetrievedFromTheGatewayIsApplied()
        {
            ConfigureAsRetrieved("Ixdara", (port, xml) => InWindow(port, w => w.Configure(xml)), "Success");
        }

        [Fact]
        public void ResetRestartsTheApplication()
        {
            string reset = InWindow(Device(), w => w.Reset());

            Assert.StartsWith("0|", reset);
            Assert.Contains(Received(), c => c == "XRSTAPP");
        }

        [Fact]
        public void SaleAfterResetIsAnsweredThatTheDeviceIsNotConnected()
        {
            // Reset leaves the terminal disconnected until the host connects again.
            string[] reply = InWindow(Device(), w => { w.Reset(); return w.Sale("SALE", "20.00"); });

            Assert.Equal(new[] { "Error", "2", "E" }, reply.Take(3).ToArray());
            // Index 5 is the description field in WaitSale's array.
            Assert.Equal("The device is not connected", reply[5]);
        }

        [Fact]
        public void SingleLineItemIsAddedToTheForm()
        {
            string replies = InWindow(Device(), w => w.Form(lineItem: true));

            Assert.Contains("AddListBoxItem\t: 1", replies);
        }

        [Fact]
        public void SignatureBoxOnAFormGetsTheSignature()
        {
            string replies = InWindow(Device(), w => w.Form(signature: true));

            Assert.Contains("|signature", replies);
        }

        [Fact]
        public void FormIsShownThenEndedAfterTheCustomersTouch()
        {
            string started = InWindow(Device(), w => w.Form());

            // The start reply carries the batch's results; the customer's touch (XEVT) comes later,
            // as a reply of its own with the button pressed, and the end clears the screen.
            Assert.StartsWith("0|", started);
            Assert.Contains("ShowForm\t: 1", started);
            // Matches the tail of the touch reply: ExitType 2, then button 1 with its state, as
            // StartForm formats them.
            Assert.Contains("|2|1=1", started);
            string[] sent = Received();
            Assert.Contains(sent, c => c.StartsWith("XBATCH\x1CXIFM\x1C" + "ORDER"));
            // The end of the form is the last command sent, after the batch and the touch.
            Assert.Equal("XCLS", sent.Last());
        }

        /// <summary>
        /// Only the cash back setting varies between sales; EMV and swipe are on, and every other
        /// option is off.
        /// </summary>
        private static DeviceTransactionConfig Config(string cashback)
        {
            return new DeviceTransactionConfig
            {
                cfg_credit = "1", cfg_PINdebit = "0", cfg_gift = "0", cfg_loyalty = "0", cfg_emvEnabled = "1", cfg_swipeEnabled = "1",
                cfg_contactlessMode = "None", cfg_cashback = cashback, cfg_tip = "0", cfg_totals = "0", cfg_signature = "0", cfg_receipt = "0",
                cfg_surcharge = "0", cfg_requireEncryption = "0", cfg_emvMerchantDecision = "0", cfg_emvConnectivityStatus = ""
            };
        }

        /// <summary>The window's calls, made in the test's AppDomain.</summary>
        public class Window : MarshalByRefObject
        {
            /// <summary>
            /// A new Hardware per Window, and so one per AppDomain.
            /// </summary>
            private readonly Hardware _hardware = new Hardware();
            /// <summary>
            /// Set by the plug-in's reply callback on another thread; WaitSale reads it after _done
            /// is signalled.
            /// </summary>
            private DeviceTransactionReply _reply;
            private readonly ManualResetEvent _done = new ManualResetEvent(false);

            public string Connect(string gatewayUrl, int port)
            {
                // Names the device before Connect, as the window does.
                IxlaLor.DeviceAssembly.SelectedDeviceName = "Ixdara";
                _hardware.DeviceInitialize(gatewayUrl, gatewayUrl, m => { });
                var reply = _hardware.Connect(new DeviceConnectRequest { DLLclass = "Ixdara", configfile = "Ixdara.ini", connectiontype = "TCPIP", ip = "127.0.0.1", port = port });
                // Success yields "Success|make|model"; any other response appends its description
                // as a fourth field.
                return reply.response + "|" + reply.deviceMake + "|" + reply.deviceModel + (reply.response == "Success" ? "" : "|" + reply.description);
            }

            public void StartSale(string transtype, string amount, string cashback = "0")
            {
                // Cleared first, so that WaitSale waits for this sale's reply and not an earlier
                // one's.
                _done.Reset();
                _hardware.ProcessTransaction(Config(cashback), new DeviceTransactionRequest { transtype = transtype, amount = amount },
                    r => { _reply = r; _done.Set(); }, s => { });
            }

            public string[] WaitSale()
            {
                // Waits at most 30 s. If no reply has ever arrived, the result is an empty array.
                _done.WaitOne(30000);
                return _reply == null ? new string[0] : new[] { _reply.response, _reply.responsecode, _reply.approved, _reply.approvedamt, _reply.last4, _reply.description, _reply.cashback };
            }

            public string[] Sale(string transtype, string amount, string cashback = "0")
            {
                StartSale(transtype, amount, cashback);
                return WaitSale();
            }

            public string Cancel()
            {
                var reply = _hardware.TransactionCancel();
                return reply.response + "|" + reply.description;
            }

            public string Reset()
            {
                var reply = _hardware.Reset();
                return reply.responsecode + "|" + reply.description;
            }

            /// <summary>Configure, given 30 s: a command the terminal never answers holds the plug-in.</summary>
            public string Configure(string xml)
            {
                // Run on a pool thread, so a Configure that never returns gives "No reply" after
                // 30 s instead of blocking the test; the call itself is left running until the
                // domain unloads.
                var job = System.Threading.Tasks.Task.Run(() => _hardware.Configure(xml));
                return !job.Wait(30000) ? "No reply" : job.Result.response + (job.Result.response == "Success" ? "" : "|" + job.Result.description);
            }

            /// <summary>Configure (a command sent as hex), download (name length, name), a pass-through with its answer, then reboot.</summary>
            public string[] Jobs()
            {
                // The command inside the Command element is hex, as the summary above states.
                var configure = _hardware.Configure("<TaldeToTerminalConfig><Ixdara><Commands><Command action=\"Send\">58434C53</Command></Commands></Ixdara></TaldeToTerminalConfig>");
                // The name alone: the file the host holds under that name goes to the terminal.
                string path = Path.Combine(Path.GetTempPath(), "logo" + Guid.NewGuid().ToString("N") + ".bin");
                File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
                var name = Encoding.UTF8.GetBytes(path);
                // Two-byte length, high byte first, then the name. A 300-byte path, for example,
                // gives the prefix {1, 44}, because 300 = 1 × 256 + 44.
                var download = _hardware.Download(new byte[] { (byte)(name.Length >> 8), (byte)name.Length }.Concat(name).ToArray());
                // Deleted only once Download has returned, so the file exists for as long as the
                // plug-in may need to read it.
                File.Delete(path);
                string passThrough = _hardware.SendPassThroughCommand("1,XCLS", s => { });
                var reboot = _hardware.Reboot();
                // Four replies, in the order the jobs ran; DeviceJobsReachTheTerminal reads them
                // by index.
                return new[] { configure.response + "|" + configure.description, download.response + "|" + download.description, passThrough, reboot.responsecode + "|" + reboot.description };
            }

            public string Form(bool signature = false, bool lineItem = false)
            {
                // StartForm returns once the first reply arrives or 10 s pass. Later replies, such
                // as the touch, are still added to the list by the callback.
                List<string> replies = StartForm(_hardware, signature);
                if (lineItem)
                    _hardware.ProcessFormLineItem(new DeviceFormLineItemRequest { ControlId = "list", LineItems = new[] { new FormLineItem { LineNumber = 1, Text = "Coffee 2.50" } } }, r => { });
                Thread.Sleep(1500);     // the customer touches the button
                _hardware.ProcessFormEnd(r => { });     // replies only on an error
                Thread.Sleep(1000);
                // Locked because the callback may still be adding a reply on another thread.
                lock (replies) return string.Join("\n", replies);
            }
        }
    }
}
