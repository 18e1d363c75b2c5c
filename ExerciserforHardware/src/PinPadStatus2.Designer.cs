namespace Exerciser_for_Hardware
{
    partial class PinPadStatus2
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblPinPadStatus = new System.Windows.Forms.Label();
            this.lblPinPadStatusLabel = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.lblPinPadGuid = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.btnCheckTransaction = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblPinPadStatus
            // 
            this.lblPinPadStatus.AutoSize = true;
            this.lblPinPadStatus.Location = new System.Drawing.Point(55, 50);
            this.lblPinPadStatus.Name = "lblPinPadStatus";
            this.lblPinPadStatus.Size = new System.Drawing.Size(93, 13);
            this.lblPinPadStatus.TabIndex = 5;
            this.lblPinPadStatus.Text = "Begin Transaction";
            // 
            // lblPinPadStatusLabel
            // 
            this.lblPinPadStatusLabel.AutoSize = true;
            this.lblPinPadStatusLabel.Location = new System.Drawing.Point(9, 50);
            this.lblPinPadStatusLabel.Name = "lblPinPadStatusLabel";
            this.lblPinPadStatusLabel.Size = new System.Drawing.Size(40, 13);
            this.lblPinPadStatusLabel.TabIndex = 4;
            this.lblPinPadStatusLabel.Text = "Status:";
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(12, 101);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(81, 39);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // lblPinPadGuid
            // 
            this.lblPinPadGuid.AutoSize = true;
            this.lblPinPadGuid.Location = new System.Drawing.Point(55, 28);
            this.lblPinPadGuid.Name = "lblPinPadGuid";
            this.lblPinPadGuid.Size = new System.Drawing.Size(16, 13);
            this.lblPinPadGuid.TabIndex = 7;
            this.lblPinPadGuid.Text = "...";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(9, 28);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(37, 13);
            this.label2.TabIndex = 6;
            this.label2.Text = "GUID:";
            // 
            // btnCheckTransaction
            // 
            this.btnCheckTransaction.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCheckTransaction.Location = new System.Drawing.Point(99, 101);
            this.btnCheckTransaction.Name = "btnCheckTransaction";
            this.btnCheckTransaction.Size = new System.Drawing.Size(133, 39);
            this.btnCheckTransaction.TabIndex = 8;
            this.btnCheckTransaction.Text = "Check Transaction";
            this.btnCheckTransaction.UseVisualStyleBackColor = true;
            // 
            // PinPadStatus2
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(295, 165);
            this.ControlBox = false;
            this.Controls.Add(this.btnCheckTransaction);
            this.Controls.Add(this.lblPinPadGuid);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.lblPinPadStatus);
            this.Controls.Add(this.lblPinPadStatusLabel);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PinPadStatus2";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "PinPad Status";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        public System.Windows.Forms.Label lblPinPadStatus;
        private System.Windows.Forms.Label lblPinPadStatusLabel;
        public System.Windows.Forms.Button btnCancel;
        public System.Windows.Forms.Label lblPinPadGuid;
        private System.Windows.Forms.Label label2;
        public System.Windows.Forms.Button btnCheckTransaction;
    }
}
