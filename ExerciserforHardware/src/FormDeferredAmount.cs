/*
 * Lets the user set the amount, gratuity, surcharge and the tip and surcharge flags for a sale
 * that is waiting on the device, then passes them in one DeviceSetDeferredAmount request and
 * closes. The constructor copies the starting texts from the caller's controls and lays out one
 * label and box per row, with the check boxes and button below.
 */
using System;
using System.Windows.Forms;
using ObteVex;
using NorlaZa;

namespace Exerciser_for_Hardware
{
    /// <summary>
    /// Shown beside the PinPad status while a deferred-amount sale waits: the amount, gratuity and
    /// surcharge start from the main form's boxes (in that order) and are sent to the device.
    /// </summary>
    public class FormDeferredAmount : Form
    {
        /// <summary>
        /// May be null; the Send button then sends nothing and only closes the form.
        /// </summary>
        private readonly Hardware _hardware;
        private readonly TextBox _txtAmount = new TextBox();
        private readonly TextBox _txtGratuity = new TextBox();
        private readonly TextBox _txtSurcharge = new TextBox();
        private readonly CheckBox _chkTip = new CheckBox { Text = "Tip" };
        private readonly CheckBox _chkSurcharge = new CheckBox { Text = "Surcharge" };
        private readonly Button _btnSend = new Button { Text = "Set Amount" };

        public FormDeferredAmount(Control[] controlsCollection, Hardware hardwareObj)
        {
            _hardware = hardwareObj;
            // The two arrays line up by index with controlsCollection: control i fills box i. With
            // fewer than three controls, or null, the remaining boxes start empty; any controls
            // past the third are ignored.
            TextBox[] boxes = { _txtAmount, _txtGratuity, _txtSurcharge };
            string[] captions = { "Amount", "Gratuity", "Surcharge" };
            for (int i = 0; i < boxes.Length; i++)
            {
                if (controlsCollection != null && i < controlsCollection.Length)
                    boxes[i].Text = controlsCollection[i].Text;
                // Row i sits 28 pixels below row i-1, and each label is 3 pixels lower than its
                // box so the texts line up. For example, row 2 (Surcharge) has its box at y = 66
                // and its label at y = 69.
                Controls.Add(new Label { Text = captions[i], Location = new System.Drawing.Point(10, 13 + 28 * i), AutoSize = true });
                boxes[i].SetBounds(80, 10 + 28 * i, 100, 20);
                Controls.Add(boxes[i]);
            }

            // The box in row 2 ends at y = 86 (66 + 20), so the check boxes at y = 94 sit just
            // below it.
            _chkTip.SetBounds(10, 94, 60, 20);
            _chkSurcharge.SetBounds(80, 94, 100, 20);
            _btnSend.SetBounds(80, 122, 100, 28);
            _btnSend.Click += BtnSend_Click;
            Controls.AddRange(new Control[] { _chkTip, _chkSurcharge, _btnSend });

            ClientSize = new System.Drawing.Size(200, 160);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
        }

        private void BtnSend_Click(object sender, EventArgs e)
        {
            // The device is waiting for the amount; the request returns at once.
            _hardware?.DeviceSetDeferredAmount(new DeviceDeferredAmountRequest
            {
                amount = _txtAmount.Text,
                gratuity = _txtGratuity.Text,
                surcharge = _txtSurcharge.Text,
                doTip = _chkTip.Checked,
                doSurcharge = _chkSurcharge.Checked
            });
            // The form closes after one send, so setting another amount needs a new form.
            Close();
        }
    }
}
