/*
 * Runs the hardware exerciser's Form1 in its own AppDomain, built from a temp copy of the test
 * binaries. That folder holds a one-device TaldeToDeviceAssembly.config whose plug-in folder does
 * not exist, a Test.ini, and a window.config whose RetrieveConfigUrl uses the given port.
 * WindowTests.Run prepares the folder and passes a scenario name to WindowRunner inside the
 * domain. WindowRunner shows the form on an STA thread, works its private controls by field name
 * through reflection, and returns a string array. Message boxes are read and closed by WinForms
 * timers on that same thread, so no scenario waits on a dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests.Window
{
    /// <summary>
    /// The window, created as Program creates it, in its own AppDomain whose folder holds the
    /// program with a TaldeToDeviceAssembly.config of one device (its plug-in is not there), so the
    /// once-only device choice of IxlaLor stays in that domain. WinForms needs a display: run the
    /// suite under xvfb-run -a.
    /// </summary>
    public class WindowTests
    {
        const string Device = "IxdaRa Test";

        /// <summary>
        /// Only the retrieve scenario uses port, both in window.config's URL and for its listener;
        /// the other scenarios keep the default.
        /// </summary>
        static string[] Run(string scenario, int port = 9)
        {
            // A missing display fails here with a readable message instead of a WinForms error, on
            // any platform other than Windows.
            Assert.True(Environment.OSVersion.Platform == PlatformID.Win32NT || Environment.GetEnvironmentVariable("DISPLAY") != null,
                "The window tests need a display: run dotnet test under xvfb-run -a.");
            string dir = Path.Combine(Path.GetTempPath(), "window-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Only .dll, .exe and .so files are copied, so the only config files the domain sees
            // are the ones written below.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory)
                         .Where(f => f.EndsWith(".dll") || f.EndsWith(".exe") || f.EndsWith(".so")))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(dir, "TaldeToDeviceAssembly.config"),
                "<configuration><configSections><section name=\"deviceAssemblySection\" type=\"IxlaLor.DeviceAssemblySection, IxlaLor\" /></configSections>" +
                "<deviceAssemblySection><devices><device name=\"" + Device + "\" folderName=\"Absent\" assemblyName=\"Absent.dll\" typeName=\"Absent.Device\">" +
                "<iniFiles><iniFile fileName=\"Test.ini\" menuName=\"Test\" /></iniFiles></device></devices></deviceAssemblySection></configuration>");
            // The make line lets Connect get past the make check, so it fails only when it loads
            // the absent plug-in.
            File.WriteAllText(Path.Combine(dir, "Test.ini"), "[Device]\r\nmake=IxdaRa\r\nConnectionType=TCPIP\r\n[TCPIP]\r\nIP=127.0.0.1\r\nPORT=9\r\n");

            File.WriteAllText(Path.Combine(dir, "window.config"), "<configuration><appSettings><add key=\"RetrieveConfigUrl\" value=\"http://127.0.0.1:" +
                port + "/device.asmx/GenerateConfiguration\" /></appSettings></configuration>");
            // Setting ConfigurationFile makes window.config the domain's configuration, which
            // supplies RetrieveConfigUrl as an appSetting.
            AppDomain domain = AppDomain.CreateDomain("window", null, new AppDomainSetup { ApplicationBase = dir, ConfigurationFile = Path.Combine(dir, "window.config") });
            try
            {
                // Tests.dll is loaded from the copied folder, which is the domain's
                // ApplicationBase, so the runner and the form resolve their assemblies from there.
                var runner = (WindowRunner)domain.CreateInstanceFromAndUnwrap(Path.Combine(dir, "Tests.dll"), typeof(WindowRunner).FullName);
                return runner.Run(scenario, port);
            }
            finally
            {
                AppDomain.Unload(domain);
                // The delete is best effort: IO and access errors are swallowed, so a file that
                // cannot be removed yet does not fail a test that passed.
                try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        [Fact]
        public void ShowsTheConfiguredDevices()
        {
            // The one configured device appears in the main device list and again in the quick
            // device list.
            Assert.Equal(new[] { Device, Device }, Run("devices"));
        }

        [Fact]
        public void ConnectIsNotOfferedBeforeADeviceIsChosen()
        {
            // Connect and the quick sale stay disabled; a click does nothing.
            Assert.Equal(new[] { "False", "False", "Not Connected" }, Run("no device"));
        }

        [Fact]
        public void ConnectShowsTheReplyOfHardwareConnect()
        {
            // The INI lists of the chosen device fill in; Connect reaches ObteVex.Hardware.Connect,
            // which reads the INI's make and then cannot load the absent plug-in.
            string[] result = Run("connect");
            Assert.Equal("Test.ini", result[0]);
            Assert.StartsWith("Error: ", result[1]);
            Assert.DoesNotContain("make", result[1]);
        }

        [Fact]
        public void FormsTabIsRefusedWithoutAnIngenicoOrIxdaRa()
        {
            string[] result = Run("forms");
            Assert.Equal("Transaction", result[0]);
            Assert.Contains("Operation Canceled", result[1]);
        }

        [Fact]
        public void RetrieveConfigShowsAFailedRequestOnce()
        {
            // The gateway takes the request and drops it; a second click while it is pending does
            // nothing, and the failure is one message, not a crash.
            string[] result = Run("retrieve", StartChain.Ports.Free());
            // The two entries are the text of the single message box, then the configure box,
            // which must stay empty.
            Assert.Equal(2, result.Length);
            Assert.Contains("Unable to Retrieve Config", result[0]);
            Assert.Equal("", result[1]);
        }
    }

    /// <summary>Runs inside the window's AppDomain, on an STA thread as Program.Main does.</summary>
    public class WindowRunner : MarshalByRefObject
    {
        /// <summary>
        /// WinForms needs an STA thread, so RunOnSta runs on a new one and is joined. Its exception
        /// is rethrown as a plain Exception carrying error.ToString(), which keeps the inner type,
        /// message and stack trace as text.
        /// </summary>
        public string[] Run(string scenario, int port)
        {
            string[] result = null;
            Exception error = null;
            var thread = new Thread(() =>
            {
                try { result = RunOnSta(scenario, port); }
                catch (Exception e) { error = e; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null)
                throw new Exception(error.ToString());
            return result;
        }

        /// <summary>
        /// A wrong field name makes GetField return null, so GetValue throws instead of returning a
        /// default.
        /// </summary>
        static T Get<T>(Form form, string name) =>
            (T)form.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);

        static string[] RunOnSta(string scenario, int port)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The form is shown and given one DoEvents pass, so its Load has run and pending
            // messages are handled before any control is read.
            using (var form = new Exerciser_for_Hardware.Form1())
            {
                form.Show();
                Application.DoEvents();
                var label = Get<Label>(form, "lblConnectionStatus");
                switch (scenario)
                {
                    case "devices":
                        return Get<ComboBox>(form, "cmbDevice").Items.Cast<string>()
                            .Concat(Get<ComboBox>(form, "cmbQuickDevice").Items.Cast<string>()).ToArray();
                    case "no device":
                        // PerformClick does nothing on a disabled button, so the status label
                        // keeps its initial text.
                        var connect = Get<Button>(form, "btnReconnect");
                        connect.PerformClick();
                        return new[] { connect.Enabled.ToString(), Get<Button>(form, "btnQuickSubmit").Enabled.ToString(), label.Text };
                    case "connect":
                        // Choosing the first device fills cmbINI; its selected item and the status
                        // label after the click are returned.
                        Get<ComboBox>(form, "cmbDevice").SelectedIndex = 0;
                        Get<Button>(form, "btnReconnect").PerformClick();
                        return new[] { (string)Get<ComboBox>(form, "cmbINI").SelectedItem, label.Text };
                    case "retrieve":
                        // Each message box shown is read (Mono keeps its text in msgbox_text) and
                        // closed; the first tick drops the pending request and clicks Retrieve again.
                        var gateway = new TcpListener(IPAddress.Loopback, port);
                        gateway.Start();
                        var retrieve = Get<Button>(form, "btnRetrieveConfig");
                        var shown = new System.Collections.Generic.List<string>();
                        var ticks = new System.Windows.Forms.Timer { Interval = 200 };
                        ticks.Tick += (s, e) =>
                        {
                            // Any open form other than the main one is a message box; its text is
                            // recorded, or null when the field is absent, and the box is closed.
                            foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray())
                            {
                                shown.Add(open.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(open) as string);
                                open.Close();
                            }
                            // Nulling the listener means only the first tick stops it and clicks
                            // again; later ticks only close boxes. BeginInvoke queues the second
                            // click so it runs from the message loop after this tick returns.
                            if (gateway == null) return;
                            gateway.Stop();
                            gateway = null;
                            form.BeginInvoke((Action)retrieve.PerformClick);
                        };
                        Get<ComboBox>(form, "cmbMake").SelectedIndex = 0;
                        Get<ComboBox>(form, "cmbRetrieveConfigProcessor").SelectedIndex = 0;
                        Get<TabControl>(form, "tabControl1").SelectedTab = Get<TabPage>(form, "tabPageConfigure");
                        ticks.Start();
                        retrieve.PerformClick();
                        // Ten rounds of 50 ms, about half a second, let the 200 ms timer tick
                        // about twice and the queued click run before results are collected.
                        for (int i = 0; i < 10; i++) { Thread.Sleep(50); Application.DoEvents(); }
                        ticks.Stop();
                        return shown.Concat(new[] { Get<RichTextBox>(form, "richTextBoxConfigure").Text }).ToArray();
                    default:
                        // The refusal is a message box; a timer on this thread reads its caption and
                        // closes it.
                        string message = null;
                        // The timer is started before the tab change because selecting the last
                        // tab shows a modal box, and that box's message loop runs this timer while
                        // the assignment waits.
                        var timer = new System.Windows.Forms.Timer { Interval = 100 };
                        timer.Tick += (s, e) =>
                        {
                            foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray())
                            {
                                // The text of every control is joined with the box's caption, so
                                // the refusal wording is found whichever part holds it.
                                message = string.Join(" ", open.Controls.Cast<Control>().Select(c => c.Text)) + " " + open.Text;
                                open.Close();
                            }
                        };
                        timer.Start();
                        var tabs = Get<TabControl>(form, "tabControl1");
                        // Selecting the last tab triggers the refusal; afterwards SelectedTab is
                        // read to see which tab the form kept.
                        tabs.SelectedIndex = tabs.TabPages.Count - 1;
                        timer.Stop();
                        return new[] { tabs.SelectedTab.Text, message };
                }
            }
        }
    }
}
