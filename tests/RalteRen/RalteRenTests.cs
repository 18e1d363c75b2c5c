using System;
using System.IO;
using System.Linq;
using IxlaLor;
using NorlaZa;
using ObteVex;
using RalteRenDevice;
using Tests.StartChain;
using Xunit;

namespace Tests.RalteRen
{
    /// <summary>The RalteRen tests run alone: their terminal exchanges are timed.</summary>
    [CollectionDefinition("RalteRen", DisableParallelization = true)]
    public class RalteRenCollection
    {
    }

    /// <summary>
    /// The RalteRen plug-in through ObteVex.Hardware as the window calls it, loaded from its config
    /// entry in its own AppDomain, against the terminal stand-in (and the gateway stand-in) on free
    /// ports of this machine.
    /// </summary>
    [Collection("RalteRen")]
    public class RalteRenTests : IDisposable
    {
        /// <summary>
        /// The device entry the isolated domain loads the plug-in from: its folder, assembly, type
        /// and ini file.
        /// </summary>
        private static readonly string Config = IsolatedDomain.Config(
            "<device name=\"RalteRen\" folderName=\"RalteRen\" assemblyName=\"RalteRen.dll\" typeName=\"RalteRen.RalteRenHal\">" +
            "<iniFiles><iniFile fileName=\"RalteRen.ini\" menuName=\"RalteRen (TCP/IP)\" /></iniFiles></device>");

        private readonly GatewayStandIn.GatewayServer _gateway = new GatewayStandIn.GatewayServer();
        /// <summary>
        /// Chosen once per test instance and used both to start the gateway and in the URL written
        /// for the domain.
        /// </summary>
        private readonly int _gatewayPort = Ports.Free();
        private Terminal _terminal;
        private int _terminalPort;

        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets a gateway of its own.
        /// </summary>
        public RalteRenTests()
        {
            // The plug-in blocks pool threads on its commands: enough of them from the start.
            System.Threading.ThreadPool.SetMinThreads(64, 64);
            _gateway.Start(_gatewayPort);
        }

        public void Dispose()
        {
            // Null-conditional because a test might never start a terminal.
            _terminal?.Stop();
            _gateway.Stop();
        }

        /// <summary>Starts the terminal stand-in with its settings, a setting changed where asked ("Card/Entry=Swipe").</summary>
        private void StartTerminal(params string[] changes)
        {
            // Always starts again from the file in the output folder, so changes from one call
            // never carry into the next.
            var lines = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RalteRenDevice.ini")).ToList();
            foreach (var change in changes)
            {
                // For example, "Card/Entry=Swipe" gives section "Card" and key "Entry": the '=' is
                // at index 10, so the key length is 10 − 4 − 1 = 5.
                string section = change.Substring(0, change.IndexOf('/')), key = change.Substring(section.Length + 1, change.IndexOf('=') - section.Length - 1);
                // FindIndex takes the first line in the whole file that starts with the key, and
                // it is used only if it lies after the section's header. Otherwise the setting is
                // inserted as a new line just below the header.
                int at = lines.FindIndex(l => l.StartsWith(key + "=")) is int i && i > lines.IndexOf("[" + section + "]") ? i : -1;
                if (at >= 0) lines[at] = change.Substring(section.Length + 1);
                else lines.Insert(lines.IndexOf("[" + section + "]") + 1, change.Substring(section.Length + 1));
            }
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ini");
            File.WriteAllLines(file, lines);
            _terminal = new Terminal(file);
            _terminalPort = _terminal.Start(0);
        }

        /// <summary>
        /// Connects as the window does, then runs the named job on the same Hardware. The plug-in's
        /// domain reads the ports and the job from a file beside it.
        /// </summary>
        private string Run(string job)
        {
            // The file holds three lines: the terminal port, the gateway URL with a trailing
            // slash, and the job name, which may be empty.
            return IsolatedDomain.Run(Config, () => RunInDomain(),
                ("ralteren-test.txt", _terminalPort + "\n" + "http://127.0.0.1:" + _gatewayPort + "/\n" + job));
        }

