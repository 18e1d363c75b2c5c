using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using GatewayStandIn;
using IxdaRaDevice;
using NorlaZa;
using ObteVex;
using Tests.StartChain;
using Xunit;

namespace Tests.IxdaRa
{
    /// <summary>
    /// The IxdaRa terminal stand-in, with the settings file named, and the gateway stand-in, both on
    /// free ports: what the IxdaRa and the Ixdara tests run against.
    /// </summary>
    public abstract class TerminalTests : IDisposable
    {
        protected static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private readonly GatewayServer _gateway = new GatewayServer();
        private readonly string _settingsName;
        private readonly string _settingsFile = Path.GetTempFileName();
        protected readonly string _url;
        protected DeviceServer _device;

        protected TerminalTests(string settingsName)
        {
            _settingsName = settingsName;
            int port = Ports.Free();
            _gateway.Start(port);
            _url = "http://127.0.0.1:" + port;
        }

        public void Dispose()
        {
            _gateway.Stop();
            _device?.Stop();
            File.Delete(_settingsFile);
        }

        /// <summary>Starts the terminal with its settings, changed as given ("Key=Value").</summary>
        protected int Device(params string[] changes)
        {
            string settings = File.ReadAllText(Path.Combine(Bin, _settingsName));
            foreach (string change in changes)
                settings = Regex.Replace(settings, "(?m)^" + change.Split('=')[0] + "=.*$", change);
            File.WriteAllText(_settingsFile, settings);
            _device = new DeviceServer(_settingsFile);
            _device.Start(0);
            return _device.Port;
        }

        protected string[] Received() { lock (_device.Received) return _device.Received.ToArray(); }

        /// <summary>
        /// Starts the ORDER form (a button, and a signature box if asked) as the window does, and gathers
        /// every reply to it, the later ones (a touch, a signature) too, each as
        /// "responsecode|response|description|ExitType|buttons" and "|signature" when it has one.
        /// </summary>
        protected static List<string> StartForm(Hardware hardware, bool signature)
        {
            var replies = new List<string>();
            var shown = new ManualResetEvent(false);
            hardware.ProcessFormStart(new DeviceFormRequest
            {
                FormName = "ORDER", Prompts = new[] { new FormPrompt { Id = "title", Text = "Your order", Visible = true } },
                Buttons = new[] { new FormButton { Id = "1", Text = "OK", Visible = true } },
                CheckBoxes = new FormCheckBox[0], RadioButtons = new FormRadioButton[0], TextBoxes = new FormTextBox[0],
                Inputs = signature ? new[] { new FormInput { IsSignature = true } } : null
            }, reply =>
            {
                var form = reply as DeviceFormReply;
                lock (replies)
                    replies.Add(reply.responsecode + "|" + reply.response + "|" + reply.description + "|" + form?.ExitType + "|" +
                                string.Join(",", (form?.ButtonStates ?? new FormButtonState[0]).Select(b => b.Id + "=" + b.Checked)) +
                                (string.IsNullOrEmpty(form?.Signature) ? "" : "|signature"));
                shown.Set();
            });
            shown.WaitOne(10000);
            return replies;
        }

        /// <summary>
        /// The window's Retrieve Config for the make (processor TSYS), then Configure with it:
        /// the reply expected, and the processor's D22 reaches the terminal.
        /// </summary>
        protected void ConfigureAsRetrieved(string make, Func<int, string, string> configure, string expected)
        {
            string xml;
            using (var web = new WebClient())
            {
                web.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                string reply = web.UploadString(_url + "/device.asmx/GenerateConfiguration", "deviceMake=" + make + "&terminalSerialNumber=19283746&processorName=TSYS");
                xml = XDocument.Parse(reply).Root.Element("datablock").Value;
            }

            Assert.Equal(expected, configure(Device(), xml));
            Assert.Contains(Received(), c => c.StartsWith("D22\x1A\0TSYS"));
        }
    }
}
