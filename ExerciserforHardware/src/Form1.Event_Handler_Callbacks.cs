/*
 * Event handlers for the main form's hardware test screens. A quick-submit tab builds a connect
 * request, a transaction config and a transaction request from its controls and runs one
 * transaction through a new ObteVex.Hardware. The two device combo boxes mirror each other, and
 * both refill the INI lists through IxlaLor.DeviceAssembly. Configuration runs in two steps:
 * BtnRetrieveConfig_Click posts a form and puts the reply in richTextBoxConfigure, then
 * BtnConfigure_Click parses that text and hands its datablock to the shared Hardware object. A
 * modal PinPadStatus dialog stays open until the GetDataResults callback closes it.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using ObteVex;

namespace Exerciser_for_Hardware
{
    public partial class Form1
    {
        /// <summary>
        /// Runs one transaction on the UI thread: the call to ProcessTransaction is synchronous, so
        /// the form waits until a reply or null comes back.
        /// </summary>
        private void BtnQuickSubmit_Click(object sender, EventArgs e)
        {
            CleanUpGlobalHardwareObject();

            NorlaZa.DeviceConnectRequest connectRequest = new NorlaZa.DeviceConnectRequest();
            connectRequest.DLLclass = IxlaLor.DeviceAssembly.SelectedDeviceName;

            // Index 0 of the port combo means TCP/IP to the typed address, and index 1 means the
            // selected INI file supplies the connection settings, with connectiontype left unset.
            if (cmbQuickCOMPort.SelectedIndex == 0)
            {
                connectRequest.ip = txtQuickIPAddress.Text;
                connectRequest.connectiontype = "TCP/IP";
            }
            else if (cmbQuickCOMPort.SelectedIndex == 1)
            {
                connectRequest.configfile = cmbQuickINI.SelectedItem.ToString();
            }

            // A separate check rather than an else branch. Every entry from index 2 up is a serial
            // port name; for example, index 3 holding "COM3" gives connectiontype "Serial" and
            // commport "COM3".
            if (cmbQuickCOMPort.SelectedIndex > 1)
            {
                connectRequest.connectiontype = "Serial";
                connectRequest.commport = cmbQuickCOMPort.SelectedItem.ToString();
            }

            // The port is assigned only when the text parses as an integer; otherwise the request
            // keeps whatever value the new object had.
            if (int.TryParse(txtQuickPort.Text, out int port))
                connectRequest.port = port;

            // The four user-chosen options come from the controls. Credit, PIN debit, totals and
            // signature are fixed to "1", and gift to "0".
            NorlaZa.DeviceTransactionConfig transactionConfig = new NorlaZa.DeviceTransactionConfig
            {
                cfg_emvEnabled = chkQuickEMV.Checked.ToOneOrZero(),
                cfg_swipeEnabled = chkQuickSwiped.Checked.ToOneOrZero(),
                cfg_contactlessMode = cmbQuickContactless.SelectedItem.ToString(),
                cfg_cashback = chkQuickCashback.Checked.ToOneOrZero(),
                cfg_credit = "1", cfg_PINdebit = "1", cfg_gift = "0", cfg_totals = "1", cfg_signature = "1"
            };
            // The device id is the machine name cut to at most eight characters, e.g.
            // "WORKSTATION01" (13) becomes "WORKSTAT", while "PC1" passes whole.
            string deviceId = Environment.MachineName;
            int deviceIdLength = deviceId.Length;
            // Clamping the length keeps Substring in range for names shorter than eight
            // characters.
            if (deviceIdLength > 8)
            {
                deviceIdLength = 8;
            }

            // Transaction type and amount are copied from the text controls as typed; no format
            // check happens here.
            var transactionRequest = new NorlaZa.DeviceTransactionRequest
            {
                username = "YOUR_USERNAME",
                password = "YOUR_PASSWORD",
                clientid = 0,
                siteid = 0,
                priceid = 74,
                key = "YOUR_API_KEY",
                deviceid = deviceId.Substring(0, deviceIdLength),
                product = "Hardware DLL Tester",
                version = "1.0",
                transtype = cmbQuickTransType.Text,
                amount = txtQuickAmount.Text,
                allow_duplicates = "1"                
            };

            // Disabling the button stops a second submit while the synchronous call is running.
            btnQuickSubmit.Enabled = false;

            NorlaZa.DeviceTransactionReply reply = new ObteVex.Hardware().ProcessTransaction(connectRequest, transactionConfig, transactionRequest);

            // A null reply shows nothing; the button is re-enabled either way.
            if (reply != null)
            {
                MessageBox.Show(reply.response + Environment.NewLine + reply.description);
            }

            btnQuickSubmit.Enabled = true;
        }

        /// <summary>
        /// Handles a new quick-tab device selection. It records the name, mirrors the choice into
        /// cmbDevice, loads that device's INI files into both INI combos and then unlocks the
        /// connection controls.
        /// </summary>
        private void CmbQuickDevice_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // A null or non-string selection clears SelectedDevice and returns before any
                // control is enabled.
                if (!(cmbQuickDevice.SelectedItem is string deviceName))
                {
                    SelectedDevice = string.Empty;
                    return;
                }

                SelectedDevice = deviceName;

                // The selection is mirrored by index, so both combos must list devices in the same
                // order. The name comparison ends the ping-pong: CmbDevice_SelectedIndexChanged
                // then finds this combo already matching and does not set it back.
                if ((string)cmbDevice.SelectedItem != deviceName)
                {
                    cmbDevice.SelectedIndex = cmbQuickDevice.SelectedIndex;
                }

                // The name is set before IniFileList is read, so the list is taken after the new
                // device is selected.
                IxlaLor.DeviceAssembly.SelectedDeviceName = deviceName;

                // ToArray takes one snapshot that both INI combos are filled from.
                var selectedFiles = IxlaLor.DeviceAssembly.IniFileList.Cast<object>().ToArray();

                IxlaLor.DeviceAssembly.SelectedDeviceName = (string)cmbQuickDevice.SelectedItem;

                cmbQuickINI.Items.Clear();
                cmbQuickINI.Items.AddRange(selectedFiles);
                cmbQuickINI.SelectedIndex = 0;

                cmbINI.Items.Clear();
                cmbINI.Items.AddRange(selectedFiles);
                cmbINI.SelectedIndex = 0;
            }
            catch (InvalidOperationException exception)
            {
                // When DeviceAssembly rejects the device, the combo goes back to whatever name
                // DeviceAssembly now reports. The loop stops at its index, and setting
                // SelectedIndex runs this handler again.
                MessageBox.Show(exception.Message, exception.GetType().Name);

                int deviceIndex = -1;
                while (++deviceIndex < cmbQuickDevice.Items.Count)
                {
                    if (cmbQuickDevice.Items[deviceIndex].Equals(IxlaLor.DeviceAssembly.SelectedDeviceName))
                        break;
                }

                cmbQuickDevice.SelectedIndex = deviceIndex;
                return;
            }

            // Reached only after a successful load; both early returns leave these controls as
            // they were.
            groupBoxConnectionType.Enabled = true;
            cmbINI.Enabled = true;
            cmbComm.Enabled = true;
            txtIPAddress.Enabled = true;
            txtPort.Enabled = true;
            chkAutoDetect.Enabled = true;
            chkBoxSSL.Enabled = true;
            btnReconnect.Enabled = true;
            cmbQuickINI.Enabled = true;
            cmbQuickCOMPort.Enabled = true;
            txtQuickIPAddress.Enabled = true;
            txtQuickPort.Enabled = true;
            btnQuickSubmit.Enabled = true;
        }

        /// <summary>
        /// Shows the gateway id panel for the eight listed transaction types. For Update it also
        /// zeroes the amounts and forces Level 2 data on.
        /// </summary>
        private void CmbTransType_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (sender is ComboBox senderComboBox == false)
                return;

            string selectedItem = senderComboBox.SelectedItem as string;

            panelTxnGateId.Visible =
                (selectedItem == "Void") ||
                (selectedItem == "Credit") ||
                (selectedItem == "Incremental") ||
                (selectedItem == "Force") ||
                (selectedItem == "Update") ||
                (selectedItem == "TipEdit") ||
                (selectedItem == "OfflineForce") ||
                (selectedItem == "Reversal");

            // Only Update goes on; ChkAddLevel2Data_CheckedChanged then keeps the Level 2 box
            // checked.
            if (selectedItem != "Update")
                return;

            txtAmount.Text = "0.00";
            txtGratuity.Text = "0.00";
            txtSurcharge.Text = "0.00";
            cbAddLevel2Data.Checked = true;
        }

        /// <summary>
        /// Expects the text box to hold XML with a /reply/datablock element and passes that
        /// element's inner text to Hardware.Configure.
        /// </summary>
        private void BtnConfigure_Click(object sender, EventArgs e)
        {
            string configure = richTextBoxConfigure.Text;

            XmlNode node;
            try
            {
                var document = new XmlDocument();
                document.LoadXml(configure);
                node = document.SelectSingleNode("/reply/datablock");
            }
            catch (Exception exception)
            {
                // Parse errors are reported and nothing is sent to the hardware.
                MessageBox.Show("Unable to Load XML : " + exception.Message);
                return;
            }

            if(node == null)
            {
                MessageBox.Show("Unable to find datablock section");
                return;
            }

            // Re-enabled in GetDataResults. PinPadStatus is created before Configure so its
            // UpdateStatusLabel can receive progress. ShowDialog blocks until GetDataResults
            // closes it.
            btnConfigure.Enabled = false;
            PinPadStatus = new PinPadStatus(null, Hardware);
            Hardware.Configure(node.InnerText, GetDataResults, PinPadStatus.UpdateStatusLabel);
            PinPadStatus.ShowDialog();
        }

        /// <summary>
        /// Completion callback for Hardware.Configure, which may run off the UI thread. Each Invoke
        /// re-runs this method on the thread that owns the control and then returns, so the rest
        /// runs only on the UI thread.
        /// </summary>
        private void GetDataResults(NorlaZa.DeviceDataReply reply)
        {
            if(btnSubmit.InvokeRequired)
            {
                btnSubmit.Invoke(new ObteVex.Hardware.ConfigureCallback(GetDataResults), new object[] { reply });
                return;
            }

            if (btnReconnect.InvokeRequired)
            {
                btnReconnect.Invoke(new ObteVex.Hardware.ConfigureCallback(GetDataResults), new object[] { reply });
                return;
            }

            // Closing the status dialog lets ShowDialog in BtnConfigure_Click return (a dialog
            // disposed inside its own ShowDialog never returns under Mono).
            PinPadStatus.Close();
            // The reply's response code is used as the message box caption.
            MessageBox.Show("reply.response=" + reply.response + "\r\n" + reply.description, reply.response);

            btnConfigure.Enabled = true;
        }

        /// <summary>
        /// Posts make, serial number and processor to the URL under RetrieveConfigUrl and puts the
        /// reply in richTextBoxConfigure for BtnConfigure_Click to parse.
        /// </summary>
        private void BtnRetrieveConfig_Click(object sender, EventArgs e)
        {
            // Each failed check re-enables btnConfigure and returns before any request is made.
            if(cmbMake.SelectedIndex < 0)
            {
                MessageBox.Show("Please select a device make");
                btnConfigure.Enabled = true;
                return;
            }

            if (cmbRetrieveConfigProcessor.SelectedIndex < 0)
            {
                MessageBox.Show("Please select a processor");
                btnConfigure.Enabled = true;
                return;
            }

            // Makes a form body such as "deviceMake=X&terminalSerialNumber=123&processorName=Y";
            // the values are inserted exactly as displayed.
            string submit = $"deviceMake={cmbMake.Items[cmbMake.SelectedIndex]}&terminalSerialNumber={txtSerialNumber.Text}&processorName={cmbRetrieveConfigProcessor.Items[cmbRetrieveConfigProcessor.SelectedIndex]}";

            btnRetrieveConfig.Enabled = false;
            var task = Http.PostAsync(System.Configuration.ConfigurationManager.AppSettings["RetrieveConfigUrl"], submit, CancellationToken.None, "application/x-www-form-urlencoded");

            // Polls every 10 ms and pumps messages so the window stays responsive; other handlers
            // can run while the request is pending, but not this one, whose button is disabled.
            // Wait rethrows any failure of the request; it is shown instead of a reply.
            try
            {
                while (!task.Wait(10))
                {
                    Application.DoEvents();
                }

                // The reply text replaces the box content only when the request completes without
                // an exception.
                richTextBoxConfigure.Text = task.Result;
            }
            catch (AggregateException exception)
            {
                // Wait wraps the request's failure in an AggregateException, so the inner
                // exception carries the real message.
                MessageBox.Show("Unable to Retrieve Config : " + exception.InnerException.Message);
            }
            // Both buttons are enabled again whether the request succeeded or failed.
            btnRetrieveConfig.Enabled = true;
            btnConfigure.Enabled = true;
        }

        private void BtnReset_Click(object sender, EventArgs e)
        {
            // Synchronous reset on the shared Hardware object; the description is shown with the
            // response as caption.
            NorlaZa.DeviceResetReply reply = Hardware.Reset();
            MessageBox.Show(reply.description, reply.response);
        }

        private void BtnReboot_Click(object sender, EventArgs e)
        {
            // The status label is set to not connected whatever the reply says.
            NorlaZa.DeviceRebootReply reply = Hardware.Reboot();
            lblConnectionStatus.Text = "Not Connected";
            lblConnectionStatus.ForeColor = System.Drawing.Color.Red;
            MessageBox.Show(reply.description, reply.response);
        }

        /// <summary>
        /// Mirror of CmbQuickDevice_SelectedIndexChanged for the main device combo, with the same
        /// index syncing, INI refill, rollback on InvalidOperationException and control unlocking.
        /// </summary>
        private void CmbDevice_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if (!(cmbDevice.SelectedItem is string deviceName))
                {
                    SelectedDevice = string.Empty;
                    return;
                }

                SelectedDevice = deviceName;

                // The same name check as in the quick handler keeps the two combos from setting
                // each other in a loop.
                if ((string)cmbQuickDevice.SelectedItem != deviceName)
                {
                    cmbQuickDevice.SelectedIndex = cmbDevice.SelectedIndex;
                }

                IxlaLor.DeviceAssembly.SelectedDeviceName = deviceName;

                var selectedFiles = IxlaLor.DeviceAssembly.IniFileList.Cast<object>().ToArray();

                cmbINI.Items.Clear();
                cmbINI.Items.AddRange(selectedFiles);
                cmbINI.SelectedIndex = 0;

                cmbQuickINI.Items.Clear();
                cmbQuickINI.Items.AddRange(selectedFiles);
                cmbQuickINI.SelectedIndex = 0;
            }
            catch (InvalidOperationException exception)
            {
                MessageBox.Show(exception.Message, exception.GetType().Name);

                int deviceIndex = -1;
                while (++deviceIndex < cmbDevice.Items.Count)
                {
                    if (cmbDevice.Items[deviceIndex].Equals(IxlaLor.DeviceAssembly.SelectedDeviceName))
                        break;
                }

                // Puts back the device DeviceAssembly reports; this re-enters the handler with
                // that selection.
                cmbDevice.SelectedIndex = deviceIndex;
                return;
            }

            groupBoxConnectionType.Enabled = true;
            cmbINI.Enabled = true;
            cmbComm.Enabled = true;
            txtIPAddress.Enabled = true;
            txtPort.Enabled = true;
            chkAutoDetect.Enabled = true;
            chkBoxSSL.Enabled = true;
            btnReconnect.Enabled = true;
            cmbQuickINI.Enabled = true;
            cmbQuickCOMPort.Enabled = true;
            txtQuickIPAddress.Enabled = true;
            txtQuickPort.Enabled = true;
            btnQuickSubmit.Enabled = true;
        }

        private void ChkIIASTest_CheckedChanged(object sender, EventArgs e)
        {
            panelIIAS.Visible = chkIIASTest.Checked;
        }

        private void ChkKeyedIIASTest_CheckedChanged(object sender, EventArgs e)
        {
            panelKeyedIIAS.Visible = chkKeyedIIASTest.Checked;
        }

        /// <summary>
        /// Enter in the amount box triggers the main submit button.
        /// </summary>
        private void TxtAmount_KeyDown(object sender, KeyEventArgs eventArgs)
        {
            if(eventArgs.KeyCode == Keys.Return)
                btnSubmit.PerformClick();
        }

        /// <summary>
        /// Same gateway id rule as CmbTransType_SelectedIndexChanged, but Update has no side
        /// effects here.
        /// </summary>
        private void CmbKeyedTransType_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (sender is ComboBox senderComboBox == false)
                return;

            string selectedItem = senderComboBox.SelectedItem as string;

            panelKeyedGateId.Visible =
                (selectedItem == "Void") ||
                (selectedItem == "Credit") ||
                (selectedItem == "Incremental") ||
                (selectedItem == "Force") ||
                (selectedItem == "Update") ||
                (selectedItem == "TipEdit") ||
                (selectedItem == "OfflineForce") ||
                (selectedItem == "Reversal");
        }

        private void OnAddOptionalData(object sender, EventArgs e)
        {
            gbAddOptionalData.Visible = cbAddOptionalData.Checked;
        }

        private void OnKeyedAddOptionalData(object sender, EventArgs e)
        {
            gbKeyedAddOptionalData.Visible = cbKeyedAddOptionalData.Checked;
        }

        /// <summary>
        /// While the transaction type is Update, unchecking the Level 2 box is undone. The handler
        /// detaches itself before setting Checked back to true so the reset does not call it again,
        /// and gbLevel2 stays visible.
        /// </summary>
        private void ChkAddLevel2Data_CheckedChanged(object sender, EventArgs e)
        {
            if (((CheckBox)sender).Checked == false &&
                ((string)cmbTransType.SelectedItem).Equals("Update", StringComparison.InvariantCultureIgnoreCase))
            {
                ((CheckBox)sender).CheckedChanged -= ChkAddLevel2Data_CheckedChanged;
                ((CheckBox)sender).Checked = true;
                ((CheckBox)sender).CheckedChanged += ChkAddLevel2Data_CheckedChanged;
            }
            else
            {
                gbLevel2.Visible = cbAddLevel2Data.Checked;
            }
        }

        /// <summary>
        /// Releases the designer's component container when disposing, then lets the base form
        /// release the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