        private static string RunInDomain()
        {
            // Split on '\n', so the lines are the port, the URL and the job; an empty job still
            // gives a third, empty entry.
            var settings = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ralteren-test.txt")).Split('\n');
            var hardware = new Hardware();
            hardware.DeviceInitialize(settings[1], settings[1], message => { });
            DeviceAssembly.SelectedDeviceName = "RalteRen";
            var connect = hardware.Connect(new DeviceConnectRequest { DLLclass = "RalteRen", connectiontype = "TCPIP", ip = "127.0.0.1", port = int.Parse(settings[0]) });
            // The first line is the connect result. The job's result becomes a second line only
            // when the connect succeeded, which is why the tests read Split('\n')[1].
            string result = connect.response + "/" + connect.description;
            if (connect.response == "Success")
                result += "\n" + Jobs.Run(hardware, settings[2]);
            // Disconnects and disposes before returning, so the terminal link is released before
            // the domain goes away.
            hardware.Disconnect();
            hardware.Dispose();
            return result;
        }

        [Fact]
        public void Connects()
        {
            StartTerminal();
            string result = Run("");
            Assert.StartsWith("Success/", result);
            // Received is a list of whole messages, so this checks for a message that is exactly
            // "07.".
            Assert.Contains("07.", _terminal.Received);
        }

        [Fact]
        public void ChipSaleApprovedWithTheReplyTagsSentToTheCard()
        {
            StartTerminal();
            string result = Run("sale");
            // The second line reads
            // response/approved/authcode/entrymode/description/approvedamt/cashback, as Jobs.Run
            // builds it.
            Assert.StartsWith("Success/Y/", result.Split('\n')[1]);
            Assert.Contains("Chip", result);
            // The gateway's reply tags went back to the card: the approval (8A "00") and the issuer data (91).
            string authorizationResponse = _terminal.Received.Single(m => m.StartsWith("33.04."));
            Assert.Contains("T8A:02:h3030", authorizationResponse);
            Assert.Contains("T91:0A:h", authorizationResponse);
        }

        [Fact]
        public void ChipRefundApprovedOnceTheCardIsTakenOut()
        {
            StartTerminal();
            string result = Run("credit");
            Assert.StartsWith("Success/Y/", result.Split('\n')[1]);
            // The last two fields are the approved amount and the cash back: the full 12.34 and no
            // cash back.
            Assert.EndsWith("/12.34/0.00", result);
            Assert.DoesNotContain(_terminal.Received, m => m.StartsWith("33.04."));
        }

        [Fact]
        public void ChipSaleWithCashBackChosenOnThePad()
        {
            // A common debit card whose usage control allows cash back; the customer picks another
            // amount on the cash back form and keys 5.00.
            StartTerminal("Card/Aid=A0000000980840", "Tags/9F07=FFC0");
            string result = Run("cashback");
            Assert.StartsWith("Success/Y/", result.Split('\n')[1]);
            // 12.34 sale plus 5.00 cash back gives an approved amount of 17.34.
            Assert.EndsWith("/17.34/5.00", result);
        }

        [Fact]
        public void ChipSaleWithTheThirdCashBackPresetChosen()
        {
            // RalteRen's presets are $20, $40, $80 and $100: the third gives 80.00 cash back.
            StartTerminal("Card/Aid=A0000000980840", "Tags/9F07=FFC0", "Forms/CASHB.K3Z=3");
            string result = Run("cashback");
            Assert.StartsWith("Success/Y/", result.Split('\n')[1]);
            // 12.34 sale plus 80.00 cash back gives 92.34.
            Assert.EndsWith("/92.34/80.00", result);
        }

        [Fact]
        public void KeyedSaleApprovedWithTheKeyedCard()
        {
            StartTerminal();
            string result = Run("keyed");
            Assert.StartsWith("Success/Y/", result.Split('\n')[1]);
            Assert.Contains("/Keyed/", result);
            Assert.Contains(_terminal.Received, m => m.StartsWith("23.") && m.EndsWith("\u001CH"));
        }

        [Fact]
        public void DeferredAmountApproved()
        {
            StartTerminal();
            string result = Run("deferred");
            Assert.StartsWith("Success/Y/", result.Split('\n')[1]);
            Assert.EndsWith("/9.99/0.00", result);
        }

        [Fact]
        public void SwipeSaleApproved()
        {
            StartTerminal("Card/Entry=Swipe", "Card/ServiceCode=101");
            string result = Run("sale");
            Assert.StartsWith("Success/Y/", result.Split('\n')[1]);
            Assert.Contains(_terminal.Received, m => m.StartsWith("23."));
            Assert.DoesNotContain(_terminal.Received, m => m.StartsWith("33.00."));
        }

