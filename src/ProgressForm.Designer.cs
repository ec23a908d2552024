namespace CalreDex
{
    partial class ProgressForm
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
            this.ddProgressCancel = new System.Windows.Forms.Button();
            this.ddProgressBar = new System.Windows.Forms.ProgressBar();
            this.ddProgressLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // ddProgressCancel
            // 
            this.ddProgressCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.ddProgressCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.ddProgressCancel.Location = new System.Drawing.Point(311, 80);
            this.ddProgressCancel.Name = "ddProgressCancel";
            this.ddProgressCancel.Size = new System.Drawing.Size(75, 23);
            this.ddProgressCancel.TabIndex = 0;
            this.ddProgressCancel.Text = "Cancel";
            this.ddProgressCancel.UseVisualStyleBackColor = true;
            // 
            // ddProgressBar
            // 
            this.ddProgressBar.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.ddProgressBar.Location = new System.Drawing.Point(12, 38);
            this.ddProgressBar.Name = "ddProgressBar";
            this.ddProgressBar.Size = new System.Drawing.Size(374, 23);
            this.ddProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.ddProgressBar.TabIndex = 1;
            // 
            // ddProgressLabel
            // 
            this.ddProgressLabel.AutoSize = true;
            this.ddProgressLabel.Location = new System.Drawing.Point(9, 9);
            this.ddProgressLabel.Name = "ddProgressLabel";
            this.ddProgressLabel.Size = new System.Drawing.Size(71, 13);
            this.ddProgressLabel.TabIndex = 2;
            this.ddProgressLabel.Text = "progress Text";
            this.ddProgressLabel.UseMnemonic = false;
            // 
            // ProgressForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.ddProgressCancel;
            this.CausesValidation = false;
            this.ClientSize = new System.Drawing.Size(398, 115);
            this.Controls.Add(this.ddProgressLabel);
            this.Controls.Add(this.ddProgressBar);
            this.Controls.Add(this.ddProgressCancel);
            this.Cursor = System.Windows.Forms.Cursors.Arrow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ProgressForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Progress";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button ddProgressCancel;
        private System.Windows.Forms.ProgressBar ddProgressBar;
        private System.Windows.Forms.Label ddProgressLabel;
    }
}
