namespace Agent_App
{
    partial class Form1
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
                    this.tray_icon.Dispose();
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.dgv1 = new System.Windows.Forms.DataGridView();
            this.Column4 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Column1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Column2 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Column3 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.tray_icon = new System.Windows.Forms.NotifyIcon(this.components);
            this.tray_icon_menu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.showconsoleToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.label8 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.bt_close = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            this.lv_servers = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.lv_menu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.removeFromListToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.updateAgentToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.AppMode = new System.Windows.Forms.ToolStripMenuItem();
            this.serviceMode = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.setPrivateKeyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.removeSSHKeysToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.generateKeyPairToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.setPublicKeyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.serverToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.manageLocalIISToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.addLocalTomcatToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.addServerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.Service = new System.Windows.Forms.ToolStripMenuItem();
            this.installToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.startToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.stopToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.uninstallToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.youShouldToSetSSHKeysToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tb_ass_num = new System.Windows.Forms.ToolStripTextBox();
            this.button1 = new System.Windows.Forms.Button();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.lb_status = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.dgv1)).BeginInit();
            this.tray_icon_menu.SuspendLayout();
            this.panel1.SuspendLayout();
            this.lv_menu.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // dgv1
            // 
            this.dgv1.AllowUserToAddRows = false;
            this.dgv1.AllowUserToDeleteRows = false;
            this.dgv1.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.dgv1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.dgv1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgv1.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Column4,
            this.Column1,
            this.Column2,
            this.Column3});
            this.dgv1.Location = new System.Drawing.Point(22, 311);
            this.dgv1.Name = "dgv1";
            this.dgv1.ReadOnly = true;
            this.dgv1.RowHeadersVisible = false;
            this.dgv1.Size = new System.Drawing.Size(297, 115);
            this.dgv1.TabIndex = 8;
            this.dgv1.Visible = false;
            // 
            // Column4
            // 
            this.Column4.HeaderText = "ip";
            this.Column4.Name = "Column4";
            this.Column4.ReadOnly = true;
            // 
            // Column1
            // 
            this.Column1.HeaderText = "Domain";
            this.Column1.Name = "Column1";
            this.Column1.ReadOnly = true;
            this.Column1.Width = 150;
            // 
            // Column2
            // 
            this.Column2.HeaderText = "File";
            this.Column2.Name = "Column2";
            this.Column2.ReadOnly = true;
            this.Column2.Width = 200;
            // 
            // Column3
            // 
            this.Column3.HeaderText = "Dirs";
            this.Column3.Name = "Column3";
            this.Column3.ReadOnly = true;
            this.Column3.Width = 200;
            // 
            // tray_icon
            // 
            this.tray_icon.ContextMenuStrip = this.tray_icon_menu;
            this.tray_icon.Icon = ((System.Drawing.Icon)(resources.GetObject("tray_icon.Icon")));
            this.tray_icon.Text = "Autoinstaller_Agent";
            this.tray_icon.Visible = true;
            this.tray_icon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.tray_icon_MouseDoubleClick);
            // 
            // tray_icon_menu
            // 
            this.tray_icon_menu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.showconsoleToolStripMenuItem,
            this.exitToolStripMenuItem});
            this.tray_icon_menu.Name = "tray_icon_menu";
            this.tray_icon_menu.Size = new System.Drawing.Size(165, 48);
            this.tray_icon_menu.Opening += new System.ComponentModel.CancelEventHandler(this.tray_icon_menu_Opening);
            // 
            // showconsoleToolStripMenuItem
            // 
            this.showconsoleToolStripMenuItem.Name = "showconsoleToolStripMenuItem";
            this.showconsoleToolStripMenuItem.Size = new System.Drawing.Size(164, 22);
            this.showconsoleToolStripMenuItem.Text = "Show main window";
            this.showconsoleToolStripMenuItem.Click += new System.EventHandler(this.showconsoleToolStripMenuItem_Click);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(164, 22);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // label8
            // 
            this.label8.BackColor = System.Drawing.Color.Transparent;
            this.label8.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label8.ForeColor = System.Drawing.Color.White;
            this.label8.Location = new System.Drawing.Point(114, -1);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(166, 31);
            this.label8.TabIndex = 51;
            this.label8.Text = "S3 Agent";
            this.label8.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.label8.MouseDown += new System.Windows.Forms.MouseEventHandler(this.Form_MouseDown);
            this.label8.MouseMove += new System.Windows.Forms.MouseEventHandler(this.Form_MouseMove);
            this.label8.MouseUp += new System.Windows.Forms.MouseEventHandler(this.Form_MouseUp);
            // 
            // label9
            // 
            this.label9.BackColor = System.Drawing.Color.Transparent;
            this.label9.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label9.Image = ((System.Drawing.Image)(resources.GetObject("label9.Image")));
            this.label9.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.label9.Location = new System.Drawing.Point(3, -1);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(115, 31);
            this.label9.TabIndex = 49;
            this.label9.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.label9.MouseDown += new System.Windows.Forms.MouseEventHandler(this.Form_MouseDown);
            this.label9.MouseMove += new System.Windows.Forms.MouseEventHandler(this.Form_MouseMove);
            this.label9.MouseUp += new System.Windows.Forms.MouseEventHandler(this.Form_MouseUp);
            // 
            // bt_close
            // 
            this.bt_close.BackColor = System.Drawing.Color.Transparent;
            this.bt_close.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("bt_close.BackgroundImage")));
            this.bt_close.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.bt_close.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.bt_close.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(74)))), ((int)(((byte)(78)))), ((int)(((byte)(89)))));
            this.bt_close.FlatAppearance.BorderSize = 0;
            this.bt_close.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(74)))), ((int)(((byte)(78)))), ((int)(((byte)(89)))));
            this.bt_close.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(74)))), ((int)(((byte)(78)))), ((int)(((byte)(89)))));
            this.bt_close.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.bt_close.ImageIndex = 0;
            this.bt_close.Location = new System.Drawing.Point(303, -1);
            this.bt_close.Margin = new System.Windows.Forms.Padding(0);
            this.bt_close.Name = "bt_close";
            this.bt_close.Size = new System.Drawing.Size(38, 22);
            this.bt_close.TabIndex = 50;
            this.bt_close.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.bt_close.UseVisualStyleBackColor = false;
            this.bt_close.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            this.bt_close.MouseLeave += new System.EventHandler(this.bt_close_MouseLeave);
            this.bt_close.MouseHover += new System.EventHandler(this.bt_close_MouseHover);
            // 
            // panel1
            // 
            this.panel1.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("panel1.BackgroundImage")));
            this.panel1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.panel1.Controls.Add(this.lv_servers);
            this.panel1.Controls.Add(this.dgv1);
            this.panel1.Location = new System.Drawing.Point(4, 57);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(342, 437);
            this.panel1.TabIndex = 52;
            // 
            // lv_servers
            // 
            this.lv_servers.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2});
            this.lv_servers.ContextMenuStrip = this.lv_menu;
            this.lv_servers.FullRowSelect = true;
            this.lv_servers.GridLines = true;
            this.lv_servers.HideSelection = false;
            this.lv_servers.Location = new System.Drawing.Point(9, 12);
            this.lv_servers.MultiSelect = false;
            this.lv_servers.Name = "lv_servers";
            this.lv_servers.ShowGroups = false;
            this.lv_servers.ShowItemToolTips = true;
            this.lv_servers.Size = new System.Drawing.Size(328, 414);
            this.lv_servers.SmallImageList = this.imageList1;
            this.lv_servers.TabIndex = 9;
            this.lv_servers.UseCompatibleStateImageBehavior = false;
            this.lv_servers.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Server";
            this.columnHeader1.Width = 100;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Description";
            this.columnHeader2.Width = 180;
            // 
            // lv_menu
            // 
            this.lv_menu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.removeFromListToolStripMenuItem});
            this.lv_menu.Name = "lv_menu";
            this.lv_menu.Size = new System.Drawing.Size(155, 26);
            this.lv_menu.Opening += new System.ComponentModel.CancelEventHandler(this.lv_menu_Opening);
            // 
            // removeFromListToolStripMenuItem
            // 
            this.removeFromListToolStripMenuItem.Name = "removeFromListToolStripMenuItem";
            this.removeFromListToolStripMenuItem.Size = new System.Drawing.Size(154, 22);
            this.removeFromListToolStripMenuItem.Text = "Remove from list";
            this.removeFromListToolStripMenuItem.Click += new System.EventHandler(this.removeFromListToolStripMenuItem_Click);
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "attention_icon.png");
            this.imageList1.Images.SetKeyName(1, "Success_icon.png");
            // 
            // menuStrip1
            // 
            this.menuStrip1.AutoSize = false;
            this.menuStrip1.Dock = System.Windows.Forms.DockStyle.None;
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.serverToolStripMenuItem1,
            this.Service,
            this.youShouldToSetSSHKeysToolStripMenuItem,
            this.tb_ass_num});
            this.menuStrip1.Location = new System.Drawing.Point(6, 30);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(340, 24);
            this.menuStrip1.TabIndex = 53;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.updateAgentToolStripMenuItem,
            this.toolStripSeparator1,
            this.AppMode,
            this.serviceMode,
            this.toolStripSeparator2,
            this.setPrivateKeyToolStripMenuItem,
            this.removeSSHKeysToolStripMenuItem,
            this.generateKeyPairToolStripMenuItem,
            this.setPublicKeyToolStripMenuItem,
            this.exitToolStripMenuItem1});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(35, 20);
            this.fileToolStripMenuItem.Text = "File";
            this.fileToolStripMenuItem.DropDownOpening += new System.EventHandler(this.fileToolStripMenuItem_DropDownOpening);
            // 
            // updateAgentToolStripMenuItem
            // 
            this.updateAgentToolStripMenuItem.ForeColor = System.Drawing.Color.Red;
            this.updateAgentToolStripMenuItem.Name = "updateAgentToolStripMenuItem";
            this.updateAgentToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
            this.updateAgentToolStripMenuItem.Text = "Update Agent";
            this.updateAgentToolStripMenuItem.Visible = false;
            this.updateAgentToolStripMenuItem.Click += new System.EventHandler(this.updateAgentToolStripMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(157, 6);
            // 
            // AppMode
            // 
            this.AppMode.Checked = true;
            this.AppMode.CheckState = System.Windows.Forms.CheckState.Checked;
            this.AppMode.Name = "AppMode";
            this.AppMode.Size = new System.Drawing.Size(160, 22);
            this.AppMode.Text = "Application Mode";
            this.AppMode.Click += new System.EventHandler(this.AppMode_Click);
            // 
            // serviceMode
            // 
            this.serviceMode.Name = "serviceMode";
            this.serviceMode.Size = new System.Drawing.Size(160, 22);
            this.serviceMode.Text = "Service Mode";
            this.serviceMode.Click += new System.EventHandler(this.AppMode_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(157, 6);
            // 
            // setPrivateKeyToolStripMenuItem
            // 
            this.setPrivateKeyToolStripMenuItem.Name = "setPrivateKeyToolStripMenuItem";
            this.setPrivateKeyToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
            this.setPrivateKeyToolStripMenuItem.Text = "Set ssh keys";
            this.setPrivateKeyToolStripMenuItem.Click += new System.EventHandler(this.setPrivateKeyToolStripMenuItem_Click);
            // 
            // removeSSHKeysToolStripMenuItem
            // 
            this.removeSSHKeysToolStripMenuItem.Name = "removeSSHKeysToolStripMenuItem";
            this.removeSSHKeysToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
            this.removeSSHKeysToolStripMenuItem.Text = "Remove SSH keys";
            this.removeSSHKeysToolStripMenuItem.Click += new System.EventHandler(this.removeSSHKeysToolStripMenuItem_Click);
            // 
            // generateKeyPairToolStripMenuItem
            // 
            this.generateKeyPairToolStripMenuItem.Name = "generateKeyPairToolStripMenuItem";
            this.generateKeyPairToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
            this.generateKeyPairToolStripMenuItem.Text = "Generate key pair";
            this.generateKeyPairToolStripMenuItem.Visible = false;
            // 
            // setPublicKeyToolStripMenuItem
            // 
            this.setPublicKeyToolStripMenuItem.Name = "setPublicKeyToolStripMenuItem";
            this.setPublicKeyToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
            this.setPublicKeyToolStripMenuItem.Text = "Set public key";
            this.setPublicKeyToolStripMenuItem.Visible = false;
            // 
            // exitToolStripMenuItem1
            // 
            this.exitToolStripMenuItem1.Name = "exitToolStripMenuItem1";
            this.exitToolStripMenuItem1.Size = new System.Drawing.Size(160, 22);
            this.exitToolStripMenuItem1.Text = "Exit";
            this.exitToolStripMenuItem1.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // serverToolStripMenuItem1
            // 
            this.serverToolStripMenuItem1.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.manageLocalIISToolStripMenuItem,
            this.addLocalTomcatToolStripMenuItem,
            this.addServerToolStripMenuItem});
            this.serverToolStripMenuItem1.Name = "serverToolStripMenuItem1";
            this.serverToolStripMenuItem1.Size = new System.Drawing.Size(51, 20);
            this.serverToolStripMenuItem1.Text = "Server";
            this.serverToolStripMenuItem1.DropDownOpening += new System.EventHandler(this.fileToolStripMenuItem_DropDownOpening);
            // 
            // manageLocalIISToolStripMenuItem
            // 
            this.manageLocalIISToolStripMenuItem.CheckOnClick = true;
            this.manageLocalIISToolStripMenuItem.Name = "manageLocalIISToolStripMenuItem";
            this.manageLocalIISToolStripMenuItem.Size = new System.Drawing.Size(164, 22);
            this.manageLocalIISToolStripMenuItem.Text = "Add local IIS";
            this.manageLocalIISToolStripMenuItem.Click += new System.EventHandler(this.manageLocalIISToolStripMenuItem_CheckedChanged);
            // 
            // addLocalTomcatToolStripMenuItem
            // 
            this.addLocalTomcatToolStripMenuItem.CheckOnClick = true;
            this.addLocalTomcatToolStripMenuItem.Name = "addLocalTomcatToolStripMenuItem";
            this.addLocalTomcatToolStripMenuItem.Size = new System.Drawing.Size(164, 22);
            this.addLocalTomcatToolStripMenuItem.Text = "Add local Tomcat";
            this.addLocalTomcatToolStripMenuItem.Click += new System.EventHandler(this.addLocalTomcatToolStripMenuItem_CheckedChanged);
            // 
            // addServerToolStripMenuItem
            // 
            this.addServerToolStripMenuItem.Name = "addServerToolStripMenuItem";
            this.addServerToolStripMenuItem.Size = new System.Drawing.Size(164, 22);
            this.addServerToolStripMenuItem.Text = "Add remote server";
            this.addServerToolStripMenuItem.Click += new System.EventHandler(this.addServerToolStripMenuItem_Click);
            // 
            // Service
            // 
            this.Service.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.installToolStripMenuItem,
            this.startToolStripMenuItem,
            this.stopToolStripMenuItem,
            this.uninstallToolStripMenuItem});
            this.Service.Name = "Service";
            this.Service.Size = new System.Drawing.Size(54, 20);
            this.Service.Text = "Service";
            this.Service.DropDownOpening += new System.EventHandler(this.Service_DropDownOpening);
            // 
            // installToolStripMenuItem
            // 
            this.installToolStripMenuItem.Name = "installToolStripMenuItem";
            this.installToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.installToolStripMenuItem.Text = "Install";
            this.installToolStripMenuItem.Click += new System.EventHandler(this.installToolStripMenuItem_Click);
            // 
            // startToolStripMenuItem
            // 
            this.startToolStripMenuItem.Enabled = false;
            this.startToolStripMenuItem.Name = "startToolStripMenuItem";
            this.startToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.startToolStripMenuItem.Text = "Start";
            this.startToolStripMenuItem.Click += new System.EventHandler(this.startToolStripMenuItem_Click);
            // 
            // stopToolStripMenuItem
            // 
            this.stopToolStripMenuItem.Enabled = false;
            this.stopToolStripMenuItem.Name = "stopToolStripMenuItem";
            this.stopToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.stopToolStripMenuItem.Text = "Stop";
            this.stopToolStripMenuItem.Click += new System.EventHandler(this.stopToolStripMenuItem_Click);
            // 
            // uninstallToolStripMenuItem
            // 
            this.uninstallToolStripMenuItem.Name = "uninstallToolStripMenuItem";
            this.uninstallToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.uninstallToolStripMenuItem.Text = "Uninstall";
            this.uninstallToolStripMenuItem.Click += new System.EventHandler(this.uninstallToolStripMenuItem_Click);
            // 
            // youShouldToSetSSHKeysToolStripMenuItem
            // 
            this.youShouldToSetSSHKeysToolStripMenuItem.ForeColor = System.Drawing.Color.Red;
            this.youShouldToSetSSHKeysToolStripMenuItem.Name = "youShouldToSetSSHKeysToolStripMenuItem";
            this.youShouldToSetSSHKeysToolStripMenuItem.Padding = new System.Windows.Forms.Padding(0, 0, 4, 0);
            this.youShouldToSetSSHKeysToolStripMenuItem.Size = new System.Drawing.Size(78, 20);
            this.youShouldToSetSSHKeysToolStripMenuItem.Text = "Set SSH keys";
            this.youShouldToSetSSHKeysToolStripMenuItem.Click += new System.EventHandler(this.setPrivateKeyToolStripMenuItem_Click);
            // 
            // tb_ass_num
            // 
            this.tb_ass_num.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.tb_ass_num.Enabled = false;
            this.tb_ass_num.Name = "tb_ass_num";
            this.tb_ass_num.Size = new System.Drawing.Size(100, 20);
            this.tb_ass_num.Text = "Connecting to S3...";
            this.tb_ass_num.Visible = false;
            // 
            // button1
            // 
            this.button1.BackColor = System.Drawing.Color.Transparent;
            this.button1.BackgroundImage = global::Agent_App.Properties.Resources.ButtonTrayAlone_normal;
            this.button1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.button1.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.button1.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(74)))), ((int)(((byte)(78)))), ((int)(((byte)(89)))));
            this.button1.FlatAppearance.BorderSize = 0;
            this.button1.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(74)))), ((int)(((byte)(78)))), ((int)(((byte)(89)))));
            this.button1.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(74)))), ((int)(((byte)(78)))), ((int)(((byte)(89)))));
            this.button1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button1.ImageIndex = 0;
            this.button1.Location = new System.Drawing.Point(265, -1);
            this.button1.Margin = new System.Windows.Forms.Padding(0);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(38, 22);
            this.button1.TabIndex = 54;
            this.button1.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.button1.UseVisualStyleBackColor = false;
            this.button1.Click += new System.EventHandler(this.minimizeToTray);
            this.button1.MouseLeave += new System.EventHandler(this.button1_MouseLeave);
            this.button1.MouseHover += new System.EventHandler(this.button1_MouseHover);
            // 
            // lb_status
            // 
            this.lb_status.BackColor = System.Drawing.Color.Transparent;
            this.lb_status.ForeColor = System.Drawing.Color.White;
            this.lb_status.Location = new System.Drawing.Point(4, 492);
            this.lb_status.Name = "lb_status";
            this.lb_status.Size = new System.Drawing.Size(342, 23);
            this.lb_status.TabIndex = 55;
            this.lb_status.Text = "Application mode";
            this.lb_status.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(348, 517);
            this.Controls.Add(this.lb_status);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.menuStrip1);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.bt_close);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "ElvaLia";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Shown += new System.EventHandler(this.Form1_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.dgv1)).EndInit();
            this.tray_icon_menu.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.lv_menu.ResumeLayout(false);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.DataGridView dgv1;
        private System.Windows.Forms.NotifyIcon tray_icon;
        private System.Windows.Forms.ContextMenuStrip tray_icon_menu;
        private System.Windows.Forms.ToolStripMenuItem showconsoleToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Button bt_close;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.DataGridViewTextBoxColumn Column4;
        private System.Windows.Forms.DataGridViewTextBoxColumn Column1;
        private System.Windows.Forms.DataGridViewTextBoxColumn Column2;
        private System.Windows.Forms.DataGridViewTextBoxColumn Column3;

        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem setPrivateKeyToolStripMenuItem;
        private System.Windows.Forms.ImageList imageList1;
        public System.Windows.Forms.ListView lv_servers;
        private System.Windows.Forms.ToolStripMenuItem setPublicKeyToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem generateKeyPairToolStripMenuItem;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem1;
        private System.Windows.Forms.ContextMenuStrip lv_menu;
        private System.Windows.Forms.ToolStripMenuItem removeFromListToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem youShouldToSetSSHKeysToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem removeSSHKeysToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem updateAgentToolStripMenuItem;
        public System.Windows.Forms.ToolStripTextBox tb_ass_num;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.ToolStripMenuItem serverToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem manageLocalIISToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem addLocalTomcatToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem addServerToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem Service;
        private System.Windows.Forms.ToolStripMenuItem installToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem startToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem stopToolStripMenuItem;
        private System.Windows.Forms.Label lb_status;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem serviceMode;
        private System.Windows.Forms.ToolStripMenuItem AppMode;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripMenuItem uninstallToolStripMenuItem;
    }
}
