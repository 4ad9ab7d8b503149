/*
 * Edits the settings file of a Windows synchronization service through a WinForms dialog. The
 * file's location comes from another INI file in the Windows directory. On load, SetDefaults reads
 * the file through the shared inireader field into the controls, using readSyncFrame and
 * readProxySetting in child mode. Saving runs validateData and then saveConf, which stops the
 * service, writes every key and starts the service again. The root checkbox turns the sync and
 * proxy controls on or off. AfsParentSsl rebuilds the read-only parent address that the Test
 * button posts to.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net;
using System.Text;
using System.ServiceProcess;
using RenlazaClassLibrary.Utils;
using RenlazaClassLibrary.Encryption;
using System.Text.RegularExpressions;
using System.Threading;

namespace AFSSyncController
{
	public class AFSSettings : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog;
		private System.Windows.Forms.CheckBox chkRootServer;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.ComboBox cmbSyncInterval;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.TextBox txtUpdateFile;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.TextBox txtParentServer;
		private System.Windows.Forms.Label label10;
		private System.Windows.Forms.TextBox txtParentServerPort;
		private System.Windows.Forms.Label label12;
		private System.Windows.Forms.CheckBox chkSyncNow;
		private System.Windows.Forms.TextBox txtProxyServer;
		private System.Windows.Forms.TextBox txtProxyPort;
		private System.Windows.Forms.TextBox txtProxyUser;
		private System.Windows.Forms.TextBox txtProxyPwd;
		private System.Windows.Forms.Label label14;
		private System.Windows.Forms.Label label15;
		private System.Windows.Forms.Label label16;
		private System.Windows.Forms.Label label17;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Panel panel2;
		private System.Windows.Forms.Label label19;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.ComboBox cmbRetries;
		/// <summary>
		/// Set by SetDefaults and read by readSyncFrame, readProxySetting and the root checkbox
		/// handler; saveConf opens its own reader on the same path instead.
		/// </summary>
		private IniReader inireader;
		/// <summary>
		/// Passed to Crypto both when decrypting the proxy password on load and when encrypting it
		/// on save, so the two sides must use the same value.
		/// </summary>
		private Crypto.SymmProvEnum spe;
		private System.Windows.Forms.CheckBox chkProxy;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox txtInPort;
		private System.Windows.Forms.TextBox txtOutPort;
		private System.Windows.Forms.Label label18;
		private System.Windows.Forms.Label lblParentVirtualDir;
		private System.Windows.Forms.TextBox txtAfsVirtualDir;
		private System.Windows.Forms.TextBox txtAfsParent;
		private System.Windows.Forms.Label lblAfsAddress;
		private System.Windows.Forms.Button btnTest;
		private System.Windows.Forms.Label lblOmitFileList;
		private System.Windows.Forms.ListBox lstIgnoreDir;
		private System.Windows.Forms.Button btnAdddir;
		private System.Windows.Forms.Button btnRemoveDir;
		private System.Windows.Forms.ToolTip ttAddDirectory;
		private System.Windows.Forms.ToolTip ttDeleteDirectory;
		private System.Windows.Forms.CheckBox chkSsl;
		private System.ComponentModel.IContainer components;

		public AFSSettings()
		{
			InitializeComponent();
		}
		
		/// <summary>
		/// Limpiar los recursos que se estén utilizando.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if (disposing)
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		
		#region Código generado por el Diseñador de Windows Forms
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AFSSettings));
			this.label2 = new System.Windows.Forms.Label();
			this.button1 = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
			this.chkRootServer = new System.Windows.Forms.CheckBox();
			this.label5 = new System.Windows.Forms.Label();
			this.cmbSyncInterval = new System.Windows.Forms.ComboBox();
			this.label7 = new System.Windows.Forms.Label();
			this.txtUpdateFile = new System.Windows.Forms.TextBox();
			this.label8 = new System.Windows.Forms.Label();
			this.txtParentServer = new System.Windows.Forms.TextBox();
			this.label10 = new System.Windows.Forms.Label();
			this.txtParentServerPort = new System.Windows.Forms.TextBox();
			this.label12 = new System.Windows.Forms.Label();
			this.chkSyncNow = new System.Windows.Forms.CheckBox();
			this.txtProxyServer = new System.Windows.Forms.TextBox();
			this.txtProxyPort = new System.Windows.Forms.TextBox();
			this.txtProxyUser = new System.Windows.Forms.TextBox();
			this.txtProxyPwd = new System.Windows.Forms.TextBox();
			this.label14 = new System.Windows.Forms.Label();
			this.label15 = new System.Windows.Forms.Label();
			this.label16 = new System.Windows.Forms.Label();
			this.label17 = new System.Windows.Forms.Label();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.panel1 = new System.Windows.Forms.Panel();
			this.btnAdddir = new System.Windows.Forms.Button();
			this.lstIgnoreDir = new System.Windows.Forms.ListBox();
			this.btnTest = new System.Windows.Forms.Button();
			this.lblAfsAddress = new System.Windows.Forms.Label();
			this.txtAfsParent = new System.Windows.Forms.TextBox();
			this.lblParentVirtualDir = new System.Windows.Forms.Label();
			this.txtAfsVirtualDir = new System.Windows.Forms.TextBox();
			this.cmbRetries = new System.Windows.Forms.ComboBox();
			this.label19 = new System.Windows.Forms.Label();
			this.panel2 = new System.Windows.Forms.Panel();
			this.label18 = new System.Windows.Forms.Label();
			this.txtOutPort = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.txtInPort = new System.Windows.Forms.TextBox();
			this.label6 = new System.Windows.Forms.Label();
			this.chkProxy = new System.Windows.Forms.CheckBox();
			this.lblOmitFileList = new System.Windows.Forms.Label();
			this.btnRemoveDir = new System.Windows.Forms.Button();
			this.ttAddDirectory = new System.Windows.Forms.ToolTip(this.components);
			this.ttDeleteDirectory = new System.Windows.Forms.ToolTip(this.components);
			this.chkSsl = new System.Windows.Forms.CheckBox();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(128, 32);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(56, 16);
			this.label2.TabIndex = 4;
			this.label2.Text = "Input port:";
			this.label2.Visible = false;
			// 
			// button1
			// 
			this.button1.BackColor = System.Drawing.SystemColors.Control;
			this.button1.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.button1.ForeColor = System.Drawing.SystemColors.ControlText;
			this.button1.Location = new System.Drawing.Point(424, 368);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(96, 24);
			this.button1.TabIndex = 6;
			this.button1.Text = "Close";
			this.button1.UseVisualStyleBackColor = false;
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// button2
			// 
			this.button2.BackColor = System.Drawing.SystemColors.Control;
			this.button2.ForeColor = System.Drawing.SystemColors.ControlText;
			this.button2.Location = new System.Drawing.Point(312, 368);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(96, 24);
			this.button2.TabIndex = 5;
			this.button2.Text = "Save Changes";
			this.button2.UseVisualStyleBackColor = false;
			this.button2.Click += new System.EventHandler(this.button2_Click);
			// 
			// chkRootServer
			// 
			this.chkRootServer.Checked = true;
			this.chkRootServer.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkRootServer.Location = new System.Drawing.Point(288, 32);
			this.chkRootServer.Name = "chkRootServer";
			this.chkRootServer.Size = new System.Drawing.Size(104, 16);
			this.chkRootServer.TabIndex = 8;
			this.chkRootServer.Text = "Root server";
			this.chkRootServer.CheckedChanged += new System.EventHandler(this.chkRootServer_CheckedChanged);
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(288, 86);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(168, 16);
			this.label5.TabIndex = 10;
			this.label5.Text = "Synchronization interval (Hours)";
			// 
			// cmbSyncInterval
			// 
			this.cmbSyncInterval.Enabled = false;
			this.cmbSyncInterval.Items.AddRange(new object[] {
			"1",
			"2",
			"3",
			"4",
			"5",
			"6",
			"7",
			"8",
			"9",
			"10",
			"11",
			"12",
			"13",
			"14",
			"15",
			"16",
			"17",
			"18",
			"19",
			"20",
			"21",
			"23",
			"24",
			"36",
			"48",
			"72",
			"108",
			"144",
			"192",
			"360",
			"720"});
			this.cmbSyncInterval.Location = new System.Drawing.Point(464, 86);
			this.cmbSyncInterval.Name = "cmbSyncInterval";
			this.cmbSyncInterval.Size = new System.Drawing.Size(40, 21);
			this.cmbSyncInterval.TabIndex = 12;
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(288, 150);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(80, 16);
			this.label7.TabIndex = 13;
			this.label7.Text = "Update file";
			// 
			// txtUpdateFile
			// 
			this.txtUpdateFile.Enabled = false;
			this.txtUpdateFile.Location = new System.Drawing.Point(384, 150);
			this.txtUpdateFile.Name = "txtUpdateFile";
			this.txtUpdateFile.Size = new System.Drawing.Size(144, 20);
			this.txtUpdateFile.TabIndex = 14;
			this.txtUpdateFile.Text = "agmcon.txt";
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(288, 206);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(112, 16);
			this.label8.TabIndex = 15;
			this.label8.Text = "Parent server name";
			// 
			// txtParentServer
			// 
			this.txtParentServer.Enabled = false;
			this.txtParentServer.Location = new System.Drawing.Point(288, 222);
			this.txtParentServer.Name = "txtParentServer";
			this.txtParentServer.Size = new System.Drawing.Size(240, 20);
			this.txtParentServer.TabIndex = 17;
			this.txtParentServer.TextChanged += new System.EventHandler(this.txtParentServer_TextChanged);
			// 
			// label10
			// 
			this.label10.Location = new System.Drawing.Point(288, 182);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(112, 23);
			this.label10.TabIndex = 18;
			this.label10.Text = "Parent server port";
			// 
			// txtParentServerPort
			// 
			this.txtParentServerPort.Enabled = false;
			this.txtParentServerPort.Location = new System.Drawing.Point(400, 182);
			this.txtParentServerPort.Name = "txtParentServerPort";
			this.txtParentServerPort.Size = new System.Drawing.Size(48, 20);
			this.txtParentServerPort.TabIndex = 19;
			this.txtParentServerPort.TextChanged += new System.EventHandler(this.txtParentServer_TextChanged);
			// 
			// label12
			// 
			this.label12.Location = new System.Drawing.Point(288, 118);
			this.label12.Name = "label12";
			this.label12.Size = new System.Drawing.Size(96, 23);
			this.label12.TabIndex = 22;
			this.label12.Text = "Sync retries";
			// 
			// chkSyncNow
			// 
			this.chkSyncNow.Checked = true;
			this.chkSyncNow.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkSyncNow.Enabled = false;
			this.chkSyncNow.Location = new System.Drawing.Point(288, 48);
			this.chkSyncNow.Name = "chkSyncNow";
			this.chkSyncNow.Size = new System.Drawing.Size(112, 16);
			this.chkSyncNow.TabIndex = 24;
			this.chkSyncNow.Text = "Synchronize Now";
			// 
			// txtProxyServer
			// 
			this.txtProxyServer.Enabled = false;
			this.txtProxyServer.Location = new System.Drawing.Point(152, 136);
			this.txtProxyServer.Name = "txtProxyServer";
			this.txtProxyServer.Size = new System.Drawing.Size(100, 20);
			this.txtProxyServer.TabIndex = 26;
			// 
			// txtProxyPort
			// 
			this.txtProxyPort.Enabled = false;
			this.txtProxyPort.Location = new System.Drawing.Point(152, 160);
			this.txtProxyPort.Name = "txtProxyPort";
			this.txtProxyPort.Size = new System.Drawing.Size(100, 20);
			this.txtProxyPort.TabIndex = 27;
			// 
			// txtProxyUser
			// 
			this.txtProxyUser.Enabled = false;
			this.txtProxyUser.Location = new System.Drawing.Point(152, 184);
			this.txtProxyUser.Name = "txtProxyUser";
			this.txtProxyUser.Size = new System.Drawing.Size(100, 20);
			this.txtProxyUser.TabIndex = 28;
			// 
			// txtProxyPwd
			// 
			this.txtProxyPwd.Enabled = false;
			this.txtProxyPwd.Location = new System.Drawing.Point(152, 208);
			this.txtProxyPwd.Name = "txtProxyPwd";
			this.txtProxyPwd.PasswordChar = '*';
			this.txtProxyPwd.Size = new System.Drawing.Size(100, 20);
			this.txtProxyPwd.TabIndex = 29;
			// 
			// label14
			// 
			this.label14.Location = new System.Drawing.Point(24, 128);
			this.label14.Name = "label14";
			this.label14.Size = new System.Drawing.Size(100, 16);
			this.label14.TabIndex = 30;
			this.label14.Text = "Proxy Server";
			// 
			// label15
			// 
			this.label15.Location = new System.Drawing.Point(24, 176);
			this.label15.Name = "label15";
			this.label15.Size = new System.Drawing.Size(100, 16);
			this.label15.TabIndex = 31;
			this.label15.Text = "Proxy Username";
			// 
			// label16
			// 
			this.label16.Location = new System.Drawing.Point(24, 200);
			this.label16.Name = "label16";
			this.label16.Size = new System.Drawing.Size(100, 16);
			this.label16.TabIndex = 32;
			this.label16.Text = "Proxy Password";
			// 
			// label17
			// 
			this.label17.Location = new System.Drawing.Point(24, 152);
			this.label17.Name = "label17";
			this.label17.Size = new System.Drawing.Size(100, 16);
			this.label17.TabIndex = 33;
			this.label17.Text = "Proxy Port";
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = (System.Drawing.Image)(resources.GetObject("pictureBox1.Image"));
			this.pictureBox1.Location = new System.Drawing.Point(0, 0);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(552, 72);
			this.pictureBox1.TabIndex = 34;
			this.pictureBox1.TabStop = false;
			// 
			// panel1
			// 
			this.panel1.BackColor = System.Drawing.Color.White;
			this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.panel1.Controls.Add(this.chkSsl);
			this.panel1.Controls.Add(this.btnAdddir);
			this.panel1.Controls.Add(this.lstIgnoreDir);
			this.panel1.Controls.Add(this.btnTest);
			this.panel1.Controls.Add(this.lblAfsAddress);
			this.panel1.Controls.Add(this.txtAfsParent);
			this.panel1.Controls.Add(this.lblParentVirtualDir);
			this.panel1.Controls.Add(this.txtAfsVirtualDir);
			this.panel1.Controls.Add(this.cmbRetries);
			this.panel1.Controls.Add(this.label19);
			this.panel1.Controls.Add(this.panel2);
			this.panel1.Controls.Add(this.label18);
			this.panel1.Controls.Add(this.txtOutPort);
			this.panel1.Controls.Add(this.label2);
			this.panel1.Controls.Add(this.label3);
			this.panel1.Controls.Add(this.txtInPort);
			this.panel1.Controls.Add(this.chkRootServer);
			this.panel1.Controls.Add(this.chkSyncNow);
			this.panel1.Controls.Add(this.label5);
			this.panel1.Controls.Add(this.cmbSyncInterval);
			this.panel1.Controls.Add(this.label12);
			this.panel1.Controls.Add(this.label7);
			this.panel1.Controls.Add(this.txtUpdateFile);
			this.panel1.Controls.Add(this.label8);
			this.panel1.Controls.Add(this.txtParentServer);
			this.panel1.Controls.Add(this.label10);
			this.panel1.Controls.Add(this.txtParentServerPort);
			this.panel1.Controls.Add(this.button1);
			this.panel1.Controls.Add(this.button2);
			this.panel1.Controls.Add(this.txtProxyUser);
			this.panel1.Controls.Add(this.txtProxyPort);
			this.panel1.Controls.Add(this.txtProxyServer);
			this.panel1.Controls.Add(this.label6);
			this.panel1.Controls.Add(this.chkProxy);
			this.panel1.Controls.Add(this.label17);
			this.panel1.Controls.Add(this.label16);
			this.panel1.Controls.Add(this.label15);
			this.panel1.Controls.Add(this.label14);
			this.panel1.Controls.Add(this.txtProxyPwd);
			this.panel1.Controls.Add(this.lblOmitFileList);
			this.panel1.Controls.Add(this.btnRemoveDir);
			this.panel1.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
			this.panel1.Location = new System.Drawing.Point(8, 72);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(544, 408);
			this.panel1.TabIndex = 35;
			// 
			// btnAdddir
			// 
			this.btnAdddir.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.btnAdddir.Image = ((System.Drawing.Image)(resources.GetObject("btnAdddir.Image")));
			this.btnAdddir.Location = new System.Drawing.Point(155, 248);
			this.btnAdddir.Name = "btnAdddir";
			this.btnAdddir.Size = new System.Drawing.Size(10, 10);
			this.btnAdddir.TabIndex = 42;
			this.btnAdddir.Tag = "";
			this.btnAdddir.Click += new System.EventHandler(this.btnAdddir_Click);
			// 
			// lstIgnoreDir
			// 
			this.lstIgnoreDir.Location = new System.Drawing.Point(8, 264);
			this.lstIgnoreDir.Name = "lstIgnoreDir";
			this.lstIgnoreDir.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
			this.lstIgnoreDir.Size = new System.Drawing.Size(240, 108);
			this.lstIgnoreDir.TabIndex = 41;
			// 
			// btnTest
			// 
			this.btnTest.BackColor = System.Drawing.SystemColors.Control;
			this.btnTest.ForeColor = System.Drawing.SystemColors.ControlText;
			this.btnTest.Image = ((System.Drawing.Image)(resources.GetObject("btnTest.Image")));
			this.btnTest.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.btnTest.Location = new System.Drawing.Point(448, 326);
			this.btnTest.Name = "btnTest";
			this.btnTest.Size = new System.Drawing.Size(72, 24);
			this.btnTest.TabIndex = 40;
			this.btnTest.Text = "    Test";
			this.btnTest.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.btnTest.UseVisualStyleBackColor = false;
			this.btnTest.Click += new System.EventHandler(this.btnTest_Click);
			// 
			// lblAfsAddress
			// 
			this.lblAfsAddress.Location = new System.Drawing.Point(288, 286);
			this.lblAfsAddress.Name = "lblAfsAddress";
			this.lblAfsAddress.Size = new System.Drawing.Size(176, 16);
			this.lblAfsAddress.TabIndex = 39;
			this.lblAfsAddress.Text = "Afs parent address";
			// 
			// txtAfsParent
			// 
			this.txtAfsParent.Enabled = false;
			this.txtAfsParent.Location = new System.Drawing.Point(288, 302);
			this.txtAfsParent.Name = "txtAfsParent";
			this.txtAfsParent.ReadOnly = true;
			this.txtAfsParent.Size = new System.Drawing.Size(240, 20);
			this.txtAfsParent.TabIndex = 38;
			// 
			// lblParentVirtualDir
			// 
			this.lblParentVirtualDir.Location = new System.Drawing.Point(288, 246);
			this.lblParentVirtualDir.Name = "lblParentVirtualDir";
			this.lblParentVirtualDir.Size = new System.Drawing.Size(176, 16);
			this.lblParentVirtualDir.TabIndex = 36;
			this.lblParentVirtualDir.Text = "Parent afs virtual directory";
			// 
			// txtAfsVirtualDir
			// 
			this.txtAfsVirtualDir.Enabled = false;
			this.txtAfsVirtualDir.Location = new System.Drawing.Point(288, 262);
			this.txtAfsVirtualDir.Name = "txtAfsVirtualDir";
			this.txtAfsVirtualDir.Size = new System.Drawing.Size(240, 20);
			this.txtAfsVirtualDir.TabIndex = 37;
			this.txtAfsVirtualDir.TextChanged += new System.EventHandler(this.txtParentServer_TextChanged);
			// 
			// cmbRetries
			// 
			this.cmbRetries.Enabled = false;
			this.cmbRetries.Items.AddRange(new object[] {
			"1",
			"2",
			"3",
			"4",
			"5"});
			this.cmbRetries.Location = new System.Drawing.Point(464, 118);
			this.cmbRetries.Name = "cmbRetries";
			this.cmbRetries.Size = new System.Drawing.Size(40, 21);
			this.cmbRetries.TabIndex = 25;
			// 
			// label19
			// 
			this.label19.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Underline))), System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label19.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
			this.label19.Location = new System.Drawing.Point(280, 8);
			this.label19.Name = "label19";
			this.label19.Size = new System.Drawing.Size(136, 16);
			this.label19.TabIndex = 10;
			this.label19.Text = "Sync Configuration";
			// 
			// panel2
			// 
			this.panel2.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.panel2.Location = new System.Drawing.Point(264, 16);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(8, 352);
			this.panel2.TabIndex = 9;
			// 
			// label18
			// 
			this.label18.BackColor = System.Drawing.Color.White;
			this.label18.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Underline))), System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label18.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
			this.label18.Location = new System.Drawing.Point(8, 8);
			this.label18.Name = "label18";
			this.label18.Size = new System.Drawing.Size(136, 16);
			this.label18.TabIndex = 8;
			this.label18.Text = "AFS Configuration";
			// 
			// txtOutPort
			// 
			this.txtOutPort.Location = new System.Drawing.Point(80, 32);
			this.txtOutPort.MaxLength = 5;
			this.txtOutPort.Name = "txtOutPort";
			this.txtOutPort.Size = new System.Drawing.Size(40, 20);
			this.txtOutPort.TabIndex = 3;
			// 
			// label3
			// 
			this.label3.BackColor = System.Drawing.Color.White;
			this.label3.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
			this.label3.Location = new System.Drawing.Point(16, 32);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(64, 16);
			this.label3.TabIndex = 3;
			this.label3.Text = "Output port:";
			// 
			// txtInPort
			// 
			this.txtInPort.Location = new System.Drawing.Point(184, 32);
			this.txtInPort.MaxLength = 5;
			this.txtInPort.Name = "txtInPort";
			this.txtInPort.Size = new System.Drawing.Size(40, 20);
			this.txtInPort.TabIndex = 4;
			this.txtInPort.Visible = false;
			// 
			// label6
			// 
			this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Underline))), System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label6.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
			this.label6.Location = new System.Drawing.Point(16, 80);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(120, 16);
			this.label6.TabIndex = 28;
			this.label6.Text = "Proxy Configuration";
			// 
			// chkProxy
			// 
			this.chkProxy.Enabled = false;
			this.chkProxy.Location = new System.Drawing.Point(24, 104);
			this.chkProxy.Name = "chkProxy";
			this.chkProxy.Size = new System.Drawing.Size(112, 16);
			this.chkProxy.TabIndex = 35;
			this.chkProxy.Text = "Proxy";
			this.chkProxy.CheckedChanged += new System.EventHandler(this.chkProxy_CheckedChanged);
			// 
			// lblOmitFileList
			// 
			this.lblOmitFileList.BackColor = System.Drawing.Color.White;
			this.lblOmitFileList.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Underline))), System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblOmitFileList.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
			this.lblOmitFileList.Location = new System.Drawing.Point(8, 248);
			this.lblOmitFileList.Name = "lblOmitFileList";
			this.lblOmitFileList.Size = new System.Drawing.Size(136, 16);
			this.lblOmitFileList.TabIndex = 8;
			this.lblOmitFileList.Text = "Ignored directories";
			// 
			// btnRemoveDir
			// 
			this.btnRemoveDir.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.btnRemoveDir.Image = ((System.Drawing.Image)(resources.GetObject("btnRemoveDir.Image")));
			this.btnRemoveDir.Location = new System.Drawing.Point(176, 248);
			this.btnRemoveDir.Name = "btnRemoveDir";
			this.btnRemoveDir.Size = new System.Drawing.Size(10, 10);
			this.btnRemoveDir.TabIndex = 42;
			this.btnRemoveDir.Text = "-";
			this.btnRemoveDir.Click += new System.EventHandler(this.btnRemoveDir_Click);
			// 
			// chkSsl
			// 
			this.chkSsl.Checked = true;
			this.chkSsl.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkSsl.Enabled = false;
			this.chkSsl.Location = new System.Drawing.Point(288, 64);
			this.chkSsl.Name = "chkSsl";
			this.chkSsl.Size = new System.Drawing.Size(112, 16);
			this.chkSsl.TabIndex = 43;
			this.chkSsl.Text = "SSL";
			this.chkSsl.CheckedChanged += new System.EventHandler(this.chkSsl_CheckedChanged);
			// 
			// AFSSettings
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.White;
			this.ClientSize = new System.Drawing.Size(554, 488);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.pictureBox1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "AFSSettings";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "AFS Settings";
			this.Load += new System.EventHandler(this.AFSSettings_Load);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.panel1.ResumeLayout(false);
			this.panel1.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion

		private void AFSSettings_Load(object sender, System.EventArgs e)
		{

			// All control values come from the file at load time; the designer values are only
			// what shows before this runs.
			this.SetDefaults();
		}

		/// <summary>
		/// Also called after a failed save, so it reloads the file and replaces whatever the user
		/// had typed.
		/// </summary>
		private void SetDefaults( )
		{
			string pName = Dns.GetHostName();
			IPHostEntry hostInfo = Dns.GetHostByName(pName);
			
			// For example, when GetAFSPublicationPath falls back to its default, this is
			// C:\Inetpub\wwwroot\AFS\bin\SyncService.conf.
			string configPath = this.GetAFSPublicationPath() +  @"\bin\SyncService.conf";
			inireader = new IniReader(configPath);
			txtInPort.Text=inireader.ReadValue("AFSNET","inPort","").Trim();
			txtOutPort.Text=inireader.ReadValue("AFSNET","outPort","").Trim();

			// Cleared first so root mode shows SSL and Proxy unchecked. In child mode readSyncFrame
			// sets SSL from the parent URL, and Proxy is checked below when a proxy host is set.
			chkSsl.Checked = false;
			chkProxy.Checked = false;
			// A missing key counts as root. The test ignores case, so "True" also means root,
			// while any other text, including an empty value, means child mode.
			bool root = inireader.ReadValue("SYNC", "root", "true").Trim().ToUpper().Equals("TRUE");
			// Read before the branch so the ignored-directory list is filled in both root and
			// child mode.
			this.readIgnoreList(this.inireader);
			if(!root)
			{
				// The designer starts this box checked, so clearing it fires
				// chkRootServer_CheckedChanged, which already enables and reads the sync frame
				// once before the explicit call below.
				this.chkRootServer.Checked = false;
				// As in chkRootServer_CheckedChanged, a value readSyncFrame cannot parse leaves the
				// frame enabled with the fields filled before it.
				try
				{
					this.readSyncFrame();
				}
				catch(Exception)
				{

				}
				string proxyServer = inireader.ReadValue("PROXY", "proxyServer", "").Trim();
				// Needs more than three characters, so the placeholder "no" that saveConf writes
				// when the proxy is off leaves the box unchecked on the next load.
				if(proxyServer.Trim().Length > 3)
				{
					// This fires chkProxy_CheckedChanged, which enables the proxy text boxes
					// before readProxySetting fills them.
					chkProxy.Checked = true;
					readProxySetting();
				}
			}
			else
			{
				// If the box is already checked this fires no event, so the frames are disabled
				// explicitly below.
				this.chkRootServer.Checked = true;
				this.disableSyncFrame();
				this.disableProxyFrame();
			}
			ttAddDirectory.SetToolTip(this.btnAdddir, "Add a directory to the list"); 
			ttDeleteDirectory.SetToolTip(this.btnRemoveDir, "Remove the selected directories from the list"); 
		}

		/// <summary>
		/// Fills the sync controls from the SYNC section. int.Parse throws on non-numeric text, and
		/// indexing [0] throws when a regex finds no match. Both callers swallow these, so controls
		/// set before the failing step keep their new values.
		/// </summary>
		private void readSyncFrame()
		{
			this.enableSyncFrame();
			bool syncNow = inireader.ReadValue("SYNC", "syncNow", "false").Trim().ToUpper().Equals("TRUE");
			this.chkSyncNow.Checked = syncNow;
			// Parsing and reformatting normalizes the value: " 08" becomes "8". The combo boxes
			// accept free text, so a value outside their item list still shows.
			int synInterval = int.Parse(inireader.ReadValue("SYNC", "syncInterval", "8").Trim());
			this.cmbSyncInterval.Text = synInterval.ToString();
			int retries = int.Parse(inireader.ReadValue("SYNC", "retries", "3").Trim());
			this.cmbRetries.Text = retries.ToString();
			string agmconFile = inireader.ReadValue("SYNC", "agmconFile", "agmcon.txt").Trim();
			this.txtUpdateFile.Text = agmconFile;

			//Url parent
			Regex regex = new Regex("([h]|[H])([t]|[T])([t]|[T])([p]|[P])([s]|[S]?)([:][/][/])+(\\w*[.]*[_]*[-]*)*");
			string parentServer = inireader.ReadValue("SYNC", "parent", "").Trim();
			if(parentServer.Contains("https://"))
			{
				this.chkSsl.Checked = true;
				parentServer = regex.Matches(parentServer)[0].Value.Substring(8);
			}
			else
			{
				this.chkSsl.Checked = false;
				parentServer = regex.Matches(parentServer)[0].Value.Substring(7);
			}
			this.txtParentServer.Text = parentServer;
			
			//Parent port
			regex = new Regex("[:]\\d+");
			parentServer = inireader.ReadValue("SYNC", "parent", "").Trim();
			parentServer = regex.Matches(parentServer)[0].Value.Substring(1);
			this.txtParentServerPort.Text = parentServer;

			string parentVirtualDir = inireader.ReadValue("SYNC", "parentVirtualDir", "afs").Trim();
			this.txtAfsVirtualDir.Text = parentVirtualDir;
			string filesToSync = inireader.ReadValue("SYNC", "filesToSync", "").Trim();
			regex = new Regex("(\\w+[_]*[-]*[.]*[/]*)+");
			MatchCollection mcFilesToSync = regex.Matches(filesToSync);
		}

		/// <summary>
		/// Reads the PROXY section. A proxyPort that isn't numeric throws here, and SetDefaults
		/// doesn't catch that.
		/// </summary>
		private void readProxySetting()
		{
			this.enableProxyFrame();
			string proxyServer = inireader.ReadValue("PROXY", "proxyServer", "").Trim();
			this.txtProxyServer.Text = proxyServer;
			int proxyPort = int.Parse(inireader.ReadValue("PROXY", "proxyPort", "8080").Trim());
			this.txtProxyPort.Text = proxyPort.ToString();
			string proxyUser = inireader.ReadValue("PROXY", "proxyUser", "").Trim();
			this.txtProxyUser.Text = proxyUser;
			Crypto crypto = new Crypto(spe);
			// The stored password is encrypted and is turned back into plain text for the masked
			// box.
			string proxyPassword = crypto.Decrypting(inireader.ReadValue("PROXY", "proxyPassword", "").Trim());
			this.txtProxyPwd.Text = proxyPassword;
		}

		/// <summary>
		/// Also enables chkProxy and the Test button, but not the proxy text boxes. Those follow
		/// chkProxy through its own handler.
		/// </summary>
		private void enableSyncFrame()
		{
			this.chkSyncNow.Enabled = true;
			this.chkSsl.Enabled = true;
			this.cmbSyncInterval.Enabled = true;
			this.cmbRetries.Enabled = true;
			this.txtUpdateFile.Enabled = true;
			this.txtParentServer.Enabled = true;
			this.txtParentServerPort.Enabled = true;
			this.chkProxy.Enabled = true;
			this.txtAfsVirtualDir.Enabled = true;
			this.btnTest.Enabled = true;
		}

		/// <summary>
		/// Only the Enabled state changes; the values in the controls stay as they were.
		/// </summary>
		private void disableSyncFrame()
		{
			this.chkSyncNow.Enabled = false;
			this.chkSsl.Enabled = false;
			this.cmbSyncInterval.Enabled = false;
			this.cmbRetries.Enabled = false;
			this.txtUpdateFile.Enabled = false;
			this.txtParentServer.Enabled = false;
			this.txtParentServerPort.Enabled = false;
			this.chkProxy.Enabled = false;
			this.txtAfsVirtualDir.Enabled = false;
			this.btnTest.Enabled = false;
		}

		private void enableProxyFrame()
		{
			this.txtProxyServer.Enabled = true;
			this.txtProxyPort.Enabled = true;
			this.txtProxyUser.Enabled = true;
			this.txtProxyPwd.Enabled = true;
		}

		private void disableProxyFrame()
		{
			this.txtProxyServer.Enabled = false;
			this.txtProxyPort.Enabled = false;
			this.txtProxyUser.Enabled = false;
			this.txtProxyPwd.Enabled = false;
		}

		/// <summary>
		/// The form closes only after validation passes and saveConf returns without throwing. Any
		/// exception, including one from the service controller, reloads the file into the form.
		/// </summary>
		private void button2_Click(object sender, System.EventArgs e)
		{
			try
			{
				if(this.validateData())
				{
					this.saveConf(false);
					this.Close();
				}
			}
			catch(Exception exc)
			{
				MessageBox.Show("Could not update AFS, Last good known settings will be applied. " + exc.Message);
				this.SetDefaults();
			}
		}

		/// <summary>
		/// Each block checks only that the text parses with int.Parse. The first failure shows its
		/// message and returns false, so later fields aren't checked. In root mode every check is
		/// skipped and the method returns true.
		/// </summary>
		private bool validateData()
		{
			try
			{
				if(!this.chkRootServer.Checked)
				{
					int.Parse(this.txtOutPort.Text.Trim());
				}
			}
			catch
			{
				MessageBox.Show("Output port is not valid");
				return false;
			}
			try
			{
				if(!this.chkRootServer.Checked)
				{
					int.Parse(this.cmbSyncInterval.Text.Trim());
				}
			}
			catch
			{
				MessageBox.Show("Synchronization interval is not valid");
				return false;
			}
			try
			{
				if(!this.chkRootServer.Checked)
				{
					int.Parse(this.cmbRetries.Text.Trim());
				}
			}
			catch
			{
				MessageBox.Show("Synchronization retries is not valid");
				return false;
			}
			try
			{
				if(!this.chkRootServer.Checked)
				{
					int.Parse(this.txtParentServerPort.Text.Trim());
				}
			}
			catch
			{
				MessageBox.Show("Parent server port is not valid");
				return false;
			}
			try
			{
				if(!this.chkRootServer.Checked && this.chkProxy.Checked)
				{
					int.Parse(this.txtProxyPort.Text.Trim());
				}
			}
			catch
			{
				MessageBox.Show("Proxy server port is not valid");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Stops the service, writes the keys and restarts the service. lastGoodKnown only
		/// suppresses the success message; button2_Click passes false.
		/// </summary>
		private void saveConf(bool lastGoodKnown)
		{
			// Reading CanStop or Status throws InvalidOperationException if no service has this
			// name, and the caller's catch reports that.
			ServiceController ctl = new ServiceController("Renlaza File Server Synchronization Service");
			if(ctl.CanStop && ctl.Status != ServiceControllerStatus.Stopped && ctl.Status != ServiceControllerStatus.StopPending)
			{
				ctl.Stop();
			}
			// Polls once a second for up to 30 tries, about 30 seconds. After that the file is
			// written even if the service has not reached Stopped.
			int times = 0;
			do
			{
				ctl.Refresh();
				System.Threading.Thread.Sleep((int)TimeSpan.FromSeconds(1).TotalMilliseconds);
				times++;
			} while(ctl.Status != ServiceControllerStatus.Stopped && times < 30);

			string configPath = this.GetAFSPublicationPath() + @"\bin\SyncService.conf";
			IniReader inireader = new IniReader(configPath);
			inireader.WriteValue("AFSNET","outPort",this.txtOutPort.Text.Trim());
			// inPort comes from the hidden txtInPort box, so the value loaded from the file is written
			// back unchanged.
			inireader.WriteValue("AFSNET","inPort",this.txtInPort.Text.Trim());
			if(!this.chkRootServer.Checked)
			{
				inireader.WriteValue("SYNC", "root", "false");
				inireader.WriteValue("SYNC", "syncNow",this.chkSyncNow.Checked.ToString());
				inireader.WriteValue("SYNC", "syncInterval",this.cmbSyncInterval.Text.Trim());
				inireader.WriteValue("SYNC", "parent",(this.chkSsl.Checked ? "https://" : "http://") + this.txtParentServer.Text.Trim() + ":" + this.txtParentServerPort.Text.Trim());
				inireader.WriteValue("SYNC", "retries",this.cmbRetries.Text.Trim());
				inireader.WriteValue("SYNC", "agmconFile",this.txtUpdateFile.Text.Trim());
				inireader.WriteValue("SYNC", "parentVirtualDir",this.txtAfsVirtualDir.Text.Trim());
				
				if(this.chkProxy.Checked)
				{           
					Crypto crE = new Crypto(spe);
					inireader.WriteValue("PROXY", "proxyServer",this.txtProxyServer.Text.Trim());
					inireader.WriteValue("PROXY", "proxyPort",this.txtProxyPort.Text.Trim());
					inireader.WriteValue("PROXY", "proxyUser",this.txtProxyUser.Text.Trim());
					inireader.WriteValue("PROXY", "proxyPassword", crE.Encrypting(this.txtProxyPwd.Text));
				}
				else
				{
					Crypto crE = new Crypto(spe);
					inireader.WriteValue("PROXY", "proxyServer", "no");
					inireader.WriteValue("PROXY", "proxyPort","8080");
					inireader.WriteValue("PROXY", "proxyUser","user");
					inireader.WriteValue("PROXY", "proxyPassword", crE.Encrypting(""));
				}
			}
			else
			{

				// Root mode overwrites the sync keys with fixed values. filesToSync is written
				// only here, and parentVirtualDir keeps whatever value the file already had.
				inireader.WriteValue("SYNC", "root", "true");
				inireader.WriteValue("SYNC", "syncNow","false");
				inireader.WriteValue("SYNC", "syncInterval","8");
				inireader.WriteValue("SYNC", "parent","http://server:80");
				string files="AgentSetup/agmcon.txt;AgentSetup/AAMSetup.exe;AgentSetup/Rules.rls";
				inireader.WriteValue("SYNC", "filesToSync",files);
				inireader.WriteValue("SYNC", "retries","3");
				inireader.WriteValue("SYNC", "agmconFile","agmcon.txt");
				Crypto crE = new Crypto(spe);
				inireader.WriteValue("PROXY", "proxyServer","no");
				inireader.WriteValue("PROXY", "proxyPort","8080");
				inireader.WriteValue("PROXY", "proxyUser","user");
				inireader.WriteValue("PROXY", "proxyPassword", crE.Encrypting(""));
			}
			// Written in both modes, for example "\logs;\temp;". readIgnoreList strips the
			// trailing semicolon.
			inireader.WriteValue("SYNC", "ignoreDir", this.getIgnoreList());
			ctl.Refresh();
			// The status is read again because the stop loop may have ended on a timeout.
			if(ctl.Status != ServiceControllerStatus.Running && ctl.Status != ServiceControllerStatus.StartPending)
			{
				ctl.Start();
			}
			if(!lastGoodKnown)
			{
				MessageBox.Show("Configuration Applied Successfully");
			}
		}

		private void button1_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void button3_Click(object sender, System.EventArgs e)
		{
			
		}

		/// <summary>
		/// Unchecking reloads the sync values from the file as it was loaded, not from earlier
		/// edits. The proxy text boxes are left alone in that case and follow chkProxy.
		/// </summary>
		private void chkRootServer_CheckedChanged(object sender, System.EventArgs e)
		{
			if(this.chkRootServer.Checked)
			{
				this.disableProxyFrame();
				this.disableSyncFrame();
			}
			else
			{
				this.enableSyncFrame();
				try
				{
					this.readSyncFrame();
				}
				catch(Exception)
				{

				}
				
			}
		}

		private void chkProxy_CheckedChanged(object sender, System.EventArgs e)
		{
			if(this.chkProxy.Checked)
			{
				this.enableProxyFrame();
			}
			else
			{
				this.disableProxyFrame();
			}
		}

		private void btnPlus_Click(object sender, System.EventArgs e)
		{
		}

		private void btnMinus_Click(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// Shared by the parent server, port and virtual directory boxes, so editing any of them
		/// refreshes the address preview.
		/// </summary>
		private void txtParentServer_TextChanged(object sender, System.EventArgs e)
		{
			this.AfsParentSsl();
		}

		private void btnTest_Click(object sender, System.EventArgs e)
		{
			try
			{
				string url = this.txtAfsParent.Text ;
				HttpPost(url + "/_AS.aspx", "");
				MessageBox.Show("Successful connection.");
			}
			catch(Exception exc)
			{
				MessageBox.Show("Couldn´t find AFS Parent server.\nReason: " + exc.Message);
			}
		}

		/// <summary>
		/// The body is ASCII-encoded and its length is set before the request stream opens. Returns
		/// the trimmed response text, or null when no response object comes back.
		/// </summary>
		private string HttpPost(string URI, string Parameters)
		{
			string srcString;
			WebRequest myWebRequest = WebRequest.Create(URI);
			myWebRequest.ContentType = "application/x-www-form-urlencoded";
			myWebRequest.Method = "POST";
			//We HttpPost the Params
			byte[] bytesParam = System.Text.Encoding.ASCII.GetBytes(Parameters);
			myWebRequest.ContentLength = bytesParam.Length;
			System.IO.Stream osParam = myWebRequest.GetRequestStream();
			osParam.Write(bytesParam,0,bytesParam.Length);
			osParam.Close();
			//We read the response from the server and store in srcString
			WebResponse webResp = myWebRequest.GetResponse();
			if(webResp == null)
			{
				return null;
			}
			System.IO.StreamReader srResponse = new System.IO.StreamReader(webResp.GetResponseStream());
			srcString = srResponse.ReadToEnd().Trim();
			srResponse.Close();
			webResp.Close();
			return srcString;
		}

		private void btnRemoveDir_Click(object sender, System.EventArgs e)
		{
			// Selected items are copied first, because removing them while enumerating
			// SelectedItems would change the collection being looped over.
			ArrayList objects = new ArrayList();
			if(this.lstIgnoreDir.Items.Count > 0 && this.lstIgnoreDir.SelectedItems.Count > 0)
			{
				
				foreach(object obj in this.lstIgnoreDir.SelectedItems)
				{
					objects.Add(obj);
				}

				foreach(object obj in objects)
				{
					this.lstIgnoreDir.Items.Remove(obj);
				}
			}
		}

		/// <summary>
		/// Reads AFSPath from aamsettings.ini in the Windows directory. If the key is missing it
		/// falls back to the fixed path.
		/// </summary>
		private string GetAFSPublicationPath()
		{
			string afsPath;
			string wndDir = GetWindowsPath();
			IniReader iniReader = new IniReader(wndDir+@"\aamsettings.ini");
			afsPath= iniReader.ReadValue("AFS","AFSPath","C:\\Inetpub\\wwwroot\\AFS");
			return afsPath;
		}

		private string GetWindowsPath() 
		{
			string winPath = Environment.GetEnvironmentVariable("windir");
			return winPath;
		}

		private void btnAdddir_Click(object sender, System.EventArgs e)
		{
			string afsPath = this.GetAFSPublicationPath();
			// Only the first open starts at the publication root; later opens start from the
			// previous choice.
			if (folderBrowserDialog.SelectedPath == string.Empty)
			{
				folderBrowserDialog.SelectedPath = afsPath;
			}
			if(folderBrowserDialog.ShowDialog() == DialogResult.OK)
			{
				// Entries are stored in lower case and relative to the root: with root
				// "C:\Inetpub\wwwroot\AFS", choosing "...\AFS\Logs" gives "\logs". Replace removes
				// every occurrence of the root text, and a folder outside the root keeps its full
				// lower-case path.
				string selectedPath = folderBrowserDialog.SelectedPath.ToLower().Replace(afsPath.ToLower(),"");
				// FindStringExact matches the whole entry, ignoring case. Only an existing entry equal
				// to the new path blocks the add.
				if(lstIgnoreDir.FindStringExact(selectedPath) == -1 && selectedPath.Trim() != string.Empty )
				{
					lstIgnoreDir.Items.Add(selectedPath);
				}

			}
		}

		/// <summary>
		/// Every entry, the last included, is followed by ';'. An empty list gives an empty string.
		/// </summary>
		private string getIgnoreList()
		{
			StringBuilder ignoreList = new StringBuilder();
			foreach(object dir in this.lstIgnoreDir.Items)
			{
				ignoreList.Append(dir.ToString());
				ignoreList.Append(";");
			}
			return ignoreList.ToString();
		}

		/// <summary>
		/// The list is replaced only when the value contains ';'. For example, "\logs;\temp;" loses
		/// its last ';' and splits into two entries. An empty value, or a single entry with no ';',
		/// leaves the list as it was.
		/// </summary>
		private void readIgnoreList(IniReader inireader)
		{
			string ignoreDir = inireader.ReadValue("SYNC", "ignoreDir", "");
			if (ignoreDir.LastIndexOf(';')!= -1)
			{
				if ((ignoreDir.Length  -1 )== ignoreDir.LastIndexOf(';'))
				{
					ignoreDir = ignoreDir.Remove(ignoreDir.LastIndexOf(';'),1);
				}
				string[] ignoreList = ignoreDir.Split(';');
				lstIgnoreDir.Items.Clear();
				lstIgnoreDir.Items.AddRange(ignoreList);
			}
		}

		private void chkSsl_CheckedChanged(object sender, System.EventArgs e)
		{
			AfsParentSsl();
		}

		private void AfsParentSsl()
		{
			if(this.chkSsl.Checked)
			{
				txtAfsParent.Text = "https://" + this.txtParentServer.Text + ":" + this.txtParentServerPort.Text + "/" + this.txtAfsVirtualDir.Text;
			}
			else
			{
				txtAfsParent.Text = "http://" + this.txtParentServer.Text + ":" + this.txtParentServerPort.Text + "/" + this.txtAfsVirtualDir.Text;
			}
		}
	}
}
