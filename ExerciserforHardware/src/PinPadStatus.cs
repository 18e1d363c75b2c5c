/*
 * Shows pin pad status in a dialog and lets the operator answer on-screen menus. UpdateStatusLabel
 * can be called from any thread and passes the text to SetText on the label's UI thread. A
 * pipe-delimited status string fills and shows a selection list. Clicking an item sends a menu
 * selection to HardwareObj, and Cancel asks HardwareObj to cancel the transaction. IsQuickChip and
 * IsDeferredAmount must be set before the form loads, because the Load handler reads them to
 * decide whether to open a deferred-amount form beside this one.
 */
using System;
using System.Windows.Forms;
using ObteVex;

namespace Exerciser_for_Hardware
{
    public partial class PinPadStatus : Form
    {
        public PinPadStatus(Control[] controlsCollection, Hardware hardwareObj)
        {
            InitializeComponent();
            ControlsCollection = controlsCollection;
            HardwareObj = hardwareObj;
        }

        private Control[] ControlsCollection { get; set; }
        private Hardware HardwareObj { get; set; }
        public bool IsQuickChip = false;
        public bool IsDeferredAmount = false;
        private string _selectionType = string.Empty;
        private string SelectionType
        {
            get { return _selectionType; }
            set { _selectionType = value; }
        }

        public void UpdateStatusLabel(string status)
        {
            try
            {
                // Invoke blocks the calling thread until SetText has run on the UI thread; any
                // exception from either path is swallowed.
                if (lblPinPadStatus.InvokeRequired)
                {
                    lblPinPadStatus.Invoke(new SetTextInvoker(SetText), status);
                }
                else
                {
                    SetText(status);
                }
            }
            catch
            {
                // ignored
            }
        }

        private delegate void SetTextInvoker(string msg);
        /// <summary>
        /// Parses a menu request, for example "1|Choose|A|B": this splits into 4 parts, "1" is
        /// found within "128", SelectionType becomes "1", the label shows "Choose" and the list
        /// holds A and B.
        /// </summary>
        private void SetText(string msg)
        {
            // Hidden first so that any later plain status text also removes an earlier menu.
            pnlSelect.Hide();
            if (msg == null)
                return;

            if (msg.Length > 1 && msg.IndexOf("|", StringComparison.Ordinal) > -1)
            {
                var parms = msg.Split('|');
                if (parms.Length > 2 && "128".IndexOf(parms[0], StringComparison.Ordinal) > -1)
                {
                    SelectionType = parms[0];
                    msg = parms[1];
                    lstSelection.Items.Clear();
                    var i = 1;
                    // The pre-increment starts at index 2, which skips the selection type and the
                    // prompt.
                    while ((++i) < parms.Length)
                    {
                        lstSelection.Items.Add(parms[i]);
                    }
                    pnlSelect.Show();
                }
            }
            lblPinPadStatus.Text = msg;
        }

        /// <summary>
        /// btnCancel has DialogResult.Cancel, so the dialog closes after this handler unless the
        /// result is reset to None, as it is when the reply is not "Success".
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            if (HardwareObj == null)
                return;

            var reply = HardwareObj.TransactionCancel();
            if ((reply.response != null) && reply.response.Equals("Success", StringComparison.OrdinalIgnoreCase))
                return;
            MessageBox.Show(reply.description, reply.response);
            DialogResult = DialogResult.None;
        }

        private void SelectNum(string selection)
        {
            // Sends, for example, "menuselection,1,2"; running it on a task keeps the UI thread
            // from blocking on the device.
            if (HardwareObj != null)
                System.Threading.Tasks.Task.Run(() => { HardwareObj.SendPassThroughCommand("menuselection," + SelectionType + "," + selection);});
        }

        private void PinPadStatus_Load(object sender, EventArgs e)
        {
            if (!IsDeferredAmount) return;
            // Opens the form 3 pixels right of this dialog's right edge, level with its top.
            var f = new FormDeferredAmount(ControlsCollection, HardwareObj)
            {
                Text = IsQuickChip ? @"QuickChip - Deferred Amount" : @"Deferred Amount",
                StartPosition = FormStartPosition.Manual,
                Location = new System.Drawing.Point(Location.X + Size.Width + 3, Location.Y)
            };
            DeferredAmountForm = f;
            // Shown once the dialog's modal loop runs: under Mono a form shown while ShowDialog
            // starts takes no input for as long as the dialog is modal.
            BeginInvoke(new Action(() => DeferredAmountForm.Show(this)));
        }

        private FormDeferredAmount DeferredAmountForm { get; set; }

        private void lstSelection_Click(object sender, EventArgs e)
        {
            // SelectedIndex is zero-based, so the second item is sent as "2".
            SelectNum((lstSelection.SelectedIndex + 1).ToString());
            DialogResult = DialogResult.None;
        }

    }
    public partial class PinPadStatus2 : Form
    {
        public PinPadStatus2()
        {
            InitializeComponent();
        }
    }
}