        [Fact]
        public void ChipSaleShowsAFeeMessageCutToThePrintableWidth()
        {
            // The M5000's screen is 25 wide with 22 printable: the fee's message, 24 long, is cut to 22.
            StartTerminal();
            string result = Run("fee");
            Assert.StartsWith("Success/Y/", result.Split('\n')[1]);
            // The message is the label's text after its '|'. Its first 22 characters end at
            // "appli".
            Assert.Contains(_terminal.Received, m => m.StartsWith("28.") && m.EndsWith("Card fee of 1.00 appli"));
        }

        [Fact]
        public void CardDeclinesAnApprovedSale()
        {
            StartTerminal("Card/Decision=Decline");
            string result = Run("sale");
            Assert.DoesNotContain("/Y/", result.Split('\n')[1]);
        }

        [Fact]
        public void CancelWhileTheTerminalWaitsForTheCard()
        {
            StartTerminal("Card/Entry=None");
            // The cancel job's line is the cancel's response, then the sale's response and
            // description.
            var result = Run("cancel").Split('\n')[1];
            // The cancel succeeded; the sale ended as cancelled.
            Assert.StartsWith("Success/Error/Cancel", result);
            // The card read was sent, and the cancel reset the terminal after it.
            int cardRead = _terminal.Received.FindIndex(m => m.StartsWith("23."));
            // FindLastIndex finds the last "15." message, which must come after the first card
            // read.
            Assert.True(cardRead >= 0 && _terminal.Received.FindLastIndex(m => m.StartsWith("15.")) > cardRead);
        }

        [Fact]
        public void ResetRebootConfigure()
        {
            StartTerminal();
            Assert.StartsWith("Success", Run("reset").Split('\n')[1]);
            StartTerminal();
            Assert.StartsWith("Success", Run("reboot").Split('\n')[1]);
            Assert.Contains("97.", _terminal.Received);
            StartTerminal();
            Assert.StartsWith("Success", Run("configure").Split('\n')[1]);
            // The hex sent by the configure job arrives as this exact text, decoded back to ASCII.
            Assert.Contains("60.0014\u001C0004\u001CAcmeProcessor", _terminal.Received);
        }

        [Fact]
        public void ShowsAForm()
        {
            StartTerminal();
            string result = Run("form");
            // The form job's result is the form reply's response and description.
            Assert.StartsWith("SUCCESS/CONFIRM.K3Z", result.Split('\n')[1]);
            Assert.Contains(_terminal.Received, m => m.StartsWith("24.CONFIRM.K3Z"));
        }
    }

    /// <summary>The jobs the window runs after connecting, by name.</summary>
    internal static class Jobs
    {
        /// <summary>
        /// An expression-bodied property builds a new config on every read, so one job's changes
        /// never reach another job.
        /// </summary>
        private static DeviceTransactionConfig SaleConfig => new DeviceTransactionConfig
        {
            cfg_credit = "1", cfg_gift = "0", cfg_loyalty = "0", cfg_EBT = "0", cfg_FoodStamps = "0", cfg_WIC = "0", cfg_tip = "0",
            cfg_surcharge = "0", cfg_convenienceFee = "0", cfg_totals = "0", cfg_signature = "0", cfg_receipt = "0", cfg_requireEncryption = "0",
            cfg_PINdebit = "0", cfg_emvEnabled = "1", cfg_swipeEnabled = "1", cfg_contactlessMode = "0", cfg_cashback = "0",
            cfg_deferredAmount = "0", cfg_quickchip = "0", cfg_emvConnectivityStatus = "1", cfg_emvMerchantDecision = "0"
        };

