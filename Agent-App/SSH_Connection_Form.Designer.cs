namespace Agent_App
{
    partial class SSH_Connection_Form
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
            this.lb_Header = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.tb_server = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.tB_port = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.tb_user = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.tb_pass = new System.Windows.Forms.TextBox();
            this.rb_lin = new System.Windows.Forms.RadioButton();
            this.rb_win = new System.Windows.Forms.RadioButton();
            this.bt_ok = new System.Windows.Forms.Button();
            this.bt_cancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lb_Header
            // 
            this.lb_Header.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold);
            this.lb_Header.Location = new System.Drawing.Point(12, 9);
            this.lb_Header.Name = "lb_Header";
            this.lb_Header.Size = new System.Drawing.Size(260, 20);
            this.lb_Header.TabIndex = 0;
            this.lb_Header.Text = "Connect to Linux server";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(12, 38);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(70, 20);
            this.label1.Text = "Server";
            // 
            // tb_server
            // 
            this.tb_server.Location = new System.Drawing.Point(88, 35);
            this.tb_server.Name = "tb_server";
            this.tb_server.Size = new System.Drawing.Size(184, 20);
            this.tb_server.TabIndex = 1;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(12, 64);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(70, 20);
            this.label2.Text = "Port";
            // 
            // tB_port
            // 
            this.tB_port.Location = new System.Drawing.Point(88, 61);
            this.tB_port.Name = "tB_port";
            this.tB_port.Size = new System.Drawing.Size(60, 20);
            this.tB_port.TabIndex = 2;
            this.tB_port.Text = "22";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(12, 90);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(70, 20);
            this.label3.Text = "User";
            // 
            // tb_user
            // 
            this.tb_user.Location = new System.Drawing.Point(88, 87);
            this.tb_user.Name = "tb_user";
            this.tb_user.Size = new System.Drawing.Size(184, 20);
            this.tb_user.TabIndex = 3;
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(12, 116);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(70, 20);
            this.label4.Text = "Password";
            // 
            // tb_pass
            // 
            this.tb_pass.Location = new System.Drawing.Point(88, 113);
            this.tb_pass.Name = "tb_pass";
            this.tb_pass.Size = new System.Drawing.Size(184, 20);
            this.tb_pass.TabIndex = 4;
            this.tb_pass.UseSystemPasswordChar = true;
            // 
            // rb_lin
            // 
            this.rb_lin.Checked = true;
            this.rb_lin.Location = new System.Drawing.Point(88, 139);
            this.rb_lin.Name = "rb_lin";
            this.rb_lin.Size = new System.Drawing.Size(80, 20);
            this.rb_lin.TabIndex = 5;
            this.rb_lin.TabStop = true;
            this.rb_lin.Text = "Linux";
            // 
            // rb_win
            // 
            this.rb_win.Location = new System.Drawing.Point(174, 139);
            this.rb_win.Name = "rb_win";
            this.rb_win.Size = new System.Drawing.Size(98, 20);
            this.rb_win.TabIndex = 6;
            this.rb_win.Text = "Windows";
            // 
            // bt_ok
            // 
            this.bt_ok.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.bt_ok.Location = new System.Drawing.Point(116, 172);
            this.bt_ok.Name = "bt_ok";
            this.bt_ok.Size = new System.Drawing.Size(75, 23);
            this.bt_ok.TabIndex = 7;
            this.bt_ok.Text = "OK";
            // 
            // bt_cancel
            // 
            this.bt_cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.bt_cancel.Location = new System.Drawing.Point(197, 172);
            this.bt_cancel.Name = "bt_cancel";
            this.bt_cancel.Size = new System.Drawing.Size(75, 23);
            this.bt_cancel.TabIndex = 8;
            this.bt_cancel.Text = "Cancel";
            // 
            // SSH_Connection_Form
            // 
            this.AcceptButton = this.bt_ok;
            this.CancelButton = this.bt_cancel;
            this.ClientSize = new System.Drawing.Size(284, 207);
            this.Controls.Add(this.lb_Header);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.tb_server);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.tB_port);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.tb_user);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.tb_pass);
            this.Controls.Add(this.rb_lin);
            this.Controls.Add(this.rb_win);
            this.Controls.Add(this.bt_ok);
            this.Controls.Add(this.bt_cancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SSH_Connection_Form";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "SSH connection";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        public System.Windows.Forms.Label lb_Header;
        private System.Windows.Forms.Label label1;
        public System.Windows.Forms.TextBox tb_server;
        private System.Windows.Forms.Label label2;
        public System.Windows.Forms.TextBox tB_port;
        private System.Windows.Forms.Label label3;
        public System.Windows.Forms.TextBox tb_user;
        private System.Windows.Forms.Label label4;
        public System.Windows.Forms.TextBox tb_pass;
        public System.Windows.Forms.RadioButton rb_lin;
        private System.Windows.Forms.RadioButton rb_win;
        private System.Windows.Forms.Button bt_ok;
        private System.Windows.Forms.Button bt_cancel;
    }
}
