/*
 * A Windows Forms test console for a payment device library: it connects to one device, runs card
 * or keyed transactions, and drives on-screen forms and line items. A single Hardware object is
 * shared by every action, and each action button refuses to act while it is null.
 * BtnReconnect_Click replaces the Hardware object and sets the two make flags from the connect
 * reply. Those flags decide whether the Forms tab opens and how its controls and requests are
 * built. Transaction and form replies come back through TransactionResults and FormResults, which
 * move the work onto the UI thread before showing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Windows.Forms;

using TaldeTo;
using ObteVex;
using NorlaZa;

// ReSharper disable AssignNullToNotNullAttribute


namespace Exerciser_for_Hardware
{
  public partial class Form1 : Form
  {
    /// <summary>
    /// Fills every combo box before any device is connected. It sets the transport combos to the
    /// INI entry and the transaction and contactless combos to their first entry, so the
    /// SelectedItem and Text reads in the click handlers have a value from the start.
    /// </summary>
    public Form1()
    {
      InitializeComponent();

      // The device lists come from TaldeToDeviceAssembly.config; the INI lists are filled when a
      // device is chosen.
      object[] deviceNames = IxlaLor.DeviceAssembly.DeviceNameList.Cast<object>().ToArray();
      // The same name array feeds both the main and the quick device lists, so the two always
      // offer the same devices in the same order.
      cmbDevice.Items.AddRange(deviceNames);
      cmbQuickDevice.Items.AddRange(deviceNames);

      // Index 0 is TCP/IP to the typed address, 1 the chosen INI file, then the serial ports.
      object[] ports = new object[] { "TCP/IP", "INI" }.Concat(System.IO.Ports.SerialPort.GetPortNames()).ToArray();
      cmbComm.Items.AddRange(ports);
      // The code that builds the connect request relies on this index order. Index 1 selects the
      // INI file path.
      cmbComm.SelectedIndex = 1;
      cmbQuickCOMPort.Items.AddRange(ports);
      cmbQuickCOMPort.SelectedIndex = 1;

      // One array is shared by all three transaction-type combos. Each combo starts on "Sale",
      // which is index 0.
      object[] transTypes = { "Sale", "Auth", "Credit", "Void", "Force", "Incremental", "Update", "TipEdit", "OfflineForce", "Reversal" };
      foreach (ComboBox combo in new[] { cmbTransType, cmbKeyedTransType, cmbQuickTransType })
      {
        combo.Items.AddRange(transTypes);
        combo.SelectedIndex = 0;
      }

      foreach (ComboBox combo in new[] { cmbContactless, cmbQuickContactless })
      {
        combo.Items.AddRange(new object[] { "None", "EMV", "MSR" });
        combo.SelectedIndex = 0;
      }

      cmbMake.Items.AddRange(new object[] { "Ingenico", "IxdaRa", "Ixdara", "RalteRen" });
      cmbRetrieveConfigProcessor.Items.AddRange(new object[] { "FirstData", "Vantiv", "TSYS", "Elavon" });
    }

    // The connected device; null until Connect is pressed.
    private Hardware Hardware { get; set; }

    private PinPadStatus PinPadStatus { get; set; }

    private string SelectedDevice { get; set; }

    /// <summary>
    /// This flag and _isIxdaRa are set only by SetDeviceMake after a successful connect and are
    /// cleared by ResetDeviceMake. At most one of them is true. While both are false, the Forms tab
    /// cannot be opened.
    /// </summary>
    private bool _isIngenico;
    private bool _isIxdaRa;

    /// <summary>
    /// Clears the make flags even when nothing is connected, so a failed reconnect never leaves the
    /// Forms tab unlocked for an earlier device. When a device is connected, it also disconnects it
    /// and marks the status label as not connected.
    /// </summary>
    private void CleanUpGlobalHardwareObject()
    {
      ResetDeviceMake();
      if (Hardware == null)
        return;

      Hardware.Disconnect();
      Hardware = null;
      lblConnectionStatus.Text = "Not Connected";
      lblConnectionStatus.ForeColor = System.Drawing.Color.Red;
    }

    private void BtnReconnect_Click(object sender, EventArgs e)
    {
      // The old connection is torn down before the new Hardware is built, so only one device
      // object is live at a time.
      CleanUpGlobalHardwareObject();

      // Null keeps Hardware's own gateway addresses, which it reads from the exe's TransUrl and
      // StatsUrl settings.
      Hardware = new Hardware();
      Hardware.DeviceInitialize(null, null, null);

      // Built as on the quick tab: 0 TCP/IP, 1 the INI file, higher a serial port. Unchecked
      // boxes leave auto detect and SSL to the INI file.
      DeviceConnectRequest connectRequest = new DeviceConnectRequest();
      connectRequest.DLLclass = SelectedDevice;
      // Only one transport branch runs. The TCP/IP branch sends the typed address, the INI branch
      // sends only the config file name, and the serial branch sends the port name shown in the
      // combo.
      if (cmbComm.SelectedIndex == 0)
      {
        connectRequest.ip = txtIPAddress.Text;
        connectRequest.connectiontype = "TCP/IP";
      }
      else if (cmbComm.SelectedIndex == 1)
      {
        connectRequest.configfile = cmbINI.SelectedItem.ToString();
      }
      else
      {
        connectRequest.connectiontype = "Serial";
        connectRequest.commport = cmbComm.SelectedItem.ToString();
      }

      // The port is set only when the text parses as an int. An empty or non-numeric port box
      // leaves the request's default value in place.
      if (int.TryParse(txtPort.Text, out int port))
        connectRequest.port = port;
      if (chkAutoDetect.Checked)
        connectRequest.autodetect = "yes";
      if (chkBoxSSL.Checked)
        connectRequest.ssl = true;

      DeviceConnectReply reply = Hardware.Connect(connectRequest);
      // The comparison ignores case, so "SUCCESS" also counts as connected. A null response falls
      // to the failure branch, and the make flags stay cleared.
      if (reply.response != null && reply.response.Equals("Success", StringComparison.OrdinalIgnoreCase))
      {
        lblConnectionStatus.Text = "Connected: " + reply.deviceMake + " " + reply.deviceModel;
        lblConnectionStatus.ForeColor = System.Drawing.Color.Green;
        // A null make becomes the empty string so that SetDeviceMake can call Equals on it. An
        // empty make matches neither make, so both flags stay false.
        SetDeviceMake(reply.deviceMake ?? string.Empty);
      }
      else
      {
        lblConnectionStatus.Text = reply.response + ": " + reply.description;
        lblConnectionStatus.ForeColor = System.Drawing.Color.Red;
      }
    }

    /// <summary>
    /// Builds one transaction request from the keyed tab or the card tab, whichever is selected. It
    /// hands the request to Hardware together with the callbacks and then waits in a modal status
    /// dialog. Submit stays disabled until TransactionResults runs.
    /// </summary>
    private void BtnSubmit_Click(object sender, EventArgs e)
    {
      if (Hardware == null)
      {
        MessageBox.Show("No connection exists.", @"Error", MessageBoxButtons.OK);
        return;
      }

      // The keyed tab sends a keyed sale; otherwise the card sale of the transaction tab is sent.
      bool keyed = tabControl1.SelectedTab == tabPageKeyed;

      // The device ID is at most the first 8 characters of the machine name, as on the quick tab.
      string deviceId = Environment.MachineName;
      // Worked example for deviceid: a machine name of 13 characters keeps only its first 8, while
      // a 3-character name is kept whole. Using Math.Min means Substring never asks for more
      // characters than the name has.
      var transactionRequest = new DeviceTransactionRequest
      {
        username = "YOUR_USERNAME",
        password = "YOUR_PASSWORD",
        clientid = 0,
        siteid = 0,
        priceid = 74,
        key = "YOUR_API_KEY",
        deviceid = deviceId.Substring(0, Math.Min(deviceId.Length, 8)),
        product = "Hardware DLL Tester",
        version = "1.0",
        transtype = keyed ? cmbKeyedTransType.Text : cmbTransType.Text,
        amount = keyed ? txtKeyedAmount.Text : txtAmount.Text,
        allow_duplicates = "1"
      };

      // The gate ID is sent only when its panel is visible and the text parses. Otherwise gateid
      // keeps its default.
      Panel gateIdPanel = keyed ? panelKeyedGateId : panelTxnGateId;
      if (gateIdPanel.Visible && int.TryParse((keyed ? txtKeyedGateId : txtGateId).Text, out int gateId))
        transactionRequest.gateid = gateId;

      // The clerk, comment and client reference fields are copied only when the tab's
      // optional-data box is checked. Otherwise they are left unset.
      if (keyed ? cbKeyedAddOptionalData.Checked : cbAddOptionalData.Checked)
      {
        transactionRequest.clerkname = (keyed ? txtKeyedClerkName : txtClerkName).Text;
        transactionRequest.comment = (keyed ? txtKeyedComment : txtComment).Text;
        transactionRequest.clienttransref = (keyed ? txtKeyedClientTransRef : txtClientTransRef).Text;
      }

      // The IIAS test answers the device's IIAS lookup with the health amount typed here.
      Func<string, Dictionary<string, string>> iiasCallback = null;
      if (keyed ? chkKeyedIIASTest.Checked : chkIIASTest.Checked)
      {
        string healthAmount = (keyed ? txtKeyedHealthAmount : txtHealthAmount).Text;
        // The callback ignores its bin argument. It returns a one-entry dictionary holding the
        // health amount text as it was when Submit was pressed, not as it is when the device asks.
        iiasCallback = bin => new Dictionary<string, string> { { "AMTHEALTH4S", healthAmount } };
      }

      // Submit is disabled here and enabled again only in TransactionResults, which blocks a
      // second submit while one transaction is still in flight.
      btnSubmit.Enabled = false;
      // A fresh status dialog is built for every submit. Its UpdateStatusLabel is passed to
      // Hardware as the status callback, and TransactionResults closes it later through this
      // property.
      PinPadStatus = new PinPadStatus(new Control[] { txtAmount, txtGratuity, txtSurcharge }, Hardware);

      if (keyed)
      {
        var keyedConfig = new DeviceKeyedTransactionConfig
        {
          cfg_credit = "1", cfg_gift = "0", cfg_totals = "1", cfg_signature = "1", cfg_receipt = "0",
          cfg_tip = "0", cfg_surcharge = "0", cfg_requireEncryption = "0", cfg_addressprompt = "0",
          cfg_zipprompt = chkKeyedZip.Checked.ToOneOrZero(),
          cfg_cvv2prompt = chkKeyedCVV2.Checked.ToOneOrZero()
        };
        // The keyed path sends no gratuity, surcharge or level 2 fields, and it uses a fixed keyed
        // config in which only the zip and CVV2 prompts follow the check boxes.
        Hardware.ProcessKeyedTransaction(keyedConfig, transactionRequest, TransactionResults, PinPadStatus.UpdateStatusLabel, iiasCallback, null);
      }
      else
      {
        transactionRequest.gratuity = txtGratuity.Text;
        transactionRequest.surcharge = txtSurcharge.Text;
        // The PO number and sales tax are sent only when the level 2 box is checked.
        if (cbAddLevel2Data.Checked)
        {
          transactionRequest.po = txtPO.Text;
          transactionRequest.salestax = txtSalesTax.Text;
        }

        var transactionConfig = new DeviceTransactionConfig
        {
          cfg_emvEnabled = chkEMV.Checked.ToOneOrZero(),
          cfg_swipeEnabled = chkSwiped.Checked.ToOneOrZero(),
          cfg_contactlessMode = cmbContactless.SelectedItem.ToString(),
          cfg_cashback = chkCashback.Checked.ToOneOrZero(),
          cfg_deferredAmount = chkDeferredAmount.Checked.ToOneOrZero(),
          cfg_quickchip = chkQuickChip.Checked.ToOneOrZero(),
          cfg_credit = "1", cfg_PINdebit = "1", cfg_gift = "0", cfg_totals = "1", cfg_signature = "1"
        };
        // These two flags are copied onto the status dialog before the transaction starts, so the
        // dialog knows the mode before any status update arrives.
        PinPadStatus.IsDeferredAmount = chkDeferredAmount.Checked;
        PinPadStatus.IsQuickChip = chkQuickChip.Checked;
        Hardware.ProcessTransaction(transactionConfig, transactionRequest, TransactionResults, PinPadStatus.UpdateStatusLabel, iiasCallback, null);
      }

      // Blocks here until TransactionResults closes the dialog, or Cancel ends the transaction.
      PinPadStatus.ShowDialog();
    }

    /// <summary>
    /// Receives the final transaction reply. It closes the status dialog, shows the reply fields
    /// and enables Submit again, always on the UI thread.
    /// </summary>
    private void TransactionResults(DeviceTransactionReply reply)
    {
      // The reply arrives on a pool thread; it is shown on the UI thread.
      if (btnSubmit.InvokeRequired)
      {
        // Invoke is synchronous, so the calling pool thread waits until the message box below has
        // been dismissed.
        btnSubmit.Invoke(new Hardware.ProcessTransactionCallback(TransactionResults), reply);
        return;
      }

      // Closing the dialog lets ShowDialog in BtnSubmit_Click return.
      PinPadStatus.Close();
      MessageBox.Show(reply.response + Environment.NewLine + reply.description + Environment.NewLine +
        "approved=" + reply.approved + " approvedamt=" + reply.approvedamt + " authcode=" + reply.authcode + Environment.NewLine +
        "cardtype=" + reply.cardtype + " last4=" + reply.last4 + " entrymode=" + reply.entrymode + " gateid=" + reply.gateid,
        reply.response);
      // Enabling Submit only here means a transaction that never reports back leaves Submit
      // disabled.
      btnSubmit.Enabled = true;
    }

    /// <summary>
    /// Shows the reply to a form start, update, end or line item request. Unlike
    /// TransactionResults, it uses BeginInvoke, so the calling thread does not wait for the message
    /// box.
    /// </summary>
    private void FormResults(DeviceFormReplyBase reply)
    {
      // The form replies arrive on a pool thread; they are shown on the UI thread.
      if (InvokeRequired)
      {
        BeginInvoke(new Action<DeviceFormReplyBase>(FormResults), reply);
        return;
      }

      string text = reply.response + Environment.NewLine + reply.description;
      // Only a DeviceFormReply carries exit info, button states, input states and a signature.
      // Other reply types show just the response and description.
      if (reply is DeviceFormReply formReply)
      {
        text += Environment.NewLine + "ExitType=" + formReply.ExitType + " ExitCode=" + formReply.ExitCode;
        // Null button and input arrays are treated as empty, so a reply without them still
        // displays.
        foreach (FormButtonState button in formReply.ButtonStates ?? new FormButtonState[0])
          text += Environment.NewLine + button.Id + " checked=" + button.Checked;
        foreach (FormInputState input in formReply.InputStates ?? new FormInputState[0])
          text += Environment.NewLine + input.InputId + "=" + input.Text;
        // Only the presence of a signature is reported, not its content.
        if (!string.IsNullOrEmpty(formReply.Signature))
          text += Environment.NewLine + "Signature received";
      }

      MessageBox.Show(text, reply.response);
    }

    /// <summary>
    /// Runs before a tab change. The check matches the tab text "Forms" exactly and is
    /// case-sensitive. For a known make, it rearranges the Forms controls to suit that make before
    /// the tab appears.
    /// </summary>
    private void tabControl1_Selecting(object sender, TabControlCancelEventArgs e)
    {
      if (e.TabPage.Text.Equals("Forms"))
      {
        // forms functionality only valid with an Ingenico or IxdaRa
        if (!_isIngenico && !_isIxdaRa)
        {
          // Cancelling the selection keeps the user on the current tab when no Ingenico or
          // IxdaRa device is connected.
          e.Cancel = true;
          MessageBox.Show("You must be connected to an Ingenico or IxdaRa device to access " +
            "'Forms' functionality.", @"Operation Canceled", MessageBoxButtons.OK);
        }
        else
        {
          // For the _isIngenico make, the input check box and scrolling line are shown and the
          // control ID and signature box are hidden. The line-item spinner is limited to 1..9.
          if (_isIngenico)
          {
            checkBoxIsSignature.Visible = false;
            checkBoxIsInput.Visible = true;
            if (checkBoxIsInput.Checked)
            {
              groupBoxInput.Visible = true;
            }

            radioButtonScrollingLine.Visible = true;
            labelLineItemControlID.Visible = false;
            textBoxLineItemControlID.Visible = false;
            numericUpDownLineItem.Minimum = 1;
            numericUpDownLineItem.Maximum = 9;

            // A line-type choice that is already checked is kept. When none is checked, the
            // spinner is hidden and the scrolling line becomes the default.
            if (radioButtonLineItem.Checked)
            {
              radioButtonLineItem.Checked = true;
            }
            else if (radioButtonBottomLine.Checked)
            {
              radioButtonBottomLine.Checked = true;
            }
            else if (radioButtonScrollingLine.Checked)
            {
              radioButtonScrollingLine.Checked = true;
            }
            else
            {
              numericUpDownLineItem.Visible = false;
              radioButtonScrollingLine.Checked = true;
            }
          }
          else if (_isIxdaRa)
          {
            // IxdaRa allows line items 0..999 with a control ID and a signature box, but no
            // scrolling line or input group.
            checkBoxIsSignature.Visible = true;
            checkBoxIsInput.Visible = false;
            groupBoxInput.Visible = false;

            radioButtonScrollingLine.Visible = false;
            labelLineItemControlID.Visible = true;
            textBoxLineItemControlID.Visible = true;
            // The range is widened to 0..999 here. When the _isIngenico branch runs later, it
            // narrows the range back to 1..9.
            numericUpDownLineItem.Minimum = 0;
            numericUpDownLineItem.Maximum = 999;
            labelTotalLine.Visible = false;
            textBoxTotalLine.Visible = false;

            // An existing line-item or bottom-line choice is kept. Otherwise the spinner is hidden
            // and the bottom line becomes the default, because no scrolling line is offered here.
            if (radioButtonLineItem.Checked)
            {
              radioButtonLineItem.Checked = true;
            }
            else if (radioButtonBottomLine.Checked)
            {
              radioButtonBottomLine.Checked = true;
            }
            else
            {
              numericUpDownLineItem.Visible = false;
              radioButtonBottomLine.Checked = true;
            }
          }
        }
      }
    }

    /// <summary>
    /// Runs each time the input group's Visible property changes. Hiding the group does nothing
    /// here. Showing it either keeps the current input type or defaults to numeric, or hides the
    /// group again when the input box is unchecked.
    /// </summary>
    private void groupBoxInput_VisibleChanged(object sender, EventArgs e)
    {
      GroupBox groupBox = (GroupBox)sender;

      if (groupBox.Visible)
      {
        if (checkBoxIsInput.Checked)
        {
          if (radioButtonNumeric.Checked)
          {
            radioButtonNumeric.Checked = true;
          }
          else if (radioButtonAlpha.Checked)
          {
            radioButtonAlpha.Checked = true;
          }
          else if (radioButtonTAndC.Checked)
          {
            radioButtonTAndC.Checked = true;
          }
          else if (radioButtonSignature.Checked)
          {
            radioButtonSignature.Checked = true;
          }
          else
          {
            // With no input type chosen, the signature and terms fields are hidden before numeric
            // is checked. The numeric radio's own handler then shows the format, mask and length
            // fields.
            labelSignaturePrompt.Visible = false;
            textBoxSignaturePrompt.Visible = false;
            textBoxTCFileName.Visible = false;
            radioButtonNumeric.Checked = true;
          }
        }
        else
        {
          // Setting Visible to false raises this handler again, but the hidden branch does
          // nothing, so no loop follows.
          groupBoxInput.Visible = false;
        }
      }
    }

    private void checkBoxIsInput_CheckedChanged(object sender, EventArgs e)
    {
      if (((CheckBox)sender).Checked)
      {
        // Changing Visible raises groupBoxInput_VisibleChanged, which picks the default input type
        // when the group is shown.
        groupBoxInput.Visible = true;
      }
      else
      {
        groupBoxInput.Visible = false;
      }
    }

    /// <summary>
    /// One handler serves the four input-type radios. A radio raises it both when checked and when
    /// unchecked, so each field group follows its radio's Checked state. Numeric and alpha share
    /// the same format, mask and length fields.
    /// </summary>
    private void radioButtonInput_CheckedChanged(object sender, EventArgs e)
    {
      RadioButton sourceRadio = sender as RadioButton;

      switch (sourceRadio.Name)
      {
          case "radioButtonNumeric":
          case "radioButtonAlpha":
            labelFormat.Visible = sourceRadio.Checked;
            textBoxFormat.Visible = sourceRadio.Checked;
            labelMask.Visible = sourceRadio.Checked;
            textBoxMask.Visible = sourceRadio.Checked;
            labelMinLength.Visible = sourceRadio.Checked;
            textBoxMinLength.Visible = sourceRadio.Checked;
            labelMaxLength.Visible = sourceRadio.Checked;
            textBoxMaxLength.Visible = sourceRadio.Checked;
            break;
          case "radioButtonTAndC":
            textBoxTCFileName.Visible = sourceRadio.Checked;
            break;
          case "radioButtonSignature":
            labelSignaturePrompt.Visible = sourceRadio.Checked;
            textBoxSignaturePrompt.Visible = sourceRadio.Checked;
            break;
          default:
            return;
      }
    }

    /// <summary>
    /// Builds a form-start request from the form name, the grid rows and the input settings, laid
    /// out for whichever make flag is set. When neither flag is set, only FormName is filled before
    /// the request is sent. The reply arrives through FormResults.
    /// </summary>
    private void buttonFormSend_Click(object sender, EventArgs e)
    {
      if (Hardware == null)
      {
        MessageBox.Show("No connection exists.", @"Error", MessageBoxButtons.OK);
        return;
      }

      DeviceFormRequest form = new DeviceFormRequest();
      form.FormName = textBoxFormName.Text;
      
      if (_isIngenico)
      {
        List<FormPrompt> prompts;
        List<FormButton> buttons;
        List<FormCheckBox> checkBoxes;
        List<FormRadioButton> radios;
        List<FormTextBox> textBoxes;

        GetControlsInfo(dataGridViewControls.Rows, out prompts, out buttons, out checkBoxes, out radios, out textBoxes);

        if (checkBoxIsInput.Checked)
        {
          bool isNumOrAlpha = radioButtonNumeric.Checked || radioButtonAlpha.Checked;
          // Both lengths stay 0 unless the input is numeric or alpha. int.TryParse also sets 0
          // when the text does not parse, so "abc" gives a length of 0.
          int minLength = 0;
          int maxLength = 0;

          if (isNumOrAlpha)
          {
            int.TryParse(textBoxMinLength.Text, out minLength);
            int.TryParse(textBoxMaxLength.Text, out maxLength);
          }

          // The request carries one input with no Id. Its CharacterMask is the first character of
          // the mask box: a mask of "*#" gives '*', and an empty box, or any type other than
          // numeric or alpha, gives the character '0'.
          form.Inputs = new[] {new FormInput()
          {
            Id = null,
            IsNumeric = radioButtonNumeric.Checked,
            IsAlphaNumeric = radioButtonAlpha.Checked,
            IsTC = radioButtonTAndC.Checked,
            IsSignature = radioButtonSignature.Checked,
            TCFile = radioButtonTAndC.Checked ? string.Copy(textBoxTCFileName.Text) : null,
            FormatSpecifier = isNumOrAlpha ? string.Copy(textBoxFormat.Text) : null,
            CharacterMask = isNumOrAlpha ? (string.IsNullOrEmpty(textBoxMask.Text) ? '0' : textBoxMask.Text[0]) : '0',
            MinLength = minLength,
            MaxLength = maxLength
          }};

          if (radioButtonSignature.Checked)
          {
            // The signature prompt is inserted at index 0, so it comes before every label row
            // taken from the grid.
            prompts.Insert(0, new FormPrompt { Text = string.Copy(textBoxSignaturePrompt.Text), Visible = true });
          }
        }
        else
        {
          // With no input, an empty array is sent rather than null.
          form.Inputs = new FormInput[0];
        }

        form.Prompts = prompts.ToArray();
        form.Buttons = buttons.ToArray();
        form.CheckBoxes = checkBoxes.ToArray();
        form.RadioButtons = radios.ToArray();
        form.TextBoxes = textBoxes.ToArray();
      }
      else if (_isIxdaRa)
      {
        // On IxdaRa the only input offered is a signature; without it Inputs is left unset.
        if (checkBoxIsSignature.Checked)
        {
          // The signature input has its other fields left at their defaults.
          form.Inputs = new[] { new FormInput() };
          form.Inputs[0].IsSignature = true;
        }

        List<FormPrompt> prompts;
        List<FormButton> buttons;
        List<FormCheckBox> checkBoxes;
        List<FormRadioButton> radios;
        List<FormTextBox> textBoxes;

        // Both make branches read the grid in the same way. They differ only in how the inputs are
        // built.
        GetControlsInfo(dataGridViewControls.Rows, out prompts, out buttons, out checkBoxes, out radios, out textBoxes);

        form.Prompts = prompts.ToArray();
        form.Buttons = buttons.ToArray();
        form.CheckBoxes = checkBoxes.ToArray();
        form.RadioButtons = radios.ToArray();
        form.TextBoxes = textBoxes.ToArray();
      }


      Hardware.ProcessFormStart(form, FormResults);
    }

    private void buttonFormEnd_Click(object sender, EventArgs e)
    {
      if (Hardware == null)
      {
        MessageBox.Show("No connection exists.", @"Error", MessageBoxButtons.OK);
        return;
      }

      // Ends the current form. The result is shown through FormResults, like the other form calls.
      Hardware.ProcessFormEnd(FormResults);
    }

    /// <summary>
    /// Only a combo box editor is hooked. Other cell editors produce null from the as-cast and are
    /// skipped.
    /// </summary>
    private void dataGridViewControls_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
    {
      ComboBox combo = e.Control as ComboBox;
      if (combo != null)
      {
        // remove the event in the case it has already been initialized
        combo.SelectedIndexChanged -= ControlType_SelectedIndexChanged;
        combo.SelectedIndexChanged += ControlType_SelectedIndexChanged;
      }
    }

    /// <summary>
    /// Sets up the current grid row for the chosen control type. The group cell is editable only
    /// for Radio, the checked cell only for Check and Radio, and the clear cell only for Label and
    /// TextBox. Each locked checkbox cell becomes three-state and shows Indeterminate.
    /// </summary>
    private void ControlType_SelectedIndexChanged(object sender, EventArgs e)
    {
      ComboBox combo = (ComboBox)sender;
      string selectedType = (string)combo.SelectedItem;

      // The combo can report no selection while it is being filled or reset, and that case is
      // ignored.
      if (selectedType == null)
      {
        return;
      }

      // This cast works only because the handler is attached in
      // dataGridViewControls_EditingControlShowing, where the sender is always the grid's combo
      // editing control. CurrentRow is the row being edited.
      DataGridViewCellCollection rowCells = ((DataGridViewComboBoxEditingControl)sender).EditingControlDataGridView.CurrentRow.Cells;

      switch (selectedType)
      {
        case "Label":
          rowCells["ControlGroup"].ReadOnly = true;
          ((DataGridViewCheckBoxCell)rowCells["ControlChecked"]).ReadOnly = true;
          ((DataGridViewCheckBoxCell)rowCells["ControlChecked"]).ThreeState = true;
          ((DataGridViewCheckBoxCell)rowCells["ControlChecked"]).Style.NullValue = CheckState.Indeterminate;
          ((DataGridViewCheckBoxCell)rowCells["ControlChecked"]).Value = CheckState.Indeterminate;
          ((DataGridViewCheckBoxCell)rowCells["ControlClear"]).ReadOnly = false;
          ((DataGridViewCheckBoxCell)rowCells["ControlClear"]).ThreeState = false;
          ((DataGridViewCheckBoxCell)rowCells["ControlClear"]).Style.NullValue = false;
          ((DataGridViewCheckBoxCell)rowCells["ControlClear"]).Value = false;
          break;
        case "Button":
          rowCells["ControlGroup"].ReadOnly = true;
          ((DataGridViewCheckBoxCell)rowCells["ControlChecked"]).ReadOnly = true;
          ((DataGridViewCheckBoxCell)rowCells["ControlChecked"]).ThreeState = true;
          ((DataGridViewCheckBoxCell)rowCells["ControlChecked"]).Style.NullValue = CheckState.Indeterminate;
          ((DataGridViewCheckBoxCell)rowCells["ControlChecked"]).Value = CheckState.Indeterminate;
          ((DataGridViewCheckBoxCell)rowCells["ControlClear"]).ReadOnly = true;
          ((DataGridViewCheckBoxCell)rowCells["ControlClear"]).ThreeState = true;
          ((DataGridViewCheckBoxCell)rowCells["ControlClear"]).Style.NullValue =  CheckState.Indeterminate;
          ((DataGridViewCheckBoxCell)rowCells["ControlClear"]).Value = CheckState.Indeterminate;
          break;
        case "Check":
          rowCells["ControlGroup"].ReadOnly = true;
          ((DataGridViewCheckBoxCell)rowCells["ControlChecked"]).ReadOnly = false;
          ((DataGridViewCheckBoxCell)rowCells["ControlChecked"]).ThreeState = false;
          ((DataGridViewCheckBoxCell)rowCells["ControlChecked"]).Style.NullValue = false;
          ((DataGridViewCheckBoxCell)rowCells["ControlChecked"]).Value = false;
          ((DataGridViewCheckBoxCell)rowCells["ControlClear"]).ReadOnly = true;
          ((DataGridViewCheckBoxCell)rowCells["ControlClear"]).ThreeState = true;
          ((DataGridViewCheckBoxCell)rowCells["ControlClear"]).Style.NullValue =  CheckState.Indeterminate;
          ((DataGridViewCheckBoxCell)rowCells["ControlClear"]).Value = CheckState.Indeterminate;
          break;
        case "Radio":
          rowCells["ControlGroup"].ReadOnly = false;
          ((DataGridViewCheckBoxCell)rowCells["ControlChecked"]).ReadOnly = false;
          ((DataGridViewCheckBoxCell)rowCells["ControlChecked"]).ThreeState = false;
          ((DataGridViewCheckBoxCell)rowCells["ControlChecked"]).Style.NullValue = false;
          ((DataGridViewCheckBoxCell)rowCells["ControlChecked"]).Value = false;
          ((DataGridViewCheckBoxCell)rowCells["ControlClear"]).ReadOnly = true;
          ((DataGridViewCheckBoxCell)rowCells["ControlClear"]).ThreeState = true;
          ((DataGridViewCheckBoxCell)rowCells["ControlClear"]).Style.NullValue =  CheckState.Indeterminate;
          ((DataGridViewCheckBoxCell)rowCells["ControlClear"]).Value = CheckState.Indeterminate;
          break;
        case "TextBox":
          rowCells["ControlGroup"].ReadOnly = true;
          ((DataGridViewCheckBoxCell)rowCells["ControlChecked"]).ReadOnly = true;
          ((DataGridViewCheckBoxCell)rowCells["ControlChecked"]).ThreeState = true;
          ((DataGridViewCheckBoxCell)rowCells["ControlChecked"]).Style.NullValue = CheckState.Indeterminate;
          ((DataGridViewCheckBoxCell)rowCells["ControlChecked"]).Value = CheckState.Indeterminate;
          ((DataGridViewCheckBoxCell)rowCells["ControlClear"]).ReadOnly = false;
          ((DataGridViewCheckBoxCell)rowCells["ControlClear"]).ThreeState = false;
          ((DataGridViewCheckBoxCell)rowCells["ControlClear"]).Style.NullValue = false;
          ((DataGridViewCheckBoxCell)rowCells["ControlClear"]).Value = false;
          break;
        default:
          // An item outside the five known types throws instead of leaving the row's cells in an
          // unknown state.
          throw new ArgumentException("Unknown Control Type: '" + selectedType + "'");
      }
    }

    /// <summary>
    /// Sends the grid rows as a form update with an empty inputs array, so an update never adds an
    /// input, whatever the input settings are.
    /// </summary>
    private void buttonFormUpdate_Click(object sender, EventArgs e)
    {
      if (Hardware == null)
      {
        MessageBox.Show("No connection exists.", @"Error", MessageBoxButtons.OK);
        return;
      }

      DeviceFormRequest form = new DeviceFormRequest();
      form.FormName = textBoxFormName.Text;
      form.Inputs = new FormInput[0];

      List<FormPrompt> prompts;
      List<FormButton> buttons;
      List<FormCheckBox> checkBoxes;
      List<FormRadioButton> radios;
      List<FormTextBox> textBoxes;

      GetControlsInfo(dataGridViewControls.Rows, out prompts, out buttons, out checkBoxes, out radios, out textBoxes);

      form.Prompts = prompts.ToArray();
      form.Buttons = buttons.ToArray();
      form.CheckBoxes = checkBoxes.ToArray();
      form.RadioButtons = radios.ToArray();
      form.TextBoxes = textBoxes.ToArray();

      Hardware.ProcessFormUpdate(form, FormResults);
    }

    /// <summary>
    /// Turns the grid rows into five lists, one per control type, keeping row order within each
    /// list. Rows with no ControlType, such as a blank new row, are skipped. Each type reads only
    /// the checkbox cells that ControlType_SelectedIndexChanged leaves two-state, so the bool casts
    /// never meet an Indeterminate value. An unknown type throws, and no request is sent.
    /// </summary>
    private void GetControlsInfo(DataGridViewRowCollection dgvRows, out List<FormPrompt> listFormPrompt, 
      out List<FormButton> listFormButton, out List<FormCheckBox> listCheckBox,
      out List<FormRadioButton> listRadioButton, out List<FormTextBox> listTextBox)
    {
      listFormPrompt = new List<FormPrompt>();
      listFormButton = new List<FormButton>();
      listCheckBox = new List<FormCheckBox>();
      listRadioButton = new List<FormRadioButton>();
      listTextBox = new List<FormTextBox>();


      for (int RowIx = 0; RowIx < dgvRows.Count; RowIx++)
      {
        DataGridViewCellCollection dgvRowValues = dgvRows[RowIx].Cells;

        if (dgvRowValues["ControlType"].Value != null)
        {
          switch((string)dgvRowValues["ControlType"].Value)
          {
            case "Label":
              listFormPrompt.Add(new FormPrompt()
                        {
                            Id = (string)dgvRowValues["ControlId"].Value,
                            Visible = dgvRowValues["ControlVisible"].Value != null ? (bool)dgvRowValues["ControlVisible"].Value : false,
                            Clear = dgvRowValues["ControlClear"].Value != null ? (bool)dgvRowValues["ControlClear"].Value : false,
                            Text = (string)dgvRowValues["ControlText"].Value
                        });
                break;
            case "Button":
                // Buttons carry no Clear or Checked value, which matches the cells that are locked
                // for them.
                listFormButton.Add(new FormButton()
                        {
                            Id = (string)dgvRowValues["ControlId"].Value,
                            Visible = dgvRowValues["ControlVisible"].Value != null ? (bool)dgvRowValues["ControlVisible"].Value : false,
                            
                            Text = (string)dgvRowValues["ControlText"].Value
                        });
                break;
            case "Check":
                listCheckBox.Add(new FormCheckBox()
                        {
                            Id = (string)dgvRowValues["ControlId"].Value,
                            Checked = dgvRowValues["ControlChecked"].Value != null ? (bool)dgvRowValues["ControlChecked"].Value : false,
                            Visible = dgvRowValues["ControlVisible"].Value != null ? (bool)dgvRowValues["ControlVisible"].Value : false,
                            Text = (string)dgvRowValues["ControlText"].Value
                        });
                break;
            case "Radio":
                listRadioButton.Add(new FormRadioButton()
                        {
                            Id = (string)dgvRowValues["ControlId"].Value,
                            Group = (string)dgvRowValues["ControlGroup"].Value,
                            Checked = dgvRowValues["ControlChecked"].Value != null ? (bool)dgvRowValues["ControlChecked"].Value : false,
                            Visible = dgvRowValues["ControlVisible"].Value != null ? (bool)dgvRowValues["ControlVisible"].Value : false,
                            Text = (string)dgvRowValues["ControlText"].Value
                        });
                break;
            case "TextBox":
                listTextBox.Add(new FormTextBox()
                        {
                            Id = (string)dgvRowValues["ControlId"].Value,
                            Visible = dgvRowValues["ControlVisible"].Value != null ? (bool)dgvRowValues["ControlVisible"].Value : false,
                            Clear = dgvRowValues["ControlClear"].Value != null ? (bool)dgvRowValues["ControlClear"].Value : false,
                            Text = (string)dgvRowValues["ControlText"].Value
                        });
                if (listTextBox[listTextBox.Count - 1].Text != null)
                {
                  // A typed backslash followed by n becomes a real newline. For example, the 4
                  // characters A\nB become "A", a line break, and "B".
                  listTextBox[listTextBox.Count - 1].Text = listTextBox[listTextBox.Count - 1].Text.Replace(@"\n", "\n");
                }
                break;
            default:
                // Any type outside the five cases aborts the whole conversion, so no partial form
                // is sent.
                throw new ArgumentException("Unknown control type.");
          }
        }
      }
    }

    /// <summary>
    /// One handler serves the three line-type radios. The spinner follows the line-item radio, the
    /// total line box follows the scrolling-line radio, and the bottom line changes nothing.
    /// </summary>
    private void radioButtonLineItem_CheckedChanged(object sender, EventArgs e)
    {
      RadioButton sourceRadio = sender as RadioButton;

      switch (sourceRadio.Name)
      {
        case "radioButtonLineItem":
          numericUpDownLineItem.Visible = sourceRadio.Checked;
          break;
        case "radioButtonBottomLine":
          break;
        case "radioButtonScrollingLine":
          labelTotalLine.Visible = sourceRadio.Checked;
          textBoxTotalLine.Visible = sourceRadio.Checked;
          break;
      }
    }

    /// <summary>
    /// Builds a line-item request whose layout depends on the make flag and the chosen line type.
    /// ClearDisplay always follows the checkbox, and the reply arrives through FormResults.
    /// </summary>
    private void buttonSendLineItem_Click(object sender, EventArgs e)
    {
      if (Hardware == null)
      {
        MessageBox.Show("No connection exists.", @"Error", MessageBoxButtons.OK);
        return;
      }

      DeviceFormLineItemRequest df = new DeviceFormLineItemRequest();
      df.ClearDisplay = checkBoxClearLineItems.Checked;

      if (_isIngenico)
      {
        if (radioButtonScrollingLine.Checked)
        {
          // A scrolling line needs both texts. It then sends two items with line numbers 120 and
          // 104. If either text is empty, an empty array is sent instead.
          if (textBoxLineItem.Text.Length > 0 && textBoxTotalLine.Text.Length > 0)
          {
            df.LineItems = new[] { new FormLineItem(), new FormLineItem() };
            df.LineItems[0].LineNumber = 120;
            df.LineItems[0].Text = string.Copy(textBoxLineItem.Text);
            df.LineItems[1].LineNumber = 104;
            df.LineItems[1].Text = string.Copy(textBoxTotalLine.Text);
          }
          else
          {
            df.LineItems = new FormLineItem[0];
          }
        }
          // ReSharper disable once RedundantIfElseBlock
        else if (radioButtonBottomLine.Checked)
        {
          // The bottom line sends a single item with line number 120, or an empty array when the
          // text is empty.
          if (textBoxLineItem.Text.Length > 0)
          {
            df.LineItems = new[] { new FormLineItem() };
            df.LineItems[0].LineNumber = 120;
            df.LineItems[0].Text = string.Copy(textBoxLineItem.Text);
          }
          else
          {
            df.LineItems = new FormLineItem[0];
          }
        }
        else
        {
          if (textBoxLineItem.Text.Length > 0)
          {
            df.LineItems = new[] { new FormLineItem() };
            // Worked example: a spinner value of 3 gives line number 113. The 1..9 range set for
            // this make gives line numbers 111..119.
            df.LineItems[0].LineNumber = 110 + (int)numericUpDownLineItem.Value;
            df.LineItems[0].Text = string.Copy(textBoxLineItem.Text);
          }
          else
          {
            df.LineItems = new FormLineItem[0];
          }
        }
      }
      else if (_isIxdaRa)
      {
        // IxdaRa always gets exactly one line item, even when the text is empty, and the control
        // ID is sent along with it.
        df.LineItems = new[] { new FormLineItem() };

        if (radioButtonBottomLine.Checked)
        {
          // On IxdaRa a line number of -1 is sent when the bottom line is chosen; otherwise the
          // spinner value 0..999 is sent as it is.
          df.LineItems[0].LineNumber = -1;
        }
        else
        {
          // Worked example: a spinner value of 42 is sent as line number 42.
          df.LineItems[0].LineNumber = (int)numericUpDownLineItem.Value;
        }

        df.LineItems[0].Text = string.Copy(textBoxLineItem.Text);
        df.ControlId = string.Copy(textBoxLineItemControlID.Text);
      }

      Hardware.ProcessFormLineItem(df, FormResults);
    }

    /// <summary>
    /// Clears both make flags. It runs on every reconnect and before any new make is known.
    /// </summary>
    private void ResetDeviceMake()
    {
      _isIngenico = false;
      _isIxdaRa = false;
    }

    /// <summary>
    /// The comparison ignores case. "INGNAR" sets _isIngenico and "IxdaRa" sets _isIxdaRa, and any
    /// other make leaves both false. It only sets flags and never clears them, so it relies on
    /// ResetDeviceMake having run first during reconnect.
    /// </summary>
    private void SetDeviceMake(string deviceMake)
    {
      if (deviceMake.Equals("INGNAR", StringComparison.InvariantCultureIgnoreCase))
      {
        _isIngenico = true;
      }
      else if (deviceMake.Equals("IxdaRa", StringComparison.InvariantCultureIgnoreCase))
      {
        _isIxdaRa = true;
      }
    }
  }
}