        public static string Run(Hardware hardware, string job)
        {
            // Job names come from the third line of the settings file. An empty name reaches the
            // default branch.
            switch (job)
            {
                // These six jobs share one sale flow, differing only in the config, the request
                // and the call made.
                case "sale":
                case "credit":
                case "cashback":
                case "deferred":
                case "keyed":
                case "fee":
                    // Asynchronously, so that a flow that never ends fails the test instead of hanging it.
                    DeviceTransactionReply reply = null;
                    var replied = new System.Threading.ManualResetEvent(false);
                    var config = SaleConfig;
                    config.cfg_cashback = job == "cashback" ? "1" : "0";
                    config.cfg_deferredAmount = job == "deferred" ? "1" : "0";
                    // Only the credit job sends its own name as the transaction type; every other
                    // job in this group sends "sale" for 12.34.
                    var request = new DeviceTransactionRequest { transtype = job == "credit" ? job : "sale", amount = "12.34" };
                    if (job == "fee")
                    {
                        // The text after '|' is the message; at 24 characters it is longer than
                        // the screen prints.
                        config.cfg_convenienceFeeLabel = "Fee|Card fee of 1.00 applies";
                        request.conveniencefee = "1.00";
                    }
                    Action<DeviceTransactionReply> onReply = r => { reply = r; replied.Set(); };
                    // The keyed job uses its own keyed config and ignores the sale config built
                    // above.
                    if (job == "keyed")
                        hardware.ProcessKeyedTransaction(new DeviceKeyedTransactionConfig { cfg_cvv2prompt = "1" }, request, onReply, _ => { });
                    else
                        hardware.ProcessTransaction(config, request, onReply, _ => { });
                    if (job == "deferred")
                    {
                        // The host sends the amount once it knows it, while the card is read.
                        System.Threading.Thread.Sleep(2000);
                        hardware.DeviceSetDeferredAmount(new DeviceDeferredAmountRequest { amount = "9.99" });
                    }
                    // A flow that never replies within 30 s gives "no reply" as the job's result.
                    if (!replied.WaitOne(30000)) return "no reply";
                    // This is the field order the tests split and match on.
                    return reply.response + "/" + reply.approved + "/" + reply.authcode + "/" + reply.entrymode + "/" + reply.description + "/" + reply.approvedamt + "/" + reply.cashback;
                case "cancel":
                    // A sale cancelled while the terminal waits for the card.
                    DeviceTransactionReply cancelled = null;
                    var ended = new System.Threading.ManualResetEvent(false);
                    hardware.ProcessTransaction(SaleConfig, new DeviceTransactionRequest { transtype = "sale", amount = "12.34" }, r => { cancelled = r; ended.Set(); }, _ => { });
                    // Gives the sale time to send its card read before the cancel.
                    System.Threading.Thread.Sleep(3000);
                    var cancel = hardware.TransactionCancel();
                    ended.WaitOne(20000);
                    // Null-conditional, so a sale that has not ended within 20 s leaves its two
                    // fields empty.
                    return cancel.response + "/" + cancelled?.response + "/" + cancelled?.description;
                case "reset":
                    var reset = hardware.Reset();
                    return reset.response + "/" + reset.description;
                case "reboot":
                    var reboot = hardware.Reboot();
                    return reboot.response + "/" + reboot.description;
                case "configure":
                    // A configuration write (60) sent through to the terminal.
                    string command = string.Concat(System.Text.Encoding.ASCII.GetBytes("60.0014\u001C0004\u001CAcmeProcessor").Select(b => b.ToString("X2")));
                    var configure = hardware.Configure("<TaldeToTerminalConfig><INGNAR><Commands><Command action=\"Send\">" + command +
                                                       "</Command></Commands></INGNAR></TaldeToTerminalConfig>");
                    return configure.response + "/" + configure.description;
                case "form":
                    string formReply = null;
                    var done = new System.Threading.ManualResetEvent(false);
                    hardware.ProcessFormStart(new DeviceFormRequest
                    {
                        FormName = "CONFIRM.K3Z",
                        Prompts = new[] { new FormPrompt { Id = "PROMPTLINE1", Text = "Agree?" } },
                        Buttons = new[] { new FormButton { Id = "btnY", Text = "Yes" } },
                        Inputs = new FormInput[0], CheckBoxes = new FormCheckBox[0], RadioButtons = new FormRadioButton[0], TextBoxes = new FormTextBox[0]
                    }, reply => { formReply = reply.response + "/" + reply.description; done.Set(); });
                    // Waits up to 10 s; if no reply comes in that time, formReply stays null.
                    done.WaitOne(10000);
                    // Ends the form whether or not its reply arrived.
                    hardware.ProcessFormEnd(reply => { });
                    return formReply;
                // Any other name, including the empty one used by Connects, runs no job and
                // returns an empty result.
                default:
                    return "";
            }
        }
    }
}
