namespace BTD200FirmwareUpdate {
partial class Startup {
private System.ComponentModel.IContainer components = null;


protected override void Dispose(bool disposing) { if (disposing && (components != null)) { components.Dispose(); } base.Dispose(disposing); }

private void InitializeComponent() { this.labelInstruction = new System.Windows.Forms.Label(); this.buttonOK = new System.Windows.Forms.Button(); this.buttonCancel = new System.Windows.Forms.Button(); this.SuspendLayout();
this.labelInstruction.AutoSize = true; this.labelInstruction.Location = new System.Drawing.Point(12, 20); this.labelInstruction.Name = "labelInstruction"; this.labelInstruction.Size = new System.Drawing.Size(380, 13); this.labelInstruction.TabIndex = 0; this.labelInstruction.Text = "Stop the server, then connect this PC to the Primary Port on the BTD-200.";
this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK; this.buttonOK.Location = new System.Drawing.Point(232, 56); this.buttonOK.Name = "buttonOK"; this.buttonOK.Size = new System.Drawing.Size(75, 23); this.buttonOK.TabIndex = 1; this.buttonOK.Text = "OK"; this.buttonOK.UseVisualStyleBackColor = true;
this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel; this.buttonCancel.Location = new System.Drawing.Point(313, 56); this.buttonCancel.Name = "buttonCancel"; this.buttonCancel.Size = new System.Drawing.Size(75, 23); this.buttonCancel.TabIndex = 2; this.buttonCancel.Text = "Cancel"; this.buttonCancel.UseVisualStyleBackColor = true;
this.AcceptButton = this.buttonOK; this.CancelButton = this.buttonCancel; this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F); this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font; this.ClientSize = new System.Drawing.Size(400, 91); this.Controls.Add(this.labelInstruction); this.Controls.Add(this.buttonOK); this.Controls.Add(this.buttonCancel); this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog; this.MaximizeBox = false; this.MinimizeBox = false; this.Name = "Startup"; this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen; this.Text = "BTD-200 Firmware Update"; this.ResumeLayout(false);
this.PerformLayout(); }
private System.Windows.Forms.Label labelInstruction; private System.Windows.Forms.Button buttonOK; private System.Windows.Forms.Button buttonCancel; } }
