namespace Agent_App
{
    partial class Key_generation_type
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
            this.bt_files = new System.Windows.Forms.Button();
            this.bt_generate = new System.Windows.Forms.Button();
            this.bt_s3 = new System.Windows.Forms.Button();
            this.bt_cancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // bt_files
            // 
            this.bt_files.DialogResult = System.Windows.Forms.DialogResult.Yes;
            this.bt_files.Location = new System.Drawing.Point(12, 12);
            this.bt_files.Name = "bt_files";
            this.bt_files.Size = new System.Drawing.Size(260, 23);
            this.bt_files.TabIndex = 0;
            this.bt_files.Text = "Set keys from two key files";
            // 
            // bt_generate
            // 
            this.bt_generate.DialogResult = System.Windows.Forms.DialogResult.No;
            this.bt_generate.Location = new System.Drawing.Point(12, 41);
            this.bt_generate.Name = "bt_generate";
            this.bt_generate.Size = new System.Drawing.Size(260, 23);
            this.bt_generate.TabIndex = 1;
            this.bt_generate.Text = "Generate keys on a remote Linux server";
            // 
            // bt_s3
            // 
            this.bt_s3.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.bt_s3.Location = new System.Drawing.Point(12, 70);
            this.bt_s3.Name = "bt_s3";
            this.bt_s3.Size = new System.Drawing.Size(260, 23);
            this.bt_s3.TabIndex = 2;
            this.bt_s3.Text = "Get keys from the S3 server";
            // 
            // bt_cancel
            // 
            this.bt_cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.bt_cancel.Location = new System.Drawing.Point(197, 108);
            this.bt_cancel.Name = "bt_cancel";
            this.bt_cancel.Size = new System.Drawing.Size(75, 23);
            this.bt_cancel.TabIndex = 3;
            this.bt_cancel.Text = "Cancel";
            // 
            // Key_generation_type
            // 
            this.AcceptButton = this.bt_s3;
            this.CancelButton = this.bt_cancel;
            this.ClientSize = new System.Drawing.Size(284, 143);
            this.Controls.Add(this.bt_files);
            this.Controls.Add(this.bt_generate);
            this.Controls.Add(this.bt_s3);
            this.Controls.Add(this.bt_cancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Key_generation_type";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Set SSH keys";
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Button bt_files;
        private System.Windows.Forms.Button bt_generate;
        private System.Windows.Forms.Button bt_s3;
        private System.Windows.Forms.Button bt_cancel;
    }
}
