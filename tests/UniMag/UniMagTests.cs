/*
 * Drives the UniMag plug-in through a Window object that is created in a fresh AppDomain for each
 * call. It runs against UniMagReader.ini in the output folder and a GatewayServer on a free local
 * port. Tests change single keys of the reader INI before connecting, and Dispose restores the
 * original text and stops the gateway, so every test starts from the same reader settings.
 * Window's methods turn the Hardware replies into strings or string arrays, which are what come
 * back across the domain boundary.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using GatewayStandIn;
using NorlaZa;
using ObteVex;
using Tests.StartChain;
using Xunit;

namespace Tests.UniMag
{
    /// <summary>
    /// The UniMag plug-in through ObteVex.Hardware as the window calls it, on the stand-in reader
    /// (bin/UniMagReader.ini) and the gateway stand-in. IxlaLor loads one plug-in per process, so each
    /// test runs the window's calls in an AppDomain of its own.
    /// </summary>
    public class UniMagTests : IDisposable
    {
        /// <summary>
        /// Trimming and then appending leaves exactly one trailing separator, whether or not
        /// BaseDirectory already had one.
        /// </summary>
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        private static readonly string ReaderSettings = Path.Combine(Bin, "UniMagReader.ini");
        /// <summary>
        /// xUnit makes a new instance for each test, so this reads the untouched reader text that
        /// Reader edits from and Dispose writes back.
        /// </summary>
        private readonly string _settings = File.ReadAllText(ReaderSettings);
        private readonly GatewayServer _gateway = new GatewayServer();
        private readonly string _url;

        public UniMagTests()
        {
            int port = Ports.Free();
            _gateway.Start(port);
            _url = "http://127.0.0.1:" + port;
        }

        public void Dispose()
        {
            _gateway.Stop();
            File.WriteAllText(ReaderSettings, _settings);
        }

        private void Reader(string key, string value)
        {
            // With (?m), ^ and $ match at each line, so every line starting with key= gets the new
            // value; for Baud, a line Baud=… becomes Baud=4800. A key the file lacks is not added.
            File.WriteAllText(ReaderSettings, System.Text.RegularExpressions.Regex.Replace(_settings, "(?m)^" + key + "=.*$", key + "=" + value));
        }

        private static T InWindow<T>(Func<Window, T> run)
        {
            // Unloading the fresh domain at the end takes the plug-in loaded in it away too, so
            // the next call loads it anew.
            var domain = AppDomain.CreateDomain("UniMag", null, new AppDomainSetup { ApplicationBase = Bin });
            try
            {
                // Window is a MarshalByRefObject, so this returns a proxy and every call on it
                // runs inside the new domain.
                var window = (Window)domain.CreateInstanceAndUnwrap(typeof(Window).Assembly.FullName, typeof(Window).FullName);
                return run(window);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void ConnectsToTheReaderWithTheIniProfile()
        {
            string reply = InWindow(w => w.Connect(_url, ""));

            Assert.Equal("Success|Connected to UniMag", reply);
        }

        [Fact]
        public void AutoDetectFindsTheBaudTheReaderSendsAt()
        {
            // The reader now sends at 4800 while the connect asks for autodetect. The log must
            // show Baud 4800, and the sale's fifth field, last4, shows that a swipe was read at
            // that rate.
            Reader("Baud", "4800");

            string log = InWindow(w => w.Connect(_url, "yes") + "\n" + w.Sale("2.50")[4] + "\n" + w.Log);

            Assert.StartsWith("Success|Connected to UniMag\n1111\n", log);
            Assert.Contains("\"Baud\":4800,", log);
        }

        [Theory]
        [InlineData("", "Error|Connection Failed : The reader did not answer.")]
        [InlineData("yes", "Error|Connection Failed : Autoconfig  Failed.")]
        public void ConnectWithoutTheReaderInTheJackFails(string autodetect, string expected)
        {
            // With the reader out of the jack, the plain connect and the autodetect connect fail
            // with different messages.
            Reader("Attached", "0");

            Assert.Equal(expected, InWindow(w => w.Connect(_url, autodetect)));
        }

        [Fact]
        public void SwipedSaleIsApprovedWithTheCardsLastFour()
        {
            string[] reply = InWindow(w => { w.Connect(_url, ""); return w.Sale("12.34"); });

            Assert.Equal(new[] { "Success", "0", "Approved", "Y", "1111", "12.34", "Swiped" }, reply);
        }

        [Fact]
        public void SwipeOfABlankStripeIsUnableToSwipe()
        {
            // An empty Track makes the reader give a blank stripe; only the first three reply
            // fields are compared.
            Reader("Track", "");

            string[] reply = InWindow(w => { w.Connect(_url, ""); return w.Sale("12.34"); });

            Assert.Equal(new[] { "Error", "2", "Unable to Swipe Card" }, new[] { reply[0], reply[1], reply[2] });
        }

        [Fact]
        public void ResetAndRebootAreRefusedWithAReply()
        {
            string reply = InWindow(w => { w.Connect(_url, ""); return w.ResetAndReboot(); });

            Assert.Equal("Error|Reset cannot be performed on this device.|Error|Reboot cannot be performed on this device.", reply);
        }

        [Fact]
        public void CapabilitiesFollowTheIniOfTheConnect()
        {
            string ini = Path.Combine(Path.GetTempPath(), "UniMag-" + Guid.NewGuid().ToString("N") + ".ini");
            // The copy goes to a GUID-named temp file, so Bin's UniMag.ini is unchanged. The
            // asserts show Debit=Required reported as Required and Swiped=2 reported as AlwaysOn.
            File.WriteAllText(ini, File.ReadAllText(Path.Combine(Bin, "UniMag.ini")) + "\r\n[PaymentTypes]\r\nDebit=Required\r\n[EntryTypes]\r\nSwiped=2\r\n");
            try
            {
                string caps = InWindow(w => { w.Connect(_url, "", ini); return w.Capabilities(); });

                Assert.Equal("Required|AlwaysOn", caps);
            }
            finally
            {
                File.Delete(ini);
            }
        }

        /// <summary>The window's calls, made in the test's AppDomain.</summary>
        public class Window : MarshalByRefObject
        {
            private readonly Hardware _hardware = new Hardware();
            /// <summary>
            /// The plug-in's log callback and the Log getter both lock _log, so a read never
            /// overlaps an append.
            /// </summary>
            private readonly StringBuilder _log = new StringBuilder();

            public string Log { get { lock (_log) return _log.ToString(); } }

            public string Connect(string gatewayUrl, string autodetect, string configfile = "UniMag.ini")
            {
                // Every connect first selects UniMag in this domain, before DeviceInitialize and
                // Connect run.
                IxlaLor.DeviceAssembly.SelectedDeviceName = "UniMag";
                _hardware.DeviceInitialize(gatewayUrl, gatewayUrl, m => { lock (_log) _log.AppendLine(m); });
                var reply = _hardware.Connect(new DeviceConnectRequest { DLLclass = "UniMag", configfile = configfile, autodetect = autodetect });
                return reply.response + "|" + reply.description;
            }

            public string Capabilities()
            {
                _hardware.GetDeviceCapabilities();
                // The capabilities are read from the static DeviceCaps that GetDeviceCapabilities
                // fills; its return value is not used.
                return DeviceCapabilitiesReply.DeviceCaps._debit + "|" + DeviceCapabilitiesReply.DeviceCaps._swiped;
            }

            public string ResetAndReboot()
            {
                DeviceResetReply reset = _hardware.Reset();
                DeviceRebootReply reboot = _hardware.Reboot();
                return reset.response + "|" + reset.description + "|" + reboot.response + "|" + reboot.description;
            }

            public string[] Sale(string amount)
            {
                DeviceTransactionReply reply = null;
                // ProcessTransaction answers through the callback, and the event blocks until it
                // fires or 20 seconds pass. On a timeout reply is still null, so building the
                // array below throws.
                using (var done = new ManualResetEvent(false))
                {
                    _hardware.ProcessTransaction(new DeviceTransactionConfig(), new DeviceTransactionRequest { transtype = "SALE", amount = amount },
                        r => { reply = r; done.Set(); }, s => { });
                    done.WaitOne(20000);
                }
                // Fields 4, 5 and 6 are last4, approvedamt and entrymode, the positions the tests
                // index.
                return new[] { reply.response, reply.responsecode, reply.description, reply.approved, reply.last4, reply.approvedamt, reply.entrymode };
            }
        }
    }
}
