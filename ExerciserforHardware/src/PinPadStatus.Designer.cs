namespace Exerciser_for_Hardware
{
    partial class PinPadStatus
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
            this.btnCancel = new System.Windows.Forms.Button();
            this.lblPinPadStatusLabel = new System.Windows.Forms.Label();
            this.lblPinPadStatus = new System.Windows.Forms.Label();
            this.pnlSelect = new System.Windows.Forms.Panel();
            this.lstSelection = new System.Windows.Forms.ListBox();
            this.pnlSelect.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(58, 205);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(124, 39);
            this.btnCancel.TabIndex = 0;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // lblPinPadStatusLabel
            // 
            this.lblPinPadStatusLabel.AutoSize = true;
            this.lblPinPadStatusLabel.Location = new System.Drawing.Point(9, 50);
            this.lblPinPadStatusLabel.Name = "lblPinPadStatusLabel";
            this.lblPinPadStatusLabel.Size = new System.Drawing.Size(40, 13);
            this.lblPinPadStatusLabel.TabIndex = 1;
            this.lblPinPadStatusLabel.Text = "Status:";
            // 
            // lblPinPadStatus
            // 
            this.lblPinPadStatus.AutoEllipsis = true;
            this.lblPinPadStatus.AutoSize = true;
            this.lblPinPadStatus.Location = new System.Drawing.Point(55, 50);
            this.lblPinPadStatus.Name = "lblPinPadStatus";
            this.lblPinPadStatus.Size = new System.Drawing.Size(93, 13);
            this.lblPinPadStatus.TabIndex = 2;
            this.lblPinPadStatus.Text = "Begin Transaction";
            // 
            // pnlSelect
            // 
            this.pnlSelect.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.pnlSelect.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlSelect.Controls.Add(this.lstSelection);
            this.pnlSelect.Location = new System.Drawing.Point(58, 84);
            this.pnlSelect.Name = "pnlSelect";
            this.pnlSelect.Size = new System.Drawing.Size(124, 115);
            this.pnlSelect.TabIndex = 12;
            this.pnlSelect.Visible = false;
            // 
            // lstSelection
            // 
            this.lstSelection.FormattingEnabled = true;
            this.lstSelection.Location = new System.Drawing.Point(-1, 2);
            this.lstSelection.Name = "lstSelection";
            this.lstSelection.Size = new System.Drawing.Size(124, 108);
            this.lstSelection.TabIndex = 4;
            this.lstSelection.Click += new System.EventHandler(this.lstSelection_Click);
            // 
            // PinPadStatus
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(235, 290);
            this.ControlBox = false;
            this.Controls.Add(this.pnlSelect);
            this.Controls.Add(this.lblPinPadStatus);
            this.Controls.Add(this.lblPinPadStatusLabel);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PinPadStatus";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "PinPad Status";
            this.Load += new System.EventHandler(this.PinPadStatus_Load);
            this.pnlSelect.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Label lblPinPadStatusLabel;
        private System.Windows.Forms.Label lblPinPadStatus;
        private System.Windows.Forms.Panel pnlSelect;
        private System.Windows.Forms.ListBox lstSelection;
    }
}
