/*
 * Drives the IxdaRa plug-in through ObteVex.Hardware from a Window object created in a fresh
 * AppDomain for each InWindow call. The tests check both the reply fields and the commands the
 * terminal received. Each InWindow connects to the given terminal port, runs one lambda and then
 * unloads the domain, so plug-in state lasts no longer than that call. Window is marshalled by
 * reference, so its calls run inside that domain and only strings and string arrays come back. A
 * sale's reply arrives through a callback that stores it and sets an event, and WaitSale blocks on
 * that event. Form tests rely on fixed sleeps for the terminal's events to arrive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using NorlaZa;
using ObteVex;
using Xunit;

namespace Tests.IxdaRa
{
    /// <summary>
    /// The IxdaRa plug-in (GalreRo) through ObteVex.Hardware as the window calls it, on the terminal
    /// stand-in and the gateway stand-in, both started here on free ports. IxlaLor loads one plug-in
    /// per process, so the window's calls run in an AppDomain of their own.
    /// </summary>
    public class IxdaRaTests : TerminalTests
    {
        public IxdaRaTests() : base("IxdaRaDevice.ini")
        {
        }

        /// <summary>
        /// Creates the domain with Bin as its base, so the plug-in's assemblies load there. It then
        /// unwraps a Window proxy and connects before running the lambda; a Connect reply that does
        /// not name the MX915 fails the test before run. The finally block unloads the domain even
        /// when an assertion throws.
        /// </summary>
        private T InWindow<T>(int port, Func<Window, T> run)
        {
            var domain = AppDomain.CreateDomain("IxdaRa", null, new AppDomainSetup { ApplicationBase = Bin });
            try
            {
                var window = (Window)domain.CreateInstanceAndUnwrap(typeof(Window).Assembly.FullName, typeof(Window).FullName);
                Assert.Equal("Success|OK|MX915", window.Connect(_url, port));
                return run(window);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void ConnectAsksTheTerminalWhoItIs()
        {
            // The lambda does nothing, so only the commands sent while connecting are compared, in
            // order; \x1C is the ASCII field separator inside a command.
            InWindow(Device(), w => 0);

            Assert.Equal(new[] { "72", "72", "S95\x1C" + "01", "XVER", "S09\x1C", "S14 \x1CWELCOME\x1C \x1C " }, Received());
        }

        [Fact]
        public void SwipedSaleIsApprovedByTheGateway()
        {
            // The reply array holds response, responsecode, approved, approvedamt, last4,
            // entrymode, keyed and pindebit, in WaitSale's order.
            string[] reply = InWindow(Device(), w => w.Sale(false, "SALE", "12.34", 0));

            Assert.Equal(new[] { "Success", "0", "Y", "12.34", "5454", "Swiped", "No", "No" }, reply);
            Assert.Contains(Received(), c => c.StartsWith("S160\x1C" + "0112"));
        }

        [Fact]
        public void ChipSaleGoesOnlineAndTheCardConfirms()
        {
            string[] reply = InWindow(Device(), w => w.Sale(true, "SALE", "20.00", 0));

            Assert.Equal(new[] { "Success", "0", "Y", "20.00", "0434", "Chip Read", "No", "No" }, reply);
            string[] sent = Received();
            // Keeps only the commands that start with C3 or equal I02 and compares their first
            // three characters, so the order is checked while their data is ignored.
            Assert.Equal(new[] { "C30", "C32", "C36", "C34", "I02" }, sent.Where(c => c.StartsWith("C3") || c == "I02").Select(c => c.Substring(0, 3)).ToArray());
            // The host's approval code (8A "00") reaches the card in C34.
            Assert.Contains("\x8A\x02" + "00", sent.First(c => c.StartsWith("C34")));
        }

        [Fact]
        public void CashBackChosenOnThePadIsCountedOnce()
        {
            // The 20.00 sale with CashbackCents=500 is approved for 25.00, so the 5.00 cash back
            // is added to the amount once, not twice.
            string[] reply = InWindow(Device("ChipAid=A0000000042203", "ChipAuc=FFC0", "CashbackCents=500"), w => w.Sale(true, "SALE", "20.00", 0, cashback: true));

            Assert.Equal(new[] { "Success", "0", "Y", "25.00" }, reply.Take(4).ToArray());
        }

        [Fact]
        public void CardSwipedAtTheChipPromptIsReadAsASwipe()
        {
            string[] reply = InWindow(Device("Card=swipe"), w => w.Sale(true, "SALE", "12.34", 0));

            Assert.Equal(new[] { "Success", "0", "Y", "12.34", "5454", "Swiped" }, reply.Take(6).ToArray());
            Assert.Contains(Received(), c => c.StartsWith("S20"));
        }

        [Fact]
        public void ChipCardDeclinesOfflineWithoutGoingOnline()
        {
            // After the card declines offline, no C34 command may have been sent.
            string[] reply = InWindow(Device("ChipDeclines=1"), w => w.Sale(true, "SALE", "20.00", 0));

            Assert.Equal(new[] { "Fail", "1", "N" }, reply.Take(3).ToArray());
            Assert.DoesNotContain(Received(), c => c.StartsWith("C34"));
        }

        [Fact]
        public void TappedCardIsReadWithSwipeOrTap()
        {
            string[] reply = InWindow(Device("Tapped=1"), w => w.Sale(false, "SALE", "4.00", 0, tap: true));

            Assert.Equal(new[] { "Success", "0", "Y", "4.00", "5454", "Contactless MSR" }, reply.Take(6).ToArray());
            // The exact S20 command carrying the amount 4.00 must have been sent.
            Assert.Contains(Received(), c => c == "S20\x1C" + "4.00");
        }

        [Fact]
        public void KeyedSaleSendsTheCardNumber()
        {
            string[] reply = InWindow(Device(), w => w.Keyed("5.00"));

            // The keyed reply reports keyed as Yes; in Keyed's config, cfg_cvv2prompt is the only
            // prompt set to 1.
            Assert.Equal(new[] { "Success", "0", "Y", "5.00", "1111", "Keyed", "Yes", "No" }, reply);
            Assert.Contains(Received(), c => c.StartsWith("S160\x1C" + "0111\x1C" + "1"));
        }

        [Fact]
        public void VoidOfAnUnknownSaleIsDeclined()
        {
            // Gateid 999 names no earlier sale, and the void of it must be declined.
            string[] reply = InWindow(Device(), w => w.Sale(false, "VOID", "1.00", 999));

            Assert.Equal(new[] { "Fail", "1", "N" }, reply.Take(3).ToArray());
        }

        [Fact]
        public void CancelWhileWaitingForTheCardEndsTheSale()
        {
            // CardDelayMs holds the card back for 15 seconds while Cancel is sent after 2.5.
            // Cancel's reply comes first in the array, followed by the sale's own reply, which
            // must carry Error and code 2.
            string[] reply = InWindow(Device("CardDelayMs=15000"), w =>
            {
                w.StartSale(false, "SALE", "3.00");
                Thread.Sleep(2500);
                string cancel = w.Cancel();
                return new[] { cancel }.Concat(w.WaitSale()).ToArray();
            });

            Assert.Equal(new[] { "Success|Transaction Cancelled", "Error", "2" }, reply.Take(3).ToArray());
            Assert.Contains(Received(), c => c == "S00");
        }

        [Fact]
        public void ResetAndConfigureAreAnsweredByTheTerminal()
        {
            // Three calls run on the same window: a reset, a configuration with one Send followed
            // by a Reboot, and a configuration whose Erase action is refused as invalid command
            // number 1.
            string[] replies = InWindow(Device(), w => new[]
            {
                w.Reset(),
                w.Configure("<TaldeToTerminalConfig><IxdaRa><Commands><Command action=\"Send\">44303131</Command><Command action=\"Reboot\"/></Commands></IxdaRa></TaldeToTerminalConfig>"),
                w.Configure("<TaldeToTerminalConfig><IxdaRa><Commands><Command action=\"Erase\"/></Commands></IxdaRa></TaldeToTerminalConfig>")
            });

            // Reset answers with upper-case SUCCESS while Configure answers with Success, and each
            // is expected exactly as written.
            Assert.Equal(new[] { "SUCCESS|OK", "Success|OK", "Error|Error On Command #1, Invalid Command" }, replies);
            Assert.Contains(Received(), c => c == "XRSTAPP");
            Assert.Contains(Received(), c => c == "D011");
        }

        [Fact]
        public void ConfigurationOfSendsOnlyIsAnswered()
        {
            string reply = InWindow(Device(), w => w.Configure("<TaldeToTerminalConfig><IxdaRa><Commands><Command action=\"Send\">44303131</Command></Commands></IxdaRa></TaldeToTerminalConfig>"));

            Assert.Equal("Success|OK", reply);
        }

        [Fact]
        public void ConfigurationRetrievedFromTheGatewayIsApplied()
        {
            // The helper supplies a port and the XML retrieved from the gateway, and expects
            // Configure to answer Success|OK.
            ConfigureAsRetrieved("IxdaRa", (port, xml) => InWindow(port, w => w.Configure(xml)), "Success|OK");
        }

        [Fact]
        public void SignatureBoxOnAFormGetsTheSignature()
        {
            string log = InWindow(Device(), w => w.Form(signature: true));

            // The signature comes to the host after the form's own replies.
            Assert.Contains("|SUCCESS|'GetSignatureData'|", log);
            Assert.Contains("|signature\n", log);
        }

        [Fact]
        public void FormIsShownItsButtonReportedItsLinesAddedAndItEnds()
        {
            // With TickCheckBox=2, check box 2 is reported as ticked as well as button 1 being
            // pressed.
            string log = InWindow(Device("TickCheckBox=2"), w => w.Form());

            // The batch's reply first; the customer's check box and button press (XEVT) reach the host later.
            Assert.StartsWith("0|SUCCESS|'CommandBatch'", log);
            Assert.Contains("|SUCCESS|ORDER||2=1\n", log);
            Assert.Contains("|SUCCESS|ORDER||1=1\n", log);
            string[] sent = Received();
            Assert.Contains(sent, c => c.StartsWith("XBATCH\x1CXIFM\x1C" + "ORDER"));
            Assert.Contains("XALI\x1Clist\x1C" + "1\x1C" + "Coffee 2.50\x1C" + "1", sent);
            // XCLS, sent when the form ends, must be the very last command.
            Assert.Equal("XCLS", sent.Last());
        }

        [Fact]
        public void ButtonPressedWithNoValueStillNamesTheForm()
        {
            // With PressValue empty, the event still names ORDER and button 1, with nothing after
            // the equals sign.
            string log = InWindow(Device("PressValue="), w => w.Form());

            Assert.Contains("|SUCCESS|ORDER||1=\n", log);
        }

        [Fact]
        public void DebitChosenAtTheMenuAsksForThePin()
        {
            // MenuKey=12 chooses debit at the menu, and reply[7], the pindebit field, must be Yes.
            string[] reply = InWindow(Device("MenuKey=12"), w => w.Sale(false, "SALE", "7.00", 0, debit: true));

            Assert.Equal(new[] { "Success", "0", "Y", "7.00" }, reply.Take(4).ToArray());
            Assert.Equal("Yes", reply[7]);
            Assert.Contains(Received(), c => c == "Z62.5454545454545454\x1C" + "0412NENTER PIN\x1C\x1CPROCESSING...");
        }

        [Fact]
        public void HealthCardAmountsFromThePosReplaceTheSaleOrRefuseIt()
        {
            // Both sales run on the same window. An 8.00 Amount with a 6.00 prescription is
            // approved for 8.00 instead of 10.00. A 9.00 prescription is more than 8.00, so that
            // sale ends with Error and code 2.
            string[][] replies = InWindow(Device(), w => new[]
            {
                w.Sale(false, "SALE", "10.00", 0, iias: "Amount=8.00,AmtPrescr4U=6.00"),
                w.Sale(false, "SALE", "10.00", 0, iias: "Amount=8.00,AmtPrescr4U=9.00")
            });

            Assert.Equal(new[] { "Success", "0", "Y", "8.00" }, replies[0].Take(4).ToArray());
            Assert.Equal(new[] { "Error", "2" }, replies[1].Take(2).ToArray());
        }

        /// <summary>
        /// Credit and swipe are always on and gift, loyalty, tip and the other options off. The
        /// flags turn on EMV, PIN debit, MSD contactless and cash back.
        /// </summary>
        private static DeviceTransactionConfig Config(bool emv, bool debit = false, bool tap = false, bool cashback = false)
        {
            return new DeviceTransactionConfig
            {
                cfg_credit = "1", cfg_PINdebit = debit ? "1" : "0", cfg_gift = "0", cfg_loyalty = "0", cfg_emvEnabled = emv ? "1" : "0", cfg_swipeEnabled = "1",
                cfg_contactlessMode = tap ? "MSD" : "None", cfg_cashback = cashback ? "1" : "0", cfg_tip = "0", cfg_totals = "0", cfg_signature = "0", cfg_receipt = "0",
                cfg_surcharge = "0", cfg_requireEncryption = "0", cfg_emvMerchantDecision = "0", cfg_emvConnectivityStatus = ""
            };
        }

        /// <summary>The window's calls, made in the test's AppDomain.</summary>
        public class Window : MarshalByRefObject
        {
            /// <summary>
            /// Each Window owns one Hardware. _log gathers the plug-in's messages under a lock,
            /// because callbacks can add to it while a test reads it.
            /// </summary>
            private readonly Hardware _hardware = new Hardware();
            private readonly StringBuilder _log = new StringBuilder();
            /// <summary>
            /// The transaction callback sets _reply and signals _done. StartSale clears both before
            /// every sale.
            /// </summary>
            private DeviceTransactionReply _reply;
            private readonly ManualResetEvent _done = new ManualResetEvent(false);

            public string Connect(string gatewayUrl, int port)
            {
                // Both gateway URLs go to the same server, and each message is appended as its own
                // line.
                _hardware.DeviceInitialize(gatewayUrl, gatewayUrl, m => { lock (_log) _log.AppendLine(m); });
                var reply = _hardware.Connect(new DeviceConnectRequest { DLLclass = "IxdaRa", configfile = "IxdaRa.ini", ip = "127.0.0.1", port = port });
                return reply.response + "|" + reply.description + "|" + reply.deviceModel;
            }

            public void StartSale(bool emv, string transtype, string amount, int gateid = 0, bool debit = false, string iias = null, bool tap = false, bool cashback = false)
            {
                _done.Reset();
                _reply = null;
                // The IIAS lookup ignores the BIN and turns "key=value" pairs separated by commas
                // into a dictionary. The status callback drops everything, and the last argument
                // is passed as null.
                _hardware.ProcessTransaction(Config(emv, debit, tap, cashback), new DeviceTransactionRequest { transtype = transtype, amount = amount, gateid = gateid },
                    r => { _reply = r; _done.Set(); }, s => { },
                    iias == null ? null : (Func<string, System.Collections.Generic.Dictionary<string, string>>)(bin => iias.Split(',').ToDictionary(p => p.Split('=')[0], p => p.Split('=')[1])), null);
            }

            public string[] WaitSale()
            {
                // Waits at most 30 seconds. If no reply has come by then, _reply is still null and
                // an empty array is returned, which makes the tests' Take and index checks fail.
                _done.WaitOne(30000);
                return _reply == null ? new string[0] : new[] { _reply.response, _reply.responsecode, _reply.approved, _reply.approvedamt, _reply.last4, _reply.entrymode, _reply.keyed, _reply.pindebit };
            }

            public string[] Sale(bool emv, string transtype, string amount, int gateid, bool debit = false, string iias = null, bool tap = false, bool cashback = false)
            {
                StartSale(emv, transtype, amount, gateid, debit, iias, tap, cashback);
                return WaitSale();
            }

            public string[] Keyed(string amount)
            {
                _done.Reset();
                var cfg = new DeviceKeyedTransactionConfig { cfg_credit = "1", cfg_gift = "0", cfg_loyalty = "0", cfg_receipt = "0", cfg_signature = "0", cfg_surcharge = "0",
                    cfg_tip = "0", cfg_totals = "0", cfg_addressprompt = "0", cfg_zipprompt = "0", cfg_cvv2prompt = "1", cfg_requireEncryption = "0" };
                _hardware.ProcessKeyedTransaction(cfg, new DeviceTransactionRequest { transtype = "SALE", amount = amount }, r => { _reply = r; _done.Set(); }, s => { });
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
                return reply.response + "|" + reply.description;
            }

            public string Configure(string xml)
            {
                var reply = _hardware.Configure(xml);
                return reply.response + "|" + reply.description;
            }

            public string Form(bool signature = false)
            {
                // StartForm returns the list that the form's callbacks fill. It is locked together
                // with the log when read, since replies may still be arriving.
                List<string> replies = StartForm(_hardware, signature);
                Thread.Sleep(1500);     // the customer presses the button, or signs
                _hardware.ProcessFormLineItem(new DeviceFormLineItemRequest { ControlId = "list", LineItems = new[] { new FormLineItem { LineNumber = 1, Text = "Coffee 2.50" } } }, r => { });
                Thread.Sleep(1000);
                _hardware.ProcessFormEnd(r => { });
                Thread.Sleep(1000);
                // Returns the form's replies one per line, followed by the collected log, so a
                // test can search the whole text at once.
                lock (_log) lock (replies) return string.Join("\n", replies) + "\n" + _log;
            }
        }
    }
}
